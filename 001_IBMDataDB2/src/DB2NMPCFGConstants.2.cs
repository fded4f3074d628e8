namespace IBM.Data.DB2
{
    /// <summary>
    /// Compile-time constants are copied into each calling assembly, so changing a value requires
    /// rebuilding every user.
    /// </summary>
    internal class DB2NMPCFGConstants
    {
        internal const string PROVIDER_NAME = "IBM.Data.DB2";
        internal const string PROVIDER_IFX_NAME = "IBM.Data.Informix";
        internal const string PROVIDER_KEY = "7c307b91aa13d208";
        /// <summary>
        /// Empty culture means the provider assemblies are culture-neutral, which makes this part
        /// of the strong name alongside PROVIDER_KEY.
        /// </summary>
        internal const string PROVIDER_CULTURE = "";
        internal const string PROVIDERV8_FW10 = "8.1.2.0";
        internal const string PROVIDERV8_FW11 = "8.1.2.1";
        internal const string PROVIDER_CSDK_IFX_FW11 = "2.81.0.0";
        internal const string PROVIDER_CSDK_IFX_FW20 = "3.0.0.2";
        internal const string VER11_DIR = "netf11";
        internal const string VER20_DIR = "netf20";
        internal const string PROVIDER_SPECIFIC_DIR = "specific";
        /// <summary>
        /// These are full runtime version numbers; VER11_DIR and VER20_DIR are the matching short
        /// folder names.
        /// </summary>
        internal const string FW11_VERSION = "1.1.4322";
        internal const string FW20_VERSION = "2.0.50727";
        internal const string PROVIDERV9_GENERIC11 = "9.0.0.1";
        internal const string PROVIDERV9_GENERIC20 = "9.0.0.2";
        internal const string NAME_REPORTSERVER = "IBM";
        /// <summary>
        /// Both connection names are built on PROVIDER_NAME, so the Informix connection resolves to
        /// "IBM.Data.DB2.IfxConnection", not to PROVIDER_IFX_NAME.
        /// </summary>
        internal const string CONNECTION_REPORTSERVER = PROVIDER_NAME + ".DB2Connection";
        internal const string CONNECTION_IFX_REPORTSERVER = PROVIDER_NAME + ".IfxConnection";
        internal const string RS_CONFIG_FILE = "rsreportserver.config";
        internal const string RS_POLICY_CONFIG_FILE = "rssrvpolicy.config";
        internal const string RS_PREVIEW_POLICY_CONFIG_FILE = "RSPreviewPolicy.config";
        internal const string RS_DESIGNER_CONFIG_FILE = "RSReportDesigner.config";
    }
}
