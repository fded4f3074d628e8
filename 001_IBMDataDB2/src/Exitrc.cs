/*
 * Named process exit codes, with zero for success and a distinct negative value for each failure,
 * grouped roughly in tens by step.
 */
namespace IBM.Data.DB2
{
  internal enum EXITRC
  {
    /// <summary>
    /// Zero is the only non-negative member, so any negative value here marks a failure.
    /// </summary>
    EXIT_SUCCESS                        = 0,
    EXIT_UNABLE_TO_OPEN_MACHINE_CONFIG  = -1,
    EXIT_UNABLE_TO_SAVE_MACHINE_CONFIG  = -2,
    EXIT_UNABLE_TO_LOAD_MACHINE_CONFIG  = -3,
    EXIT_PROVIDER_LEVEL_NOT_SUPPLIED    = -5,
    EXIT_INCORRECT_CLR_VERSION          = -10,
    EXIT_DISPLAYED_USAGE                = -11,
    EXIT_UNABLE_TO_GET_ENV_VAR          = -12,
    EXIT_UNABLE_TO_GET_DB2PATH          = -13,
    EXIT_UNABLE_TO_VERIFY_CLR           = -14,
    EXIT_INVALID_DB2PATH_SPECIFIED      = -15,
    EXIT_UNABLE_TO_GET_ENV_VAR_SEC      = -16,
    EXIT_UNABLE_TO_REMOVE_PROVIDER_FROM_GAC =  -20,
    EXIT_SUPPORT_FACTORIES_FAILED       = -30,
    EXIT_UNABLE_TO_LOCATE_WINDIR        = -40,
    EXIT_UNABLE_TO_WRITE_TO_LOGILE      = -50,
    /// <summary>
    /// Registry failures take their own block from -100, apart from the EXIT_ codes.
    /// </summary>
    REGISTRY_UNABLE_TO_OPEN_SUBKEY      = -100,
    REGISTRY_SECURITY_EXCEPTION         = -101,
    REGISTRY_UNABLE_TO_GET_VALUE        = -102,
    /// <summary>
    /// Catch-all code, set well below every other member.
    /// </summary>
    EXIT_UNKNOWN_ERROR                  = -9999
  }

}
