/*
 * Keeps the tool's fixed strings as internal compile-time constants, which the compiler copies
 * into each use in this assembly.
 */
namespace IBM.Data.DB2
{
	/// <summary>
	/// Constants used by the DB2 Utilites
	/// </summary>
	partial class DB2NMPCFGConstants
	{
		// constants
		internal const string PROVIDER_NAME = "IBM.Data.DB2";
		internal const string PROVIDER_IFX_NAME = "IBM.Data.Informix";
		internal const string PROVIDER_KEY = "7c307b91aa13d208";
		/// <summary>
		/// Empty culture means the provider assemblies are culture-neutral, which makes this part
		/// of the strong name alongside PROVIDER_KEY.
		/// </summary>
		internal const string PROVIDER_CULTURE = "";
		/// <summary>
		/// The FW10, FW11 and FW20 suffixes pair each provider version with a framework build.
		/// </summary>
		internal const string PROVIDERV8_FW10 = "8.1.2.0";
		internal const string PROVIDERV8_FW11 = "8.1.2.1";
		internal const string PROVIDER_CSDK_IFX_FW11 = "2.81.0.0";
		internal const string PROVIDER_CSDK_IFX_FW20 = "3.0.0.2";
		/// <summary>
		/// These folder names pair by suffix with FW11_VERSION and FW20_VERSION below.
		/// </summary>
		internal const string VER11_DIR = "netf11";
		internal const string VER20_DIR = "netf20";
		internal const string PROVIDER_SPECIFIC_DIR = "specific";
		internal const string FW11_VERSION = "1.1.4322";
		internal const string FW20_VERSION = "2.0.50727";
		/// <summary>
		/// The GENERIC11 and GENERIC20 suffixes follow the same framework pairing.
		/// </summary>
		internal const string PROVIDERV9_GENERIC11 = "9.0.0.1";
		internal const string PROVIDERV9_GENERIC20 = "9.0.0.2";
  }
}
