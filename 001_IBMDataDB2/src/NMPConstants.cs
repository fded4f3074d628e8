/*
 * Declares the framework index enumeration and the version and build constants shared across the
 * provider. Members FW1 through FW4 run from zero, so they index arrays sized by NumFWs directly.
 */
using System;

namespace IBM.Data.DB2 
{
  internal enum FrameWorks
  { 
    /// <summary>
    /// Setting Invalid to -1 makes FW1 take 0, FW2 take 1 and FW4 take 2.
    /// </summary>
    Invalid = -1,
    FW1,
    FW2,
    FW4,
    /// <summary>
    /// NumFWs must stay last, because its value, 3, is the count of members before it and sizes
    /// every per-framework array.
    /// </summary>
    NumFWs,
  }

  /// <exclude />
  public sealed class NMPConstants
  {    
    internal const String ASSEMBLY_VERSION10 = "9.0.0.0";
    internal const String ASSEMBLY_VERSION11 = "9.0.0.1";
    internal const String ASSEMBLY_VERSION20 = "9.0.0.2";
    internal const String ASSEMBLY_VERSION35 = "9.0.0.3";
    internal const String ASSEMBLY_VERSION40 = "9.7.4.4";
    internal const String EF_V60_ASSEMBLY_VERSION40 = "10.5.5.6";
    internal const String SPECF_ASSEMBLY_FILE_VERSION = "11.5.7000";
    /// <summary>
    /// For example, "11.5.7000" plus ".0" gives "11.5.7000.0", and each later constant differs only
    /// in its final suffix.
    /// </summary>
    internal const String SPECF_ASSEMBLY_FILE_VERSION10 = SPECF_ASSEMBLY_FILE_VERSION + ".0";
    public const String SPECF_ASSEMBLY_FILE_VERSION11 = (SPECF_ASSEMBLY_FILE_VERSION + ".1");
    public const String SPECF_ASSEMBLY_FILE_VERSION20 = SPECF_ASSEMBLY_FILE_VERSION + ".2";
    public const String SPECF_ASSEMBLY_FILE_VERSION35 = SPECF_ASSEMBLY_FILE_VERSION + ".3";
    public const String SPECF_ASSEMBLY_FILE_VERSION40 = SPECF_ASSEMBLY_FILE_VERSION + ".4";
    /// <summary>
    /// These assembly versions reuse the matching file versions unchanged.
    /// </summary>
    internal const String SPECF_ASSEMBLY_VERSION10 = SPECF_ASSEMBLY_FILE_VERSION10;
    internal const String SPECF_ASSEMBLY_VERSION11 = SPECF_ASSEMBLY_FILE_VERSION11;
    internal const String SPECF_ASSEMBLY_VERSION20 = SPECF_ASSEMBLY_FILE_VERSION20;
    internal const String SPECF_ASSEMBLY_VERSION35 = SPECF_ASSEMBLY_FILE_VERSION35;
    internal const String SPECF_ASSEMBLY_VERSION40 = SPECF_ASSEMBLY_FILE_VERSION40;
    
    internal const String ASSEMBLY_BUILD_LEVEL = "s2111221000";
    internal const int ASSEMBLY_BUILD_LEVEL_INT = 20211123;
  
    internal const int MODLEVEL = 7;
    internal const int FIXPACK_NUM = 0;
    
    internal const int MAJOR_VERSION = 11;
    internal const int MINOR_VERSION = 5;
  }
}
