using System;
using System.IO;

namespace IBM.Data.DB2
{
  /// <summary> 
  /// 
  /// This class holds some fields and methods shared
  /// by classes that generate provider assemblies or
  /// specific assemblies.
  /// </summary>
  internal class DB2NMPCFGDerived
  {

    public DB2NMPCFGDerived ()
    {
    }


    // constants used by all generation code
    internal static string [] FW_SUFFIXES = new string [(int)FrameWorks.NumFWs];

    // constants used by all assembly generation code
    internal static string [] FW_NETF_DIRS = new string [(int)FrameWorks.NumFWs];
    internal static string [] SPEC_VERSIONS = new string [(int)FrameWorks.NumFWs];	// NMPF version with framework suffix
    internal static string [] FW_FULL_PATHS = new string [(int)FrameWorks.NumFWs];	// installation path for provider assemblies
    internal static string [] FW_FULL_SPEC_PATHS = new string [(int)FrameWorks.NumFWs];	// installation path for specific assemblies

    // constants used by specific assembly generation code
    internal static string DB2_SPEC_NAME;
    internal static string IFX_SPEC_NAME;
    internal static string [] FW_FULL_SPEC_CODEPATHS = new string [(int)FrameWorks.NumFWs];

    /// <summary>
    /// Fills every static table, so it must run before any generator reads them. Index 0, 1 and 2
    /// mean the same framework generation in every array.
    /// </summary>
    internal static void Init (string db2Path, String provLevel)
    {
      // build install time directory variables as well as generation constants
      int i;

      FW_SUFFIXES [0] = "1";
      FW_SUFFIXES [1] = "2";
      FW_SUFFIXES [2] = "4";

      FW_NETF_DIRS [0] = "netf11";
      FW_NETF_DIRS [1] = "netf20";
      FW_NETF_DIRS [2] = "netf40";

      DB2_SPEC_NAME = "IBM.Data.DB2." + provLevel;
      IFX_SPEC_NAME = "IBM.Data.Informix." + provLevel;

      // Worked example: with provLevel "11.5.7000" and db2Path "C:\DB2", index 2 gives spec
      // version "11.5.7000.4" and provider path "C:\DB2\bin\netf40\".
      for (i = 0; i < (int)FrameWorks.NumFWs; i++)
      {
        SPEC_VERSIONS[i] = provLevel + "." + FW_SUFFIXES[i];
        // The path always ends in a separator, so callers append a file name directly.
        FW_FULL_PATHS [i] = db2Path + Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar + FW_NETF_DIRS[i] + Path.DirectorySeparatorChar;
        // Specific assemblies live in a "specific" subfolder under each provider folder.
        FW_FULL_SPEC_PATHS [i] = FW_FULL_PATHS[i] + "specific" + Path.DirectorySeparatorChar;
      }
    }
  }
}
