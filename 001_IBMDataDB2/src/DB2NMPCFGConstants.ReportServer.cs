/*
 * Holds compile-time string constants for report-server registration: a provider name, connection
 * type names and configuration file names.
 */
namespace IBM.Data.DB2
{
    internal partial class DB2NMPCFGConstants
    {
        internal const string NAME_REPORTSERVER = "IBM";
        /// <summary>
        /// Built from PROVIDER_NAME, declared elsewhere in this partial class, so both connection
        /// type names change with that constant.
        /// </summary>
        internal const string CONNECTION_REPORTSERVER = PROVIDER_NAME + ".DB2Connection";
        internal const string CONNECTION_IFX_REPORTSERVER = PROVIDER_NAME + ".IfxConnection";
        internal const string RS_CONFIG_FILE = "rsreportserver.config";
        internal const string RS_POLICY_CONFIG_FILE = "rssrvpolicy.config";
        internal const string RS_PREVIEW_POLICY_CONFIG_FILE = "RSPreviewPolicy.config";
        internal const string RS_DESIGNER_CONFIG_FILE = "RSReportDesigner.config";
    }
}
