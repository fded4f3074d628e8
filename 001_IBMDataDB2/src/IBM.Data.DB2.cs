/*
 * Edits .NET Framework configuration files so that applications can bind to and discover the
 * provider assemblies named IBM.Data.DB2 and IBM.Data.Informix, or removes those entries again,
 * and can do the same for report server and report designer configuration files. Main records the
 * COMPLUS_NoGuiFromShim variable, sets it to 1 around Run, and puts it back afterwards. Run parses
 * the command line into instance fields, reads the registry to find the framework's machine.config
 * files and resolves the install directory when registering. It then takes one of three paths:
 * display only (-info), the report-server files, or the v2.0 machine.config, which is loaded into
 * one XmlDocument, edited in its runtime/assemblyBinding and system.data/DbProviderFactories
 * sections, and saved once at the end unless -nosave was given. Fatal conditions go through
 * ProgramExit, which prints a coded message, closes the log and ends the process, so a call to it
 * never returns to its caller.
 */
namespace IBM.Data.DB2 {
using System; 
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Security.Policy;
using System.Security.Permissions;
using System.Security.Principal;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;


/// <summary>
/// The attribute makes the runtime skip its per-call unmanaged code permission check for the
/// Kernel32 import below. One instance carries every setting and discovered path in its fields, and
/// Run sets them in a fixed order (ProcessArgs, AnalyzeMachine, GetDB2Path) before any method that
/// reads them. A worker method called outside that order finds empty paths or default flags.
/// </summary>
[SuppressUnmanagedCodeSecurity]
public sealed class DB2NmpCfg {
    /// <summary>
    /// Win32 call that changes the environment block of this process only. A null value deletes the
    /// variable, which is how Main removes COMPLUS_NoGuiFromShim again when it was unset at start.
    /// The nonzero-on-success result is ignored by SetEnvVariable.
    /// </summary>
    [DllImport("Kernel32.dll")]
    public static extern int SetEnvironmentVariable (string name, string value);

/// <summary>
/// Set by either -reportserver_register or -reportserver_unregister. When true, Run handles only
/// the report-server files and returns before machine.config is loaded.
/// </summary>
private bool _bReportServerAction = false;
/// <summary>
/// Chooses between adding and removing the report-server entries. When true, Run also resolves
/// _DB2Path, which AddRSConfigPolicyFile needs to build the membership Url.
/// </summary>
private bool _bRegisterReportServer = false;

// GLOBALS
private bool _bRegister = true;         
/// <summary>
/// Console output is off by default. -v and -info clear this flag and -silent sets it again. Log
/// reads it on every call, so messages logged before a -v later on the command line are not shown.
/// </summary>
private bool _bSilent = true;           
/// <summary>
/// Cleared by -nosave, which makes ProcessConfigFile do all edits and logging in memory but skip
/// writing machine.config. The report-server methods save their files without consulting it.
/// </summary>
private bool _bSave = true;           
/// <summary>
/// True only when -silent was given. It suppresses the success and exit-code messages on the
/// console, turns several argument errors into log-only warnings instead of usage exits, and leaves
/// COMPLUS_NoGuiFromShim at 1 until Main restores it.
/// </summary>
private bool _bSilentSpecifiedExplictly = false;
/// <summary>
/// Install directory. It is filled either by -db2path (only when registering, and only if the
/// directory exists) or by GetDB2Path, which treats a non-empty value as already resolved.
/// </summary>
private string _DB2Path=string.Empty;   
/// <summary>
/// Provider level from -level. After ProcessArgs it is one of: empty, a value starting with "all"
/// (accepted only with unregister), a value starting with "none", or a string with exactly two dots
/// such as 9.1.0.
/// </summary>
private string _FPLevel= string.Empty;    
/// <summary>
/// Static because the static Main stores the variable's value here before Run and writes it back
/// afterwards. It holds null when the variable was not set at start.
/// </summary>
private static string _NOGUIFROMSHIM = "0";           
// If true, display information about DB2
// and the .Net Environment
private bool _bDisplayInfo = false;
/// <summary>
/// Set by -migrateids and -unmigrateids. It controls the IBM.Data.Informix version redirects and
/// whether the generic IBM.Data.Informix factory entry is added on register.
/// </summary>
private bool _bMigrateIDS = false;
/// <summary>
/// Set by ProcessArgs when migration was requested without a -level. In this mode the
/// level-specific identities, codebases and factory entries are skipped, since their names would be
/// built from an empty level.
/// </summary>
private bool _bOnlyMigrateIDS = false;
/// <summary>
/// Set when -level all is combined with -unregister. Removal then matches entries by name prefix
/// rather than by one level.
/// </summary>
private bool _bUninstallAll = false;

// Setup writing to a log
private System.IO.StreamWriter _LogWriter = null;

// A few other global variables
private string _FWInstallRoot=string.Empty;
/// <summary>
/// Set by AnalyzeMachine only when the matching registry policy key exists and the file is present.
/// Empty means that framework's file is skipped, here and in _FW20ConfigFile below.
/// </summary>
private string _FW11ConfigFile=string.Empty; // FW1.1 machine.config
private string _FW20ConfigFile=string.Empty; // FW2.0 machine.config

/// <summary>
/// Filled through the out parameters of GetRSServerConfigFile and GetRSClientConfigFile. Each stays
/// empty when its file was not found, and the Add and Remove methods return at once for an empty
/// path.
/// </summary>
private string _RS2005_rsreportserver_config =string.Empty;
private string _RS2005_rssrvpolicy_config =string.Empty;
private string _RS2005_RSPreviewPolicy_config = string.Empty;
private string _RS2005_RSReportDesigner_config = string.Empty;

private string _RS2008_rsreportserver_config =string.Empty;
private string _RS2008_rssrvpolicy_config =string.Empty;
/// <summary>
/// Filled for the 9.0 client registry key by ProcessRSClientConfigFile, with the same rule that
/// empty means skip.
/// </summary>
private string _RS2008_RSPreviewPolicy_config = string.Empty;
private string _RS2008_RSReportDesigner_config = string.Empty;


//----------------------------------------------------------------------------
// main
//----------------------------------------------------------------------------
[STAThread]
static void Main(string[] rgArgs)
{
    // Only exceptions reach the catch below. ProgramExit calls inside Run terminate the process
    // directly with their own exit code.
    try {
	    DB2NmpCfg cfg = new DB2NmpCfg();
        // The current value is read before it is overwritten so it can be put back later.
        // GetEnvironmentVariable returns null when it was unset, and passing that null back
        // deletes it again.
        _NOGUIFROMSHIM = cfg.GetEnvironmentVariable("COMPLUS_NoGuiFromShim");
	    // Set to 1 before Run so it is in effect while the arguments are parsed. Run restores the
	    // original value right after parsing unless -silent was given.
	    SetEnvVariable("COMPLUS_NoGuiFromShim", "1");
	    cfg.Run(rgArgs);
	    // Reached only when Run returns normally. Any path through ProgramExit ends the process
	    // first, so this restore does not run there.
	    SetEnvVariable("COMPLUS_NoGuiFromShim", _NOGUIFROMSHIM);
    } 
    catch(Exception e) {
        // The exception is printed regardless of _bSilent, so it appears on the console even in
        // silent mode.
        Console.WriteLine(e);
        // Any exception that escapes Run ends the process with EXIT_UNKNOWN_ERROR, without the
        // report that ProgramExit prints.
        Environment.Exit((int)EXITRC.EXIT_UNKNOWN_ERROR);
    }
}

/// <summary>
/// Drives one run: parse, log the environment, analyze the machine, then dispatch. The order
/// matters because AnalyzeMachine fills the config paths and GetDB2Path fills _DB2Path, both of
/// which the later steps read.
/// </summary>
private void Run(string[] rgArgs)
{

    // Must come first: it sets every flag read below and opens the log file, so the environment
    // lines logged next reach that file.
    ProcessArgs(rgArgs);
    // Without an explicit -silent the caller's original value is restored immediately, so the
    // override set in Main covers only argument parsing. With -silent it stays 1 for the whole
    // run.
    if (!_bSilentSpecifiedExplictly)
    {
        SetEnvVariable("COMPLUS_NoGuiFromShim", _NOGUIFROMSHIM);
    }
    // The assembly identity, runtime directories, user, machine and parsed flags are logged so a
    // log file records the context of the run. None of these values change what the run does.
    Assembly myAssembly = System.Reflection.Assembly.GetExecutingAssembly();

    Log(myAssembly.FullName);
    Log(myAssembly.CodeBase);

    Log("Environment: "   + Environment.Version);
    Log("CLR Dir    : "   + GetFrameworkDirectory());
    Log("UserName   : "   + Environment.UserName);
    Log("UserDomain : "   + Environment.UserDomainName);
    Log("Machine    : "   + Environment.MachineName);
    Log("OSVersion  : "   + Environment.OSVersion.ToString() );
    Log("CurrentDir : "   + Environment.CurrentDirectory);
    Log("CommandLine: "   + Environment.CommandLine);
    Log("UserInteractive : "   + Environment.UserInteractive);
    Log("Runtime Dir: "   + System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory()
                          );
    Log("Runtime Ver: "   + System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion() 
                          );
    Log("_bRegister  : "   + _bRegister);
    Log("_bSilentSpecifiedExplictly : "   + _bSilentSpecifiedExplictly);
    Log("_bMigrateIDS : "   + _bMigrateIDS);
    Log("_FPLevel    : "   + _FPLevel);
    Log("_bUninstallAll : "   + _bUninstallAll);
    Log("_bRegisterReportServer  : "   + _bRegisterReportServer);

    // Analyze the local machine
    AnalyzeMachine();

    // Determine the DB2 install path
    if (_bRegister == true || _bRegisterReportServer == true) 
    {
        // Called only when something will be written that needs a path; unregistering matches
        // entries by name and does not need it. GetDB2Path exits the process when no path can be
        // found, so _DB2Path is non-empty after this call. Its return value is not used because it
        // also stores the result in the field.
        GetDB2Path();
        Log("_DB2Path  : "  +  _DB2Path);
    }

    // Get the configuration files in order
    // to modify them
    Log("Framework 2.0 config file : " + _FW20ConfigFile);

    // -info sets this flag and clears _bRegister, so such a run only reports and takes no branch
    // that saves a file.
    if (_bDisplayInfo == false)
    {
        // The report-server branch returns early: machine.config is not touched and the completion
        // message is not printed. Any exception from it is logged and turned into
        // EXIT_UNKNOWN_ERROR.
        if (_bReportServerAction == true)
        {
            try {
                ProcessReportServer(_DB2Path, _FPLevel, _bRegisterReportServer);
            } catch (Exception e) {
                Log("Report Server Exception" + e.Message);
                ProgramExit(EXITRC.EXIT_UNKNOWN_ERROR);
            }
            return;
        }

        // Empty when AnalyzeMachine found no v2.0 policy key or no v2.0 machine.config. Then
        // nothing is edited and the run continues to the completion message.
        if (_FW20ConfigFile != string.Empty)
        {
            // The final 2 is the framework version. ProcessConfigFile adds binding entries only
            // for 2 or above and edits DbProviderFactories only above 1, so both kinds of edit
            // happen here.
            ProcessConfigFile(_FW20ConfigFile,_DB2Path,_FPLevel,_bRegister,2);
        }
    }
    else 
        DisplayInfo();

    // -silent suppresses only this console line; whether Log output appears depends on _bSilent
    // instead.
    if (!_bSilentSpecifiedExplictly)
    {
        Console.WriteLine("Program completed successfully");
    }
} // Run



//----------------------------------------------------------------------------
// DisplayInfo
//----------------------------------------------------------------------------
private void DisplayInfo()
{
    // Get environment variables
    Log("_______________________________________________________");
    // Read-only report used by -info. It lists the global assembly cache folders for the provider
    // and its policy assemblies, then prints the runtime section of each machine.config found and
    // the DbProviderFactories entries of the v2.0 one.
    Log("DisplayInfo()");
    Log("_______________________________________________________");
    // Every failure in this block is logged and ignored, except a missing derived Windows
    // directory, which exits through ProgramExit.
    try {
        char dirSep =  System.IO.Path.DirectorySeparatorChar ;
        // Get environment variables
        string windir = GetEnvironmentVariable("SYSTEMROOT");

        // When SYSTEMROOT is empty, the Windows directory is cut from the framework install root
        // up to the character before "Microsoft". Example: "C:\WINDOWS\Microsoft.NET\Framework\"
        // has "Microsoft" at index 11, so Substring(0, 10) gives "C:\WINDOWS". A root without that
        // word makes IndexOf return -1 and Substring throw, and the catch below logs the
        // exception.
        if (windir == null || windir == string.Empty ) {
            Log("Environment variable SYSTEMROOT not set");
            if (_FWInstallRoot!=string.Empty ) {
                windir = _FWInstallRoot.Substring(0,_FWInstallRoot.IndexOf("Microsoft")-1);
                if (!Directory.Exists(windir))  {
                    Log("Windir of " + windir + " does not exist");
                    ProgramExit(EXITRC.EXIT_UNABLE_TO_LOCATE_WINDIR);
                }
            }
        }        
        //---------------
        // Display the GAC for IBM.Data.DB2
        //---------------
        string gac = windir + dirSep + "Assembly" + dirSep + "GAC";

        // Each path here is listed recursively by DisplayDirectory if it exists; missing ones are
        // skipped without a message.
        string gacProv   = gac + dirSep + "IBM.Data.DB2";
        string gacPolicy = gac + dirSep + "policy.8.1.IBM.data.DB2";

        // GAC_MSIL is the cache for architecture-neutral assemblies. The provider name is checked
        // there too, together with the policy folder under the 9.1 name.
        string gacProvMsil   = windir + dirSep + "Assembly" + dirSep + "GAC_MSIL" 
                               + dirSep + "IBM.Data.DB2";
        string gacPolicyMsil = windir + dirSep + "Assembly" + dirSep + "GAC_MSIL" 
                               + dirSep + "policy.9.1.IBM.data.DB2";
        DisplayDirectory(gacProv);
        DisplayDirectory(gacPolicy);
        DisplayDirectory(gacProvMsil);
        DisplayDirectory(gacPolicyMsil);

        // For the v1.1 file only the runtime section is shown; the v2.0 file below also gets its
        // factory list. Log with true prints each element one tag per line.
        if (_FW11ConfigFile!= string.Empty ) {
            Log("");
            Log("Examiningg - " + _FW11ConfigFile);
            string xPath = "/configuration/runtime/*";
            // LoadMachineConfig exits the process if the file cannot be loaded, so -info can end
            // with an error code here.
            XmlDocument  configDoc = LoadMachineConfig(_FW11ConfigFile);
            XmlNodeList   nodes = configDoc.SelectNodes(xPath);
            foreach (XmlNode node in nodes) {
                Log(node.OuterXml, true);
            }            
        }
        if (_FW20ConfigFile!= string.Empty ) {
            Log("");
            Log("Examing - " + _FW20ConfigFile);
            string xPath = "/configuration/runtime/*";
            XmlDocument  configDoc = LoadMachineConfig(_FW20ConfigFile);
            XmlNodeList   nodes = configDoc.SelectNodes(xPath);
            foreach (XmlNode node in nodes) {
                Log(node.OuterXml, true);
            }            
            Log("Checking Provider Factory Support: ");
            // These are the add entries that SupportFactoryInMachineConfig creates and removes, so
            // the listing shows the current registration state.
            string selectNodesStr = "/configuration/system.data/DbProviderFactories/*";
            XmlNodeList   selectNodes = configDoc.SelectNodes(selectNodesStr);
            foreach (XmlNode node in selectNodes) {
                Log(node.OuterXml, true);
            }            
        }
    } catch (Exception e) {
        Log(e.ToString());
    }
} // DisplayInfo

//----------------------------------------------------------------------------
// DisplayDirectory
//----------------------------------------------------------------------------
private void DisplayDirectory(string dir)
{
    // Recursive depth-first listing: the files of a folder are logged before its subfolders are
    // visited. The Directory.Exists check makes a missing path a no-op.
    if (Directory.Exists(dir) == true) {
        Log("Directory: " + dir);
        DirectoryInfo d = new DirectoryInfo(dir); 
        if (d.Exists) {
            FileInfo[] f = d.GetFiles();
            foreach (FileInfo file in f) {
                Log(file.FullName);
            }
            DirectoryInfo [] subDirs = d.GetDirectories(); 
            foreach (DirectoryInfo subdir in subDirs) {
                DisplayDirectory(subdir.FullName);
            }
        }
    }
} // DisplayDirectory


//----------------------------------------------------------------------------
// AnalyzeMachine
//----------------------------------------------------------------------------
        private void AnalyzeMachine()
        {
            // Reads the framework install root and checks for the v1.1 and v2.0 policy keys under
            // HKLM. Results land in _FWInstallRoot, _FW11ConfigFile and _FW20ConfigFile. Failures
            // to read end the process through the registry helpers, while missing keys or files
            // only leave the fields empty.
            string regPath = @"SOFTWARE\MICROSOFT\.NETFRAMEWORK";
            string fw11Path = @"SOFTWARE\MICROSOFT\.NETFRAMEWORK\POLICY\v1.1";
            string fw20Path = @"SOFTWARE\MICROSOFT\.NETFRAMEWORK\POLICY\v2.0";
            RegistryKey retkey = Registry.LocalMachine;

            RegistryKey subkey = null;
            // RegistryOpenSubKey returns null when the key is absent. The else below then returns
            // with both config paths empty, so Run edits no machine.config.
            subkey = RegistryOpenSubKey(retkey, regPath);
            if (subkey != null)
            {
                // InstallRoot is kept only if the directory exists. Otherwise _FWInstallRoot stays
                // empty and the config paths below are built from the version folder name alone.
                string ntInstallRoot = RegistryGetValue(subkey,"InstallRoot");
                subkey.Close();

                DirectoryInfo nt = new DirectoryInfo(ntInstallRoot);
                if (nt.Exists)
                {
                    this._FWInstallRoot = ntInstallRoot;

                    // A separator is appended so the version folder can be concatenated directly.
                    // Example: "C:\WINDOWS\Microsoft.NET\Framework" becomes "...\Framework\",
                    // giving "...\Framework\v2.0.50727\CONFIG\machine.config" below. The check
                    // uses a trimmed copy, but the separator is added to the untrimmed value.
                    string trimmedRoot = this._FWInstallRoot.Trim();
                    if (trimmedRoot.EndsWith(Path.DirectorySeparatorChar.ToString()) == false)
                    {
                        this._FWInstallRoot += System.IO.Path.DirectorySeparatorChar;
                    }
                }
            }
            else
            {
                return;
            }

            // Is FW1.1 installed?
            subkey = RegistryOpenSubKey(retkey, fw11Path);
            // The presence of the policy subkey is taken as the sign that this framework version
            // is installed. The config path is kept only if the file really exists; otherwise the
            // miss is logged and the field stays empty.
            if (subkey != null)
            {
                Log("Registry says Framework v1.1 is installed");
                subkey.Close();
                string fw11Conf = this._FWInstallRoot
                    + "v1.1.4322"
                    + System.IO.Path.DirectorySeparatorChar
                    + "CONFIG"
                    + System.IO.Path.DirectorySeparatorChar
                    + "machine.config";
                if (System.IO.File.Exists(fw11Conf))
                {
                    _FW11ConfigFile = fw11Conf;
                }
                else
                {
                    Log("File does not exist: " + fw11Conf);

                }
            }

            // Is FW2.0 installed?
            subkey = RegistryOpenSubKey(retkey, fw20Path);
            // Same test for v2.0. _FW20ConfigFile is the only config path Run hands to
            // ProcessConfigFile.
            if (subkey != null)
            {
                Log("Registry says Framework v2.0 is installed");
                subkey.Close();
                string fw20Conf = this._FWInstallRoot
                    + "v2.0.50727"
                    + System.IO.Path.DirectorySeparatorChar
                    + "CONFIG"
                    + System.IO.Path.DirectorySeparatorChar
                    + "machine.config";
                if (System.IO.File.Exists(fw20Conf))
                {
                    _FW20ConfigFile = fw20Conf;
                }
                else
                {
                    Log("File does not exist: " + fw20Conf);
                }
            }
        } // AnalyzeMachine

//----------------------------------------------------------------------------
// RegistryOpenSubKey
//----------------------------------------------------------------------------
        private RegistryKey RegistryOpenSubKey(RegistryKey rootkey,
            string subkey)
        {
            // Returns null when the key does not exist, which callers read as "not installed".
            // Security and other exceptions are logged and end the process with distinct codes, so
            // a returned value means the open either succeeded or found no key.
            RegistryKey ret = null;

            try
            {
                ret = rootkey.OpenSubKey(subkey);
            }
            catch( System.Security.SecurityException e)
            {
                Log(e.ToString());
                ProgramExit(EXITRC.REGISTRY_SECURITY_EXCEPTION);
            }
            catch(Exception e)
            {
                Log(e.ToString());
                ProgramExit(EXITRC.REGISTRY_UNABLE_TO_OPEN_SUBKEY);
            }
            return ret;
        } // RegistryOpenSubKey



//----------------------------------------------------------------------------
// RegistryGetValue
//----------------------------------------------------------------------------
        private string RegistryGetValue(RegistryKey key, string value)
        {
            // Returns string.Empty for a null key, and null when the value is missing because
            // GetValue returns null and the cast passes it through. A value of a non-string type
            // makes the cast throw, which ends the process with REGISTRY_UNABLE_TO_GET_VALUE.
            string ret = string.Empty;
            if (key != null) {
                try
                {
                    ret = (string)key.GetValue(value);
                }
                catch(System.Security.SecurityException e)
                {
                    Log(e.ToString());
                    ProgramExit(EXITRC.REGISTRY_SECURITY_EXCEPTION);
                }
                catch(Exception e)
                {
                    Log(e.ToString());
                    ProgramExit(EXITRC.REGISTRY_UNABLE_TO_GET_VALUE);
                }
            }
            return ret;
        } // RegistryGetValue

/// <summary>
/// Static wrapper through which Main and Run set the variable with the Kernel32 import; the success
/// result is dropped.
/// </summary>
private static void SetEnvVariable(string name, string value)
        {
            SetEnvironmentVariable(name, value);
        }

//----------------------------------------------------------------------------
// RemoveProviderFromGAC
//----------------------------------------------------------------------------
private void RemoveProviderFromGAC()
{
    Log("_______________________________________________________");
    Log("RemoveProviderFromGAC()");
    Log("_______________________________________________________");
    try {
        char dirSep =  System.IO.Path.DirectorySeparatorChar ;
        // Get environment variables
        string windir = GetEnvironmentVariable("SYSTEMROOT");

        if (windir == null || windir == string.Empty ) {
            Log("Environment variable SYSTEMROOT not set");
            if (_FWInstallRoot!=string.Empty ) {
                windir = _FWInstallRoot.Substring(0,_FWInstallRoot.IndexOf("Microsoft")-1);
                if (!Directory.Exists(windir))  {
                    Log("Windir of " + windir + " does not exist");
                    ProgramExit(EXITRC.EXIT_UNABLE_TO_LOCATE_WINDIR);
                }
            }
        }        

        //---------------
        // Remove the IBM.Data.DB2 from the GAC
        //---------------
        string gac = windir + dirSep + "Assembly" + dirSep + "GAC";

        string gacProv   = gac + dirSep + "IBM.Data.DB2";
        string gacPolicy = gac + dirSep + "policy.8.1.IBM.data.DB2";
        string gacPolicyFW2 = gac + dirSep + "policy.9.1.IBM.data.DB2";

        bool bSuccess1 = removeDirectory(gacProv);
        bool bSuccess2 = removeDirectory(gacPolicy);
        bool bSuccess3 = removeDirectory(gacPolicyFW2);

        //---------------
        // Remove the provider from the GAC_MSIL
        //---------------

        string gacProvMsil   = windir + dirSep + "Assembly" + dirSep + "GAC_MSIL" 
                               + dirSep + "IBM.Data.DB2";
        string gacPolicyMsil = windir + dirSep + "Assembly" + dirSep + "GAC_MSIL" 
                               + dirSep + "policy.9.1.IBM.data.DB2";

        bool bSuccess4 = removeDirectory(gacProvMsil);
        bool bSuccess5 = removeDirectory(gacPolicyMsil);

        if (bSuccess1 || bSuccess2 || bSuccess3 || bSuccess4 || bSuccess5 )  {
            Log("There were warnings or errors removing provider from GAC");
        }else 
        {
            Log("Provider successfully removed from GAC");
        }
    } catch (Exception e) {
        Log(e.ToString());
        ProgramExit(EXITRC.EXIT_UNABLE_TO_REMOVE_PROVIDER_FROM_GAC);
    }
} // RemoveProviderFromGAC

//----------------------------------------------------------------------------
// removeDirectory
//----------------------------------------------------------------------------
private bool removeDirectory(string szDir)
{
    bool bSuccess = false;
    try
    {
        Log("Directory.Delete " + szDir);
        if (Directory.Exists(szDir))
        {
            Directory.Delete(szDir, true);
        }
    }
    catch(Exception e )
    {
        bSuccess=true;
        Log(e.ToString());
    }
    try {
        DirectoryInfo targetDir = new DirectoryInfo(szDir);
        if (targetDir.Exists) {
            Log("Removing directory - " + szDir);
            targetDir.Delete(true);
        }
    } catch (Exception e) {
        bSuccess=true;
        Log(e.ToString());
    }
    return bSuccess;
}

//----------------------------------------------------------------------------
// ProcessConfigFile
//----------------------------------------------------------------------------
private void ProcessConfigFile(string configFile,
                               string db2Path,
                               string provLevel, 
                               bool bRegister,
                               int  iFWVersion)
{
    // Applies register or unregister to one machine.config. It loads the file, edits the in-memory
    // document and saves once at the end, so a failure that exits before the save leaves the file
    // on disk unchanged.
    Log("_______________________________________________________");
    Log("ProcessConfigFile");
    Log("   configFile = "  + configFile);
    Log("   db2Path    = "  + db2Path);
    Log("   provLevel  = "  + provLevel);
    Log("   bRegister  = "  + bRegister);
    Log("   iFWVersion = "  + iFWVersion);
    Log("_______________________________________________________");

    // A null or empty path returns before anything is loaded.
    if (configFile == null || configFile == string.Empty)
        return;
    
    XmlDocument configDoc = LoadMachineConfig(configFile);
    // Registering edits assembly bindings only for framework version 2 or later, while
    // unregistering removes them for any version. A register call with version 1 does neither and
    // reaches only the save.
    if (bRegister==true && iFWVersion>=2)
        AddProviderToMachineConfig(configDoc,db2Path,provLevel,iFWVersion);
    else if (bRegister == false)
        RemoveProviderFromMachineConfig(configDoc,provLevel);
    
    // DbProviderFactories belongs to the 2.0 configuration, so factory entries are handled for
    // versions above 1, on both register and unregister.
    if (iFWVersion>1 )
        SupportFactoryInMachineConfig(configDoc,provLevel,bRegister);

    // With -nosave every change above is logged, then discarded when the process ends.
    if (_bSave==true)
    {
        Log("Saving " + configFile);
        try
        {
            configDoc.Save(configFile);
        }
        catch(Exception e)
        {
            Log(e.ToString());
            // A failed save, for example because another process holds the file, ends the run with
            // EXIT_UNABLE_TO_SAVE_MACHINE_CONFIG.
            ProgramExit(EXITRC.EXIT_UNABLE_TO_SAVE_MACHINE_CONFIG);
        }
    }
} // ProcessConfigFile


//----------------------------------------------------------------------------
// AddProviderToMachineConfig
//----------------------------------------------------------------------------
private void AddProviderToMachineConfig(
        XmlDocument configDoc,
        string db2Path,
        string provLevel,
        int iFWVersion
        )
{
    // Ensures the runtime section maps the generic and level-specific identities for both provider
    // names. Every existing assemblyBinding is visited and its dependentAssembly entries are
    // updated or appended. If none of them applies to 2.0, a new binding with all four entries is
    // appended at the end.
    char dirSep = System.IO.Path.DirectorySeparatorChar;

    string provSpecificIdentityName = BuildProviderSpecificIdentityName("IBM.Data.DB2",provLevel);
    string provSpecificIdentityName_Informix = BuildProviderSpecificIdentityName("IBM.Data.Informix",provLevel);

    string provSpecificCodebaseFW11     = db2Path + dirSep+ "bin" + dirSep 
            + "netf11" + dirSep + "specific" + dirSep + 
             BuildProviderSpecificDLLName("IBM.Data.DB2",provLevel);

    string provSpecificCodebaseFW11_Informix     = db2Path + dirSep+ "bin" + dirSep 
            + "netf11" + dirSep + "specific" + dirSep + 
             BuildProviderSpecificDLLName("IBM.Data.Informix",provLevel);

    // Example: db2Path "C:\x" and level 9.1.0 give
    // "C:\x\bin\netf20\specific\IBM.Data.DB2.9.1.0.dll" as the codeBase href. The netf11 variants
    // are used only under bindings whose appliesTo starts with v1.1.
    string provSpecificCodebaseFW20     = db2Path + dirSep+ "bin" + dirSep 
            + "netf20" + dirSep + "specific" + dirSep + 
            BuildProviderSpecificDLLName("IBM.Data.DB2",provLevel);

    string provSpecificCodebaseFW20_Informix     = db2Path + dirSep+ "bin" + dirSep 
            + "netf20" + dirSep + "specific" + dirSep + 
            BuildProviderSpecificDLLName("IBM.Data.Informix",provLevel);

    string provSpecific11Version= null;
    string provSpecific11Version_IDS= null;
    string provSpecificVersion20 = BuildProviderSpecificVersion20(provLevel);
    string provSpecificVersion20_IDS= BuildProviderSpecificVersion20(provLevel);
    

    XmlElement elemRoot = configDoc.DocumentElement;
    Log("The document root element is " + elemRoot.Name);

    //--------------------------------------------------------
    // Find the <runtime> element
    //--------------------------------------------------------
    XmlElement elemRuntime = null;

    // The runtime element is matched by trimmed, lower-cased qualified name among the root's
    // element children, and the first match is used. A missing one is created and appended so the
    // binding search below always has a parent.
    XmlNodeList rootNodes = elemRoot.ChildNodes;
    for (int i = 0; i<rootNodes.Count; ++i) {
        XmlElement childElem = rootNodes[i] as XmlElement;
        if (childElem != null) {
            Log("Root child element: " + childElem.Name);
            if ((childElem.Name.Trim().ToLower() == "runtime")) {
                elemRuntime = childElem;
                break;
            }
        }
    }
    if (elemRuntime == null) {
        Log("Unable to locate runtime element. Creating one.");
        elemRuntime = configDoc.CreateElement("runtime");
        elemRoot.AppendChild(elemRuntime);
    }

    //------------------------------------------------------------
    // Find the <assemblyBinding xmlns="urn:schemas-microsoft-com:asm.v1">
    //------------------------------------------------------------
    bool bWrote2005=false;
    // Each assemblyBinding is classified by appliesTo. Empty or starting with v2.0 counts as the
    // current binding, which gets the redirects to 9.0.0.2. Any other value is logged as a warning
    // but still receives entries.
    XmlNodeList runtimeNodes = elemRuntime.ChildNodes;
    for (int i=0; i<runtimeNodes.Count; ++i) {
        bool bIsCurrentAssemblyBinding = false;
       
        XmlElement childEle =  runtimeNodes[i] as XmlElement;
        if (childEle != null) {
            // LocalName ignores a namespace prefix, and lower-casing makes the match independent
            // of the element's case.
            if (childEle.LocalName.Trim().ToLower() == "assemblybinding") {
                string xmlns = GetAttributeNonCaseSensitive(childEle,"xmlns");
                string appliesTo = GetAttributeNonCaseSensitive(childEle,"appliesTo");
                // GetAttributeNonCaseSensitive returns string.Empty for a missing attribute, so
                // Trim and the comparisons below never see null, and a binding without appliesTo
                // counts as the current one.
                appliesTo = appliesTo.Trim().ToLower();
                Log("Found assemblyBinding xmlns=" + xmlns + " appliesTo=" + appliesTo);
                if (appliesTo.StartsWith("v2.0") || appliesTo == string.Empty)
                {
                    bIsCurrentAssemblyBinding = true;
                    bWrote2005=true;
                }
                else 
                {
                    Log("Warning: Unrecognized assemblyBinding appliesTo=" + appliesTo);
                }
                
                // Process the <dependentAssembly> elements:
                // find the <dependentAssembly> node for our assemblies and
                // add or update its <bindingRedirect> and <codeBase> nodes.

                XmlNodeList asmDependents = childEle.ChildNodes;
                // The count covers all child nodes, not only elements; non-element children are
                // filtered by the as-cast in the loop.
                int countAssemblies=0;
                if (asmDependents != null && asmDependents.Count>0) {
                    countAssemblies=asmDependents.Count;
                    Log("There are " + countAssemblies + " existing dependentAssembly nodes");
                }else {
                    countAssemblies=0;
                    Log("There are no dependentAssembly.");
                }

                // One flag per entry kind, reset for each binding, records whether the binding
                // already had that entry. Entries still missing after the scan are created at the
                // end of this binding.
                bool bFoundSpecific=false;
                bool bFoundSpecific_IDS=false;
                bool bFoundGeneric=false;
                bool bFoundGeneric_IDS=false;

                for (int j=0; j < countAssemblies; ++j) {
                    XmlElement depAsm = asmDependents[j] as XmlElement;
                    if (depAsm!=null) {
                        string depAsmName = GetDependentAssemblyIdentity(depAsm);
                        if (String.Compare(depAsmName,"IBM.Data.DB2",true)==0) {
                            bFoundGeneric = true;
                            Log("Found existing dependentAssembly for our generic provider");
                            // An existing generic entry is completed in place:
                            // PopulateDependentAssemblyGeneric adds only the identity and
                            // redirects it does not find, so running register twice leaves one
                            // copy of each.
                            PopulateDependentAssemblyGeneric(configDoc,depAsm, "IBM.Data.DB2", bIsCurrentAssemblyBinding, iFWVersion);
                        }else if (String.Compare(depAsmName,"IBM.Data.Informix",true)==0) {
                            bFoundGeneric_IDS = true;
                            Log("Found existing dependentAssembly for our generic provider");
                            PopulateDependentAssemblyGeneric(configDoc,depAsm, "IBM.Data.Informix", bIsCurrentAssemblyBinding, iFWVersion);
                        }
                        else if (String.Compare(depAsmName,provSpecificIdentityName,true)==0 
                            && !_bOnlyMigrateIDS) {
                            // Specific entries are touched only when a level was given; in
                            // migrate-only mode their names would be built from an empty level.
                            bFoundSpecific=true;
                            Log("Found existing dependentAssemby for our specific provider: " + provSpecificIdentityName);
                            // Only a v1.1 binding uses the netf11 codebase and a null version.
                            // Every other appliesTo, recognized or not, gets the 2.0 codebase and
                            // version, so the last two branches do the same thing.
                            if (appliesTo.StartsWith("v1.1"))
                            {
                                PopulateDependentAssembly(configDoc,depAsm,provSpecificIdentityName,
                                    provSpecific11Version, provSpecificCodebaseFW11,null);
                            }
                            else if (appliesTo.StartsWith("v2.0") || appliesTo == string.Empty)
                            {
                                PopulateDependentAssembly(configDoc,depAsm,provSpecificIdentityName,
                                    provSpecificVersion20, provSpecificCodebaseFW20,provSpecific11Version);
                            }
                            else {
                                PopulateDependentAssembly(configDoc,depAsm,provSpecificIdentityName,
                                    provSpecificVersion20, provSpecificCodebaseFW20,provSpecific11Version);
                            }
                            Log(depAsm.OuterXml,true);
                        }
                        else if (String.Compare(depAsmName,provSpecificIdentityName_Informix,true)==0 
                            && !_bOnlyMigrateIDS) {
                            bFoundSpecific_IDS=true;
                            Log("Found existing dependentAssemby for our specific provider: " + provSpecificIdentityName);
                            if (appliesTo.StartsWith("v1.1"))
                            {
                                PopulateDependentAssembly(configDoc,depAsm,provSpecificIdentityName_Informix,
                                    provSpecific11Version_IDS, provSpecificCodebaseFW11_Informix,null);
                            }
                            else if (appliesTo.StartsWith("v2.0") || appliesTo == string.Empty)
                            {
                                PopulateDependentAssembly(configDoc,depAsm,provSpecificIdentityName_Informix,
                                    provSpecificVersion20_IDS, provSpecificCodebaseFW20_Informix,null);
                            }
                            else {
                                PopulateDependentAssembly(configDoc,depAsm,provSpecificIdentityName_Informix,
                                    provSpecificVersion20_IDS, provSpecificCodebaseFW20_Informix,null);
                            }
                            Log(depAsm.OuterXml,true);
                        }
                    }
                }
                // assert that all dependentnodes that need to be added
                // are added.
                if (bFoundGeneric == false)
                {
                    Log("Did not find dependentAssembly node for generic provider " );
                    if (appliesTo.StartsWith("v1.1"))
                    {
                        CreateDependentAssemblyGeneric(configDoc,childEle, 
                            "IBM.Data.DB2", false, iFWVersion);
                    }
                    else if (appliesTo.StartsWith("v2.0") || appliesTo == string.Empty)
                    {
                        CreateDependentAssemblyGeneric(configDoc,childEle, 
                           "IBM.Data.DB2", bIsCurrentAssemblyBinding, iFWVersion);
                    }
                    else {
                        CreateDependentAssemblyGeneric(configDoc,childEle, 
                            "IBM.Data.DB2", false, iFWVersion);
                    }
                    Log(childEle.OuterXml,true);
                }
                if (bFoundGeneric_IDS == false)
                {
                    Log("Did not find dependentAssembly node for generic provider " );
                    if (appliesTo.StartsWith("v1.1"))
                    {
                        CreateDependentAssemblyGeneric(configDoc,childEle, 
                            "IBM.Data.Informix", false, iFWVersion);
                    }
                    else if (appliesTo.StartsWith("v2.0") || appliesTo == string.Empty)
                    {
                        CreateDependentAssemblyGeneric(configDoc,childEle, 
                           "IBM.Data.Informix", bIsCurrentAssemblyBinding, iFWVersion);
                    }
                    else {
                        CreateDependentAssemblyGeneric(configDoc,childEle, 
                            "IBM.Data.Informix", false, iFWVersion);
                    }
                    Log(childEle.OuterXml,true);
                }
                // Specific entries are created only outside migrate-only mode.
                // CreateDependentAssembly also skips them when the version starts with "none", so
                // level none adds no specific entries.
                if (bFoundSpecific == false && _bOnlyMigrateIDS==false)
                {
                    Log("Did not find dependentAssembly node for specific provider " + provSpecificIdentityName);
                    if (appliesTo.StartsWith("v1.1"))
                    {
                        CreateDependentAssembly(configDoc,childEle,provSpecificIdentityName,
                            provSpecific11Version, provSpecificCodebaseFW11, null);
                    }
                    else if (appliesTo.StartsWith("v2.0") || appliesTo == string.Empty)
                    {
                        CreateDependentAssembly(configDoc,childEle,provSpecificIdentityName,
                            provSpecificVersion20, provSpecificCodebaseFW20,provSpecific11Version);
                    }
                    else {
                        CreateDependentAssembly(configDoc,childEle,provSpecificIdentityName,
                            provSpecificVersion20, provSpecificCodebaseFW20,provSpecific11Version);
                    }
                    Log(childEle.OuterXml,true);
                }
                if (bFoundSpecific_IDS == false && _bOnlyMigrateIDS==false)
                {
                    Log("Did not find dependentAssembly node for specific provider " + provSpecificIdentityName_Informix);
                    if (appliesTo.StartsWith("v1.1"))
                    {
                        CreateDependentAssembly(configDoc,childEle,provSpecificIdentityName_Informix,
                            provSpecific11Version_IDS, provSpecificCodebaseFW11_Informix, null);
                    }
                    else if (appliesTo.StartsWith("v2.0") || appliesTo == string.Empty)
                    {
                        CreateDependentAssembly(configDoc,childEle,provSpecificIdentityName_Informix,
                            provSpecificVersion20_IDS, provSpecificCodebaseFW20_Informix, provSpecific11Version_IDS);
                    }
                    else {
                        CreateDependentAssembly(configDoc,childEle,provSpecificIdentityName_Informix,
                            provSpecificVersion20_IDS, provSpecificCodebaseFW20_Informix,
                            provSpecific11Version_IDS);
                    }
                    Log(childEle.OuterXml,true);
                }



            } // is assembly binding element
        }
    }

    //-------------------------------------------------
    // Create the FW2.0 assemblyBinding element
    //-------------------------------------------------
    if (bWrote2005 == false && iFWVersion >=2) {
        Log("Create assemblyBinding for 2.0.50727");

        XmlElement elemAsmBind = configDoc.CreateElement("assemblyBinding");
        elemAsmBind.SetAttribute("xmlns","urn:schemas-microsoft-com:asm.v1");
        elemAsmBind.SetAttribute("appliesTo","");

        elemRuntime.AppendChild(elemAsmBind);

        CreateDependentAssemblyGeneric(configDoc,elemAsmBind, 
                "IBM.Data.DB2", true, iFWVersion);
        CreateDependentAssemblyGeneric(configDoc,elemAsmBind, 
                "IBM.Data.Informix", true, iFWVersion);

        CreateDependentAssembly(configDoc,elemAsmBind,provSpecificIdentityName,
            provSpecificVersion20, provSpecificCodebaseFW20,provSpecific11Version);
        CreateDependentAssembly(configDoc,elemAsmBind,provSpecificIdentityName_Informix,
            provSpecificVersion20_IDS, provSpecificCodebaseFW20_Informix,null);

        Log(elemAsmBind.OuterXml, true);
    }
} // AddProviderToMachineConfig

//----------------------------------------------------------------------------
// CreateDependentAssembly
//----------------------------------------------------------------------------
private void CreateDependentAssembly(XmlDocument configDoc,
            XmlElement assemblyBindingElement,
            string provIdentityName,
            string provSpecificVersion, 
            string provSpecificCodebase,
            string provSpecific11Version)
{
    // Level "none" yields version "none.2", which starts with "none", so no entry is created;
    // migrate-only mode also returns here.
    if (provSpecificVersion.StartsWith("none") ||
    _bOnlyMigrateIDS) {
        return;
    }
    // The new element is given the parent binding's xmlns value as an attribute and is filled
    // before being appended.
    XmlElement depAssembly = configDoc.CreateElement("dependentAssembly");

    string xmlns = GetAttributeNonCaseSensitive(assemblyBindingElement,"xmlns");
    depAssembly.SetAttribute("xmlns",xmlns);

    PopulateDependentAssembly(configDoc,depAssembly, provIdentityName, 
        provSpecificVersion, provSpecificCodebase, provSpecific11Version);
    
    assemblyBindingElement.AppendChild(depAssembly);
} // CreateDependentAssembly

//----------------------------------------------------------------------------
// CreateDependentAssemblyGeneric
//----------------------------------------------------------------------------
private void CreateDependentAssemblyGeneric(XmlDocument configDoc,
            XmlElement assemblyBindingElement,
            string providerName,
            bool bRedirect_11_20,
            int iFWVersion)
{
    // Same shape as CreateDependentAssembly but without the "none" and migrate-only checks, so
    // generic entries are created in every mode.
    XmlElement depAssembly = configDoc.CreateElement("dependentAssembly");

    string xmlns = GetAttributeNonCaseSensitive(assemblyBindingElement,"xmlns");
    depAssembly.SetAttribute("xmlns",xmlns);

    PopulateDependentAssemblyGeneric(configDoc, depAssembly,
            providerName, bRedirect_11_20, iFWVersion);
    
    assemblyBindingElement.AppendChild(depAssembly);
} // CreateDependentAssemblyGeneric


//---------------------------------------------------------
// PopulateDependentAssembly
//---------------------------------------------------------
        private void PopulateDependentAssembly(XmlDocument configDoc,
            XmlElement dependentAssembly,
            string provIdentityName,
            string provSpecificVersion,
            string provSpecificCodebase,
            string provSpecific11Version)
        {
            // The identity uses the fixed public key token shared by every entry this class
            // writes, and an empty culture. A redirect is added only when an old version is
            // supplied, and the codeBase ties the version to the DLL path.
            AddAssemblyIdentity(configDoc,dependentAssembly, provIdentityName,
                                   "7c307b91aa13d208", "");

            if (provSpecific11Version != null)
            {
                AddBindingRedirect(configDoc,dependentAssembly,provSpecific11Version, provSpecificVersion);
            }
            
            AddCodeBase(configDoc,dependentAssembly, provSpecificVersion,
                                   provSpecificCodebase);
        } // PopulateDependentAssembly

        private void PopulateDependentAssemblyGeneric(XmlDocument configDoc,
            XmlElement dependentAssembly, string providerName, 
                                      bool bRedirect_11_20, int iFWVersion)
        {
            AddAssemblyIdentity(configDoc,dependentAssembly, providerName,
                                   "7c307b91aa13d208", "");
            if (_bMigrateIDS == true && providerName == "IBM.Data.Informix") 
            {
                AddBindingRedirect(configDoc,dependentAssembly, "3.0.0.2", "9.0.0.2");
            }
            if (bRedirect_11_20)
            {
                if (_bMigrateIDS == true && providerName == "IBM.Data.Informix") 
                {
                    AddBindingRedirect(configDoc,dependentAssembly, "2.81.0.0", "9.0.0.2");
                }
                AddBindingRedirect(configDoc,dependentAssembly,"9.0.0.1", "9.0.0.2");
            }
        } // PopulateDependentAssemblyGeneric

        /// <summary>
        /// Overload for plain nodes, used by the removal code that walks ChildNodes as XmlNode. A
        /// node without children yields string.Empty.
        /// </summary>
        private string GetDependentAssemblyIdentity(XmlNode depAssembly)
        {
            string identity = string.Empty;
            if (depAssembly.HasChildNodes == true)
            {
                XmlNodeList depNodes = depAssembly.ChildNodes;
                identity = GetDependentAssemblyIdentity(depNodes);
            }
            return identity;
        } // GetDependentAssemblyIdentity

        /// <summary>
        /// Same lookup for elements; both overloads delegate to the XmlNodeList version.
        /// </summary>
        private string GetDependentAssemblyIdentity(XmlElement depAssembly)
        {
            string identity = string.Empty;
            if (depAssembly.HasChildNodes == true)
            {
                XmlNodeList depNodes = depAssembly.ChildNodes;
                identity = GetDependentAssemblyIdentity(depNodes);
            }
            return identity;
        } // GetDependentAssemblyIdentity

        /// <summary>
        /// Takes the name of the first assemblyIdentity element child. Because the attribute helper
        /// returns string.Empty rather than null, that first child always wins, even without a name
        /// attribute. The result is string.Empty when there is no such child.
        /// </summary>
        private string GetDependentAssemblyIdentity(XmlNodeList depNodes)
        {
            string identity = string.Empty;
            for (int i=0; i<depNodes.Count; ++i)
            {
                XmlElement depNode = depNodes[i] as XmlElement;
                if (depNode != null)
                {
                    string nodeName = depNode.LocalName.Trim().ToLower();
                    if (String.Compare(nodeName,"assemblyidentity",true) == 0)
                    {
                        string name = GetAttributeNonCaseSensitive(depNode, "name");
                        if (name != null)
                        {
                            identity = name;
                            break;
                        }
                    }   
                }
            }
            return identity;
        } // GetDependentAssemblyIdentity

// GetAssemblyIdentity
// AssemblyIdentity( name, version, publicKeyToken, culture)
//             <assemblyIdentity 
//                name="IBM.Data.DB2, Version=6.5.1.0, Culture=neutral, PublicKeyToken=7c307b91aa13d208"
//                href="file:///C:/Program Files/IBM/SQLLIB/bin/netf20/ibm.data.db2.920-1151-u84/ibm.data.db2.920-1151-u84.dll"  />

        private void AddAssemblyIdentity(XmlDocument doc, XmlElement asmDependent, 
                                         string name, string key, string culture)
        {
            // Looks for an assemblyIdentity with the same name, token and culture, each compared
            // case-insensitively. An absent attribute reads as string.Empty, so the empty culture
            // passed by callers also matches an identity with no culture attribute. A new element
            // is appended only when none matches.
            XmlNodeList asmDependents = asmDependent.ChildNodes;
            bool bFoundOurEntry = false;
            for (int i=0; i<asmDependents.Count; ++i)
            {   
                XmlElement entry = asmDependents[i] as XmlElement;
                if (entry != null)
                {   
                    if (entry.LocalName.Trim().ToLower() =="assemblyidentity")
                    {   
                        string depName = GetAttributeNonCaseSensitive(entry, "name");
                        string pkt  = GetAttributeNonCaseSensitive(entry, "publickeytoken");
                        string cult = GetAttributeNonCaseSensitive(entry, "culture");
                        if (String.Compare(depName,name,true) == 0 
                            && String.Compare(pkt,key,true) == 0
                            && String.Compare(cult,culture,true) ==0 )
                        {
                            bFoundOurEntry = true;
                            Log("Found existing assemblyIdentity - " + entry.OuterXml);
                            break;
                        }
                    }
                }
            }
            if (bFoundOurEntry == false)
            {
                XmlElement entry = doc.CreateElement("assemblyIdentity");

                entry.SetAttribute("name", name);
                entry.SetAttribute("publicKeyToken", key);
                entry.SetAttribute("culture",culture);

                asmDependent.AppendChild(entry);
            }
            return;
        } // AddAssemblyIdentity

// GetBindingRedirect
// BindingRedirect( oldVersion, newVersion)
//                    <bindingRedirect 
//                        oldVersion="8.1.2.3" newVersion="8.1.2.4"/>

        private void AddBindingRedirect(XmlDocument doc,
                                        XmlElement asmDependent, 
                                        string oldVersion, string newVersion)
        {
            // The duplicate test is on the exact pair of old and new versions. An entry with the
            // same oldVersion but another newVersion does not match, so a second redirect for that
            // oldVersion is appended.
            XmlNodeList asmDependents = asmDependent.ChildNodes;
            bool bFoundOurEntry = false;
            for (int i=0; i<asmDependents.Count; ++i)
            {   
                XmlElement entry = asmDependents[i] as XmlElement;
                if (entry != null)
                {   
                    if (entry.Name.Trim().ToLower() =="bindingredirect")
                    {   
                        string v1 = GetAttributeNonCaseSensitive(entry, "oldversion");
                        string v2 = GetAttributeNonCaseSensitive(entry, "newversion");
                        if (String.Compare(v1,oldVersion,true) ==0 
                            && String.Compare(v2,newVersion,true) == 0)
                        {
                            bFoundOurEntry = true;
                            Log("Found existing BindingRedirect " + entry.OuterXml);
                            break;
                        }
                    }
                }
            }
            if (bFoundOurEntry == false)
            {
                XmlElement entry = doc.CreateElement("bindingRedirect");

                entry.SetAttribute("oldVersion", oldVersion);
                entry.SetAttribute("newVersion", newVersion);

                asmDependent.AppendChild(entry);
            }
            return;
        } // AddBindingRedirect



// GetCodeBase
// CodeBase(version, href)
//          <codeBase version="8.1.2.3" href="file:///c:/blah/blah/8.1.2.3.dll"/>
        private void AddCodeBase(XmlDocument doc,
                                 XmlElement asmDependent, 
                                 string version, string href)
        {
            // Entries are matched on version only. Same version and same href: nothing changes.
            // Same version with another href: the href is overwritten in place and the loop
            // continues, so every codeBase with that version is updated. No codeBase for that
            // version: a new one is appended, for example after the install directory moved.
            XmlNodeList asmDependents = asmDependent.ChildNodes;
            bool bFoundOurEntry = false;
            for (int i=0; i<asmDependents.Count; ++i) {   
                XmlElement entry = asmDependents[i] as XmlElement;
                if (entry != null) {   
                    if (entry.Name.Trim().ToLower() =="codebase") {   
                        string v = GetAttributeNonCaseSensitive(entry, "version");
                        if (String.Compare(v,version,true) ==0 ) {
                            string h = GetAttributeNonCaseSensitive(entry, "href");
                            if (String.Compare(h,href,true) == 0) {
                                bFoundOurEntry = true;
                                Log("Found existing codebase - " + entry.OuterXml);
                                break;
                            } else {
                                entry.SetAttribute("href",href); // modify href
                                bFoundOurEntry = true;
                            }
                        }
                    }
                }
            }
            if (bFoundOurEntry == false) {
                XmlElement entry = doc.CreateElement("codeBase");

                entry.SetAttribute("version", version);
                entry.SetAttribute("href", href);

                asmDependent.AppendChild(entry);
            }
            return;
        } // AddCodeBase

// RemoveProviderFromMachineConfig
private void RemoveProviderFromMachineConfig(
        XmlDocument configDoc,
        string provLevel
        )
{
    // Undoes registration for one level, or for all levels with -level all. It works through each
    // child of runtime, deleting matching dependentAssembly entries one at a time, then drops
    // assemblyBinding elements left empty.
    string xPath = "/configuration/runtime/*";
    XmlNodeList   configurationNodeList = configDoc.SelectNodes(xPath);
    if (configurationNodeList == null)
        return;
    string provSpecificIdentityName = string.Empty;
    string provSpecificIdentityName_Informix = string.Empty;
    
    // In "all" or migrate-only mode the DB2 specific name stays empty, and the Informix name
    // becomes "IBM.Data.Informix.", which is later matched as a prefix so that any specific
    // Informix entry is caught, whatever its level.
    if (_bUninstallAll == true || _bOnlyMigrateIDS == true) {
        provSpecificIdentityName_Informix= BuildProviderSpecificIdentityName("IBM.Data.Informix","");
    }else {
        provSpecificIdentityName   = BuildProviderSpecificIdentityName("IBM.Data.DB2",provLevel);
        provSpecificIdentityName_Informix   = BuildProviderSpecificIdentityName("IBM.Data.Informix",provLevel);
        Log("provSpecificIdentityName=" + provSpecificIdentityName);
    }

    // Each runtime child is scanned, so any element under runtime, not only assemblyBinding, has
    // its children checked against the provider names.
    for (int fwConfigs=0; fwConfigs<configurationNodeList.Count; ++fwConfigs) {
        XmlNode nodeConfig = configurationNodeList[fwConfigs];
        XmlNodeList dependentAssemblyList = nodeConfig.ChildNodes;

        // ChildNodes is a live list, so each removal shifts the indexes after it. The scan
        // therefore stops at the first removal and starts over, and ends only after a full pass
        // removes nothing.
        while (true) {
            bool bFoundOurEntry = false;
            for (int i=0; i<dependentAssemblyList.Count; ++i) {
                XmlNode dependentAssemblyNode = dependentAssemblyList[i];
                // Names are lower-cased here so the tests below can use lower-case literals. A
                // child with no assemblyIdentity yields "" and matches none of the tests.
                string dependentAssemblyName = GetDependentAssemblyIdentity(dependentAssemblyNode);
                dependentAssemblyName = dependentAssemblyName.Trim().ToLower();
                Log("AssemblyIdentity[" + i + "]=" + dependentAssemblyName);
                
                // This branch removes IBM.Data.DB2 entries. With -level all it takes any name
                // starting with ibm.data.db2, generic or specific; otherwise only the exact
                // specific name for the given level. The generic entry is not removed by this
                // branch on a single-level unregister.
                if (_bOnlyMigrateIDS == false
                    && ((_bUninstallAll == true && dependentAssemblyName.StartsWith("IBM.Data.DB2".ToLower()) == true)
                        || (provSpecificIdentityName != string.Empty
                            && String.Compare(dependentAssemblyName,provSpecificIdentityName,true)==0))) 
                {
                    bFoundOurEntry = true;
                    Log(" Removing dependentAssemblyNode for " + dependentAssemblyName);
                    nodeConfig.RemoveChild(dependentAssemblyNode);
                    Log(" After removal, dependentAssemblyList.Count=" 
                            + dependentAssemblyList.Count);
                    break;
                }
                // In addition to the dependentAssembly node need also to modify
                // the /configuration/bindingRedirect entry to remove the redirect
                else if (dependentAssemblyName == "IBM.Data.Informix".ToLower()) {
                    // look for the redirect on the dependentAssemblyNode
                    XmlNodeList depNodes = dependentAssemblyNode.ChildNodes;
                    // For the generic IBM.Data.Informix entry, bindingRedirect children with the
                    // listed version pairs are stripped one at a time, restarting after each
                    // removal for the same live-list reason; other children stay.
                    string v1 = null;
                    string v2 = null;
                    while (true) {
                        bool bDepNodeRemoved = false;
                        for (int j=0; j<depNodes.Count; ++j) {
                            XmlNode nodeBinding = depNodes[j];
                            XmlElement eleBinding = nodeBinding as XmlElement;
                            if (eleBinding != null && eleBinding.LocalName.Trim().ToLower() =="bindingredirect") {
                                v1 = GetAttributeNonCaseSensitive(eleBinding, "oldversion");
                                v2 = GetAttributeNonCaseSensitive(eleBinding, "newversion");
                                if ((v1 == "3.0.0.2" && v2 == "9.0.0.2") ||
                                    (v1 == "2.81.0.0" && v2 == "9.0.0.1") ||
                                    (v1 == "2.81.0.0" && v2 == "9.0.0.2") ||
                                    (v1 == "9.0.0.1" && v2 == "9.0.0.2")&& _bOnlyMigrateIDS == false
                                    )
                                {   // a match
                                    dependentAssemblyNode.RemoveChild(nodeBinding);
                                    bDepNodeRemoved = true;
                                    break;
                                }
                            }
                        }
                        if (bDepNodeRemoved == false)
                            break;
                    }
                    
                }
                // A separate if, not part of the chain above. It removes a specific
                // IBM.Data.Informix entry whose name starts with the prefix; in -level all mode
                // the prefix "ibm.data.informix." catches every level. Its else lets a generic
                // IBM.Data.Informix entry stripped just above reach the child-count test in the
                // same pass.
                if (provSpecificIdentityName_Informix != string.Empty
                    && dependentAssemblyName.StartsWith(provSpecificIdentityName_Informix.ToLower()) == true
                                && _bOnlyMigrateIDS == false ) 
                {
                    bFoundOurEntry = true;
                    Log(" Removing dependentAssemblyNode for " + dependentAssemblyName);
                    nodeConfig.RemoveChild(dependentAssemblyNode);
                    Log(" After removal, dependentAssemblyList.Count=" 
                            + dependentAssemblyList.Count);
                    break;
                }

                // if there are no more identities, then the dependentAssembly
                // node is no longer needed because we are rip-core'ing the 
                // provider.
                else if ((dependentAssemblyName == "IBM.Data.DB2".ToLower() || dependentAssemblyName == "IBM.Data.Informix".ToLower())
                    && _bOnlyMigrateIDS == false ) 
                {
                    // A generic entry is deleted only when at most one child is left, normally its
                    // assemblyIdentity after the redirects were stripped. A generic entry that
                    // still holds redirects or other children is kept.
                    if (dependentAssemblyNode.ChildNodes.Count <= 1) {
                        Log(" Removing dependentAssemblyNode for " + dependentAssemblyName);
                        bFoundOurEntry = true;
                        nodeConfig.RemoveChild(dependentAssemblyNode);
                        Log(" After removal, dependentAssemblyList.Count=" 
                            + dependentAssemblyList.Count);
                        break;
                    }                
                }
            }

            // keep looking for a dependents match until nothing more is removed
            if (bFoundOurEntry == false)
                break;
        }
    } // for fwConfig

    // remove any bindingNodes that don't have child elements.
    string selectNodesStr = "/configuration/runtime";
    // An assemblyBinding left with no children is removed, again restarting after each removal;
    // other runtime children stay.
    XmlNode parentNode = configDoc.SelectSingleNode(selectNodesStr);
    if (parentNode != null) {
        XmlNodeList  bindingNodes = parentNode.ChildNodes;
        while (true) {
            bool bRemoved = false;
            for (int i=0; i<bindingNodes.Count; ++i) {
                XmlNode bindingNode = bindingNodes[i];

                Log("bindingNode " + i);
                // Only assemblyBinding elements with no child nodes at all are removed. A binding
                // that keeps entries for other assemblies stays, and runtime itself is never
                // removed.
                if (bindingNode.HasChildNodes == false
                    && bindingNode.LocalName.Trim().ToLower() == "assemblybinding") {
                    bRemoved = true;
                    parentNode.RemoveChild(bindingNode);
                    Log("removed " + i);
                    break;
                }
            }
            if (bRemoved == false)
                break;
        }
    }
} // RemoveProviderFromMachineConfig


//----------------------------------------------------------------------------
// RemoveAllProvidersFromMachineConfig
//----------------------------------------------------------------------------
private void RemoveAllProvidersFromMachineConfig(
        XmlDocument configDoc
        )
{
    string xPath = "/configuration/runtime/*";
    XmlNodeList configurationNodeList = configDoc.SelectNodes(xPath);
    if (configurationNodeList == null)
        return;

    for (int fwConfigs=0; fwConfigs<configurationNodeList.Count; ++fwConfigs) {
        XmlNode nodeConfig = configurationNodeList[fwConfigs];
        XmlNodeList dependentAssemblyList = nodeConfig.ChildNodes;

        while (true) {
            bool bFoundOurEntry = false;
            for (int i=0; i<dependentAssemblyList.Count; ++i) {
                XmlNode dependentAssemblyNode = dependentAssemblyList[i];
                string dependentAssemblyName = GetDependentAssemblyIdentity(dependentAssemblyNode);
                dependentAssemblyName = dependentAssemblyName.Trim().ToLower();
                Log("AssemblyIdentity[" + i + "]=" + dependentAssemblyName);

                if (dependentAssemblyName.StartsWith("IBM.Data.DB2".ToLower()) == true)
                {
                    bFoundOurEntry = true;
                    Log(" Removing dependentAssemblyNode for " + dependentAssemblyName);
                    nodeConfig.RemoveChild(dependentAssemblyNode);
                    Log(" After removal, dependentAssemblyList.Count=" 
                            + dependentAssemblyList.Count);
                    break;
                }
            } // for
            if (bFoundOurEntry == false)
                break;
        }
    }
    // remove any bindingNodes that don't have child elements.
    string selectNodesStr = "/configuration/runtime";
    XmlNode parentNode = configDoc.SelectSingleNode(selectNodesStr);
    if (parentNode != null) {
        XmlNodeList  bindingNodes = parentNode.ChildNodes;
        while (true) {
            bool bRemoved = false;
            for (int i=0; i<bindingNodes.Count; ++i) {
                XmlNode bindingNode = bindingNodes[i];

                Log("bindingNode " + i);
                if (bindingNode.HasChildNodes == false
                    && bindingNode.LocalName.Trim().ToLower() == "assemblybinding") {
                    bRemoved = true;
                    parentNode.RemoveChild(bindingNode);
                    Log("removed " + i);
                    break;
                }
            }
            if (bRemoved == false)
                break;
        }
    }

} // Remove All Providers FromMachineConfig


//----------------------------------------------------------------------------
// GetMachineConfigFile
//----------------------------------------------------------------------------
private string GetMachineConfigFile()
{
    string ret = string.Empty;
    try {
        ret = RuntimeEnvironment.SystemConfigurationFile;
    } catch (Exception e) {
        Log(e.ToString());
        ProgramExit(EXITRC.EXIT_UNABLE_TO_OPEN_MACHINE_CONFIG);
    }
    return ret;
} // GetMachineConfigFile

//----------------------------------------------------------------------------
// LoadMachineConfig
//----------------------------------------------------------------------------
private XmlDocument LoadMachineConfig(string machineConfig)
{
    // Shared loader for machine.config and the report-server XML files. Any load or parse failure
    // ends the process with EXIT_UNABLE_TO_LOAD_MACHINE_CONFIG, so callers always receive a loaded
    // document.
    Log("Loading " + machineConfig + " ...");
    
    XmlDocument xmlDoc = new XmlDocument();
    // With no resolver, Load does not fetch external resources such as a referenced DTD or
    // external entities.
    xmlDoc.XmlResolver = null;
    try {
        xmlDoc.Load(machineConfig);
    } catch (Exception e) {
        Log(e.ToString());
        ProgramExit(EXITRC.EXIT_UNABLE_TO_LOAD_MACHINE_CONFIG);
    }
    Log("File loaded into memory.");
    return xmlDoc;
} // LoadMachineConfig

//----------------------------------------------------------------------------
// GetAttributeNonCaseSensitive
//----------------------------------------------------------------------------
private string GetAttributeNonCaseSensitive(XmlElement e, string targetAttrib)
{
    // Matches attributes by local name ignoring case, so "appliesTo", "APPLIESTO" and a prefixed
    // "x:appliesTo" all match "appliesto". Returns the first match, or string.Empty when none,
    // never null.
    targetAttrib = targetAttrib.Trim().ToLower();
    XmlAttributeCollection attribs = e.Attributes;
    foreach (XmlAttribute attrib in attribs) {
        string attribName = attrib.LocalName.Trim().ToLower();
        if (String.Compare(attribName,targetAttrib,true)==0)
            return attrib.Value;
    }
    return string.Empty; // not found
} // GetAttributeNonCaseSensitive


//----------------------------------------------------------------------------
// GetFrameworkDirectory
//----------------------------------------------------------------------------
private static string GetFrameworkDirectory()
{
    // The directory holding the core library of the running runtime, used only for the environment
    // log line.
    return Path.GetDirectoryName(typeof(System.Object).Assembly.Location);
} // GetFrameworkDirectory

//----------------------------------------------------------------------------
// GetEnvironmentVariable
//----------------------------------------------------------------------------
private string GetEnvironmentVariable(string var)
{
    // Environment.GetEnvironmentVariable returns null for an unset variable, so callers test for
    // both null and empty. Read failures end the process with their own codes.
    string ret = string.Empty;
    try
    {
        ret = Environment.GetEnvironmentVariable(var);
    }
    catch(System.Security.SecurityException e)
    {
        Log(e.ToString());
        ProgramExit(EXITRC.EXIT_UNABLE_TO_GET_ENV_VAR_SEC);
    }
    catch(Exception e)
    {
        Log(e.ToString());
        ProgramExit(EXITRC.EXIT_UNABLE_TO_GET_ENV_VAR);
    }
    return ret;
} // GetEnvironmentVariable

//----------------------------------------------------------------------------
// GetDB2Path
//----------------------------------------------------------------------------
private string GetDB2Path()
{
    // Resolution order: a cached _DB2Path (set by -db2path or an earlier call), then the DB2PATH
    // variable if that directory exists, then the directory two levels above this executable if it
    // holds bin\db2level.exe. If none succeeds the process exits, so a return always carries a
    // non-empty path.
    string db2Path=string.Empty;
    DirectoryInfo dbpath = null;
    Log("GetDB2Path");

    // If we cached the result, then we are done
    if (_DB2Path != string.Empty)
        return _DB2Path;

    // Preference to DB2PATH
    db2Path = GetEnvironmentVariable("DB2PATH");
    if (db2Path != null && db2Path!= string.Empty) {
        dbpath = new DirectoryInfo(db2Path);
        if (dbpath.Exists) {
            Log("DB2PATH found via environment variable DB2PATH");
            _DB2Path = db2Path;
            return _DB2Path;
        }
    }
        
    //-- Use current codebase location as the next attempt -----
    try {
        // Example: an executable at "C:\x\bin\tool.exe" gives the file's DirectoryInfo, its Parent
        // "C:\x\bin" and Parent.Parent "C:\x", so "C:\x\bin\db2level.exe" is checked.
        DirectoryInfo codebase = new DirectoryInfo(Assembly.GetExecutingAssembly().Location);
        DirectoryInfo dbPath = codebase.Parent.Parent;
        if (dbPath.Exists) {
            string db2Exe = dbPath.FullName + System.IO.Path.DirectorySeparatorChar
                + "bin" + System.IO.Path.DirectorySeparatorChar + "db2level.exe";
            if (System.IO.File.Exists(db2Exe)) {
                Log("DB2PATH found via current codebase");
                _DB2Path=dbPath.FullName;
                return _DB2Path;
            }
        }
    } catch (Exception e) {
        // Exceptions here are only logged and fall through to the final check.
        Log(e.ToString());
        Log("Let's try again");
    }
    //-- Give up ---------------------------------------
    if (_DB2Path == string.Empty) {
        Log("Unable to get DB2PATH");
        ProgramExit(EXITRC.EXIT_UNABLE_TO_GET_DB2PATH);
    }
    return _DB2Path;
} // GetDB2Path



// SupportFactories
private void SupportFactoryInMachineConfig(XmlDocument configDoc, 
                                        string provLevel, bool bRegister)
{
    // Maintains the add entries under system.data/DbProviderFactories. It removes the entries it
    // may write before adding them, so re-running register leaves one copy of each. When
    // unregistering and the sections are missing, it returns without creating them.
    Log("_______________________________________________________");
    Log("SupportFactoryInMachineConfig( provLevel = " 
            + provLevel  + " bRegister = " + bRegister + ")" );
    Log("_______________________________________________________");

    try {
        StringBuilder sb = new StringBuilder(110);
        sb.Append("IBM.Data.DB2.DB2Factory, ");
        sb.Append("IBM.Data.DB2");
        sb.Append(", Version=");
        sb.Append("9.0.0.2");
        sb.Append(", Culture=neutral, PublicKeyToken=");
        sb.Append("7c307b91aa13d208");
        string strongNameStr = sb.ToString();

        sb.Length = 0;
        sb.Append("IBM.Data.Informix.IfxFactory, ");
        sb.Append("IBM.Data.Informix");
        sb.Append(", Version=");
        sb.Append("9.0.0.2");
        sb.Append(", Culture=neutral, PublicKeyToken=");
        sb.Append("7c307b91aa13d208");
        string strongNameStrIDS = sb.ToString();

        string invariant = "IBM.Data.DB2";
        string invariantIDS = "IBM.Data.Informix";
        string displayName = "IBM DB2 .NET Data Provider";
        string displayNameIDS = "IBM Informix .NET Data Provider";
        string description = "IBM DB2 Data Provider for .NET Framework 2.0";
        string descriptionIDS = "IBM Informix Data Provider for .NET Framework 2.0";

        string specificProviderName = BuildProviderSpecificIdentityName("IBM.Data.DB2",provLevel);
        string specificProviderNameIDS = BuildProviderSpecificIdentityName("IBM.Data.Informix",provLevel);
        string specificProviderNameVersion = BuildProviderSpecificVersion20(provLevel);
        string specificProviderNameVersionIDS = BuildProviderSpecificVersion20(provLevel);
        string specificNameDN = "IBM DB2 .NET Data Provider " + provLevel;
        string specificNameDN_IDS = "IBM Informix .NET Data Provider " + provLevel;
        string specificNameProvFactory = "IBM DB2 Data Provider " + provLevel + " for .NET Framework 2.0";
        string specificNameProvFactory_IDS = "IBM Informix Data Provider " + provLevel + " for .NET Framework 2.0";
        string specificStrongName = "IBM.Data.DB2.DB2Factory, "
            + specificProviderName 
            + ", Version=" + specificProviderNameVersion + ", Culture=neutral, PublicKeyToken=7c307b91aa13d208";
        string specificStrongNameIDS = "IBM.Data.Informix.IfxFactory, "
            + specificProviderNameIDS 
            + ", Version=" + specificProviderNameVersionIDS + ", Culture=neutral, PublicKeyToken=7c307b91aa13d208";

        XmlElement docRoot = configDoc.DocumentElement;
        XmlElement systemDataElem = null;

        // 1. Find system.data element
        XmlNodeList childNodes = docRoot.ChildNodes;
        // Matched by lower-cased qualified name; the first system.data child of the root is used.
        for (int i=0; i<childNodes.Count; ++i) {
            XmlElement childElement = childNodes[i] as XmlElement;
            if (childElement != null) {
                if (childElement.Name.Trim().ToLower() == "system.data") {
                    systemDataElem = childElement;
                    break;
                }
            }
        }
        // 2. If it doesn't exist, then create it
        if (systemDataElem == null) {
            // Unregistering never creates sections: with no system.data or no DbProviderFactories
            // there is nothing to remove.
            if (bRegister == false) {
                return;
            }
            systemDataElem = configDoc.CreateElement("system.data");
            docRoot.AppendChild(systemDataElem);
        }
        
        // 3. Find the DbProviderFactories element
        XmlElement dbProvFactoriesElem = null;

        XmlNodeList sdChildNodes = systemDataElem.ChildNodes;
        for (int i=0; i<sdChildNodes.Count; ++i) {
            XmlElement childElement = sdChildNodes[i] as XmlElement;
            if (childElement != null) {
                if (childElement.LocalName.Trim().ToLower() == "dbproviderfactories") {
                    dbProvFactoriesElem = childElement;
                    break;
                }
            }
        }
        // 4. If it doesn't exist, then create it
        if (dbProvFactoriesElem == null) {
            if (bRegister == false) {
                return;
            }
            dbProvFactoriesElem = configDoc.CreateElement("DbProviderFactories");
            systemDataElem.AppendChild(dbProvFactoriesElem);
        }

        // 5. remove any provider factory entries for our provider

        if (_bUninstallAll == true) {
            // unregistering all IBM.DATA.DB2.* providers
            RemoveAllProviderFactorySupport(dbProvFactoriesElem);
        }else  {
            if (_bOnlyMigrateIDS == false || bRegister == true)
            {
                // remove the generic
                RemoveProviderFactorySupport(dbProvFactoriesElem, invariant, "9.0.0.2");
            }
            RemoveProviderFactorySupport(dbProvFactoriesElem, invariantIDS, "9.0.0.2");
            if (_bMigrateIDS == true)
            {
                RemoveProviderFactorySupport(dbProvFactoriesElem, invariantIDS, "3.0.0.2");
            }
            // remove the specific
            if (_bOnlyMigrateIDS == false || bRegister == true)
            {
                RemoveProviderFactorySupport(dbProvFactoriesElem, specificProviderName, provLevel);
                RemoveProviderFactorySupport(dbProvFactoriesElem, specificProviderNameIDS, provLevel);
            }

            if (_bOnlyMigrateIDS == true && bRegister == false)
            {
                sb.Length = 0;
                sb.Append("IBM.Data.Informix.IfxFactory, ");
                sb.Append("IBM.Data.Informix");
                sb.Append(", Version=");
                sb.Append("3.0.0.2");
                sb.Append(", Culture=neutral, PublicKeyToken=");
                sb.Append("7c307b91aa13d208");

                string verstrongNameStr = sb.ToString();

                AddProviderFactorySupportElement(configDoc, dbProvFactoriesElem,
                        displayNameIDS,
                        invariantIDS,
                        descriptionIDS,
                        verstrongNameStr);
            }
        
            // On register the generic IBM.Data.DB2 factory is always added, and the generic
            // IBM.Data.Informix one only with -migrateids.
            if (bRegister == true)
            {
                AddProviderFactorySupportElement(configDoc, dbProvFactoriesElem,
                        displayName,
                        invariant,
                        description,
                        strongNameStr);
                if (_bMigrateIDS == true)
                {
                    AddProviderFactorySupportElement(configDoc, dbProvFactoriesElem,
                        displayNameIDS,
                        invariantIDS,
                        descriptionIDS,
                        strongNameStrIDS);
                }
            }

            // Specific factories are added only on register, outside migrate-only mode, and when
            // the level is not exactly "none".
            if ((_bOnlyMigrateIDS == false && bRegister==true) && !provLevel.Equals("none")) {
                // add the specific
                AddProviderFactorySupportElement(configDoc, dbProvFactoriesElem,
                    specificNameDN,
                    specificProviderName,
                    specificNameProvFactory,
                    specificStrongName);
                AddProviderFactorySupportElement(configDoc, dbProvFactoriesElem,
                    specificNameDN_IDS,
                    specificProviderNameIDS,
                    specificNameProvFactory_IDS,
                    specificStrongNameIDS);
            }
        }
    } catch (Exception e) {
        Log(e.ToString());
        // Any exception in this method ends the run with EXIT_SUPPORT_FACTORIES_FAILED before
        // ProcessConfigFile saves, so the file on disk keeps its earlier contents.
        ProgramExit(EXITRC.EXIT_SUPPORT_FACTORIES_FAILED);
    }
} // SupportFactoryInMachineConfig


//--------------------------------------------------------
// RemoveAllProviderFactorySupport
//--------------------------------------------------------
private void RemoveAllProviderFactorySupport(XmlElement dbProviderFactoriesElem) 
{
    // Used for -level all. It restarts the scan after each removal because ChildNodes is live, and
    // stops after a pass that removes nothing.
    Log("Removing all provider factories from DbProviderFactories");
    XmlNodeList childNodes = dbProviderFactoriesElem.ChildNodes;
    if (childNodes == null)
        return;

    while (true)
    {
        bool bWorkPerformed = false;
        for (int i=0; i<childNodes.Count; ++i) {
            XmlElement childElement = childNodes[i] as XmlElement;
            if (childElement != null) {
                if (childElement.LocalName.Trim().ToLower() == "add") 
                {
                    string invariant = GetAttributeNonCaseSensitive(childElement,"invariant");
                    string typeStr = GetAttributeNonCaseSensitive(childElement,"type");
                    // invariant is never null here since the helper returns string.Empty; an empty
                    // invariant matches none of the tests.
                    if (invariant != null) {
                        invariant = invariant.Trim().ToLower();
                        if (invariant.StartsWith("IBM.Data.DB2".ToLower()) == true) {
                            bWorkPerformed = true;
                            Log("Removing DbProviderFactory for " + invariant);
                            dbProviderFactoriesElem.RemoveChild(childNodes[i]);
                            break;
                        }
                        else if (invariant == "IBM.Data.Informix".ToLower() 
                            && typeStr.IndexOf("Version=9.0.0.2") != -1) {
                            bWorkPerformed = true;
                            Log("Removing DbProviderFactory for " + invariant + typeStr);
                            dbProviderFactoriesElem.RemoveChild(childNodes[i]);
                            break;
                        }
                        else if (invariant.StartsWith("IBM.Data.Informix".ToLower() + ".")) {
                            bWorkPerformed = true;
                            Log("Removing DbProviderFactory for " + invariant + typeStr);
                            dbProviderFactoriesElem.RemoveChild(childNodes[i]);
                            break;
                        }
                    }
                }
            }
        }
        if (bWorkPerformed == false)
            return;
    }
} // RemoveAllProviderFactorySupport


//--------------------------------------------------------
// RemoveProviderFactorySupport
//--------------------------------------------------------
private void RemoveProviderFactorySupport(XmlElement dbProviderFactoriesElem, 
                                          string invariant, string version) 
{
    // Removes every add entry whose invariant equals the given one exactly, case included, and
    // whose type contains "Version=" plus the version. The index is stepped back after each
    // removal so the node that shifted into that slot of the live list is not skipped.
    Log("Removing provider factory support for " + invariant);
    XmlNodeList childNodes = dbProviderFactoriesElem.ChildNodes;
    for (int i=0; i<childNodes.Count; ++i) {
        XmlElement childElement = childNodes[i] as XmlElement;
        if (childElement != null) {
            if (childElement.LocalName.Trim().ToLower() == "add") {
                string inv = GetAttributeNonCaseSensitive(childElement,"invariant");
                string typeStr = GetAttributeNonCaseSensitive(childElement,"type");
                // We know this is a factory element with this invariant
                // We need to check the version to make sure it matches.
                if (inv == invariant && typeStr.IndexOf("Version="+version)!= -1) {
                    Log("Found factory: ");
                    Log(childElement.OuterXml,true);
                    dbProviderFactoriesElem.RemoveChild(childElement);
                    --i;
                    Log("Node removed.");
                }
            }
        }
    }
} // RemoveProviderFactorySupport

//--------------------------------------------------------
// AddProviderFactorySupportElement
//--------------------------------------------------------
private void AddProviderFactorySupportElement(
        XmlDocument configDoc, 
        XmlElement dbProviderFactoriesElem, 
        string displayName,
        string invariant,
        string description,
        string strongName)
{
    // Appends without checking for an existing entry, so callers run the matching removal first to
    // keep a single copy.
    XmlElement provFactory = configDoc.CreateElement("add");
    provFactory.SetAttribute("name", displayName);
    provFactory.SetAttribute("invariant",invariant);
    provFactory.SetAttribute("description",description);
    provFactory.SetAttribute("type",strongName);
    dbProviderFactoriesElem.AppendChild(provFactory);
    Log("Appended factory node: ");
    Log(provFactory.OuterXml, true);
} // AddProviderFactorySupport

//--------------------------------------------------------

private string BuildProviderSpecificIdentityName(string provName, string provLevel)
{
    return provName + "." + provLevel;
}

/// <summary>
/// The DLL file name is the identity name plus ".dll", as used in the codeBase hrefs.
/// </summary>
private string BuildProviderSpecificDLLName(string provName, string provLevel)
{
    return BuildProviderSpecificIdentityName( provName, provLevel) + ".dll";
}

private string BuildProviderSpecificVersion11(string provName, string provLevel)
{
    return provLevel + ".1";
}

private string BuildProviderSpecificVersion20(string provLevel)
{
    return provLevel + ".2";
}

//----------------------------------------------------------------------------
// Log
//----------------------------------------------------------------------------
private void Log(string msg)
{
    // A plain message, written as a single line.
    Log( msg, false);
}

//----------------------------------------------------------------------------
// Log
//----------------------------------------------------------------------------

private void Log(string msg, bool bXmlData)
{
    // The console and the log file are independent. The console depends on _bSilent, the file only
    // on whether ProcessArgs opened one, so -silent with -logfile still records everything logged
    // after the file is opened.
    if (_bSilent == false)
    {
        if (bXmlData == false) {
            Console.WriteLine(msg);
        } else {
            // write data such that we see the ending element
            // for any data that contains an XmlNode.
            string[] split = msg.Split('>');
            // XML text is split at every '>' and each piece is printed with the '>' put back,
            // giving one tag per line. Example: "<a><b/></a>" splits into "<a", "<b/", "</a" and
            // an empty last piece, which the Trim test drops.
            foreach (string elem in split) {
                if (elem.Trim() != "") {
                    Console.WriteLine(elem + ">");
                }
            }
            Console.WriteLine();
        }
    }
    // The writer has AutoFlush set in ProcessArgs, so each line reaches the file as soon as it is
    // written.
    if (_LogWriter != null)
    {
        if (bXmlData == false) {
            _LogWriter.WriteLine(msg);
        } else {
            // write data such that we see the ending element
            // for any data that contains an XmlNode.
            string[] split = msg.Split('>');
            foreach (string elem in split) {
                if (elem.Trim() != "") {
                    _LogWriter.WriteLine(elem + ">");
                }
            }
            _LogWriter.WriteLine();
        }
    }
} // Log

//----------------------------------------------------------------------------
// ProgramExit
//----------------------------------------------------------------------------
private void ProgramExit(EXITRC exitCode)
{
    // If not silent
    // display error code
    // and error code impact.
    if (_bSilentSpecifiedExplictly == false && exitCode != EXITRC.EXIT_DISPLAYED_USAGE)
    {
        // The coded message is suppressed for an explicit -silent and for the usage exit, which
        // has already printed the usage text.
        Console.WriteLine("Program exited with error code {0} [{1}]", (int)exitCode, exitCode);
        Console.WriteLine(ExitCodeMessage(exitCode));
    }
    // The log is flushed and closed before exiting so buffered output is kept; a failure to close
    // is ignored because the process is ending anyway.
    if (_LogWriter != null)
    {
        try 
        {
            _LogWriter.Flush();
            _LogWriter.Close();
        }
        catch (Exception)
        {
        // Tried to close it ... hope it closes
        }
    }
    // Terminates the process with the enum value as the exit code; no caller code after a
    // ProgramExit call runs.
    Environment.Exit((int)exitCode);
} // ProgramExit


//----------------------------------------------------------------------------
// ExitCodeMessage
//----------------------------------------------------------------------------
private string ExitCodeMessage(EXITRC exitCode)
{
    // Builds the explanation for a code. Codes without a case get only the closing note about
    // -verbose.
    StringBuilder msg = new StringBuilder();
    string nl = Environment.NewLine;
    switch (exitCode)
    {
        case EXITRC.EXIT_UNABLE_TO_LOCATE_WINDIR:
            msg.Append("Unable to locate the Windows directory.");
            msg.Append("Set the environment variable SYSTEMROOT to the windows location");
            msg.Append("For example: set SYSTEMROOT=C:\\WINDOWS");
            break;
        case EXITRC.EXIT_UNABLE_TO_OPEN_MACHINE_CONFIG:
            msg.Append("Unable to open MACHINE.CONFIG file." + nl);
            msg.Append("Please ensure no other program is using MACHINE.CONFIG." + nl);
            break;
        case EXITRC.EXIT_UNABLE_TO_SAVE_MACHINE_CONFIG:
            msg.Append("Unable to save MACHINE.CONFIG file." + nl);
            msg.Append("Please ensure no other program is using MACHINE.CONFIG." + nl);
            break;
        case EXITRC.EXIT_INCORRECT_CLR_VERSION:
            msg.Append("Incorrect CLR version." + nl);
            break;
        case EXITRC.EXIT_SUPPORT_FACTORIES_FAILED:
            msg.Append("Failed to add DB2ProviderFactory support to MACHINE.CONFIG." + nl);
            break;
        case EXITRC.REGISTRY_SECURITY_EXCEPTION:
            msg.Append("Unable to read from registry because of security constraints");
            msg.Append("Grant registry permissions to this assembly or ");
            msg.Append("run with a user that has more privileges");
            break;
        case EXITRC.EXIT_DISPLAYED_USAGE:
            break;
        case EXITRC.EXIT_UNABLE_TO_GET_ENV_VAR:
            msg.Append("Unable to get environment variable." + nl);
            break;
        case EXITRC.EXIT_UNABLE_TO_GET_DB2PATH:
            msg.Append("Unable to get DB2PATH." + nl);
            msg.Append("Re-run program with -db2path specified, or ");
            msg.Append("run inside a DB2 Command Window, or ");
            msg.Append("set DB2PATH to the location of DB2." + nl);
            break;
        case EXITRC.EXIT_UNABLE_TO_VERIFY_CLR:
            msg.Append("Unable to verify CLR version" + nl);
            break;
        case EXITRC.EXIT_UNABLE_TO_REMOVE_PROVIDER_FROM_GAC:
            msg.Append("Unable to remove provider from GAC." + nl);
            break;
        case EXITRC.EXIT_UNKNOWN_ERROR:
            msg.Append("Unknown error occurred." + nl);
            break;
    }
    msg.Append(nl + "NOTE: Re-running program with the -verbose option will show more detail." + nl);
    return msg.ToString();
} // ExitCodeMessage

//----------------------------------------------------------------------------
// DisplayUsage
//----------------------------------------------------------------------------
private void DisplayUsage()
{
    string nl = Environment.NewLine;

    // Verbatim strings: a doubled quote prints one quote, and backslashes are literal.
    string msg = @" db2nmpcfg [options]         " 
                 + nl + @"                             "
                 + nl + @" options:                    " 
                 + nl + @"   -level  <LEVEL>     (Mandatory) Specifies the level of the provider. (ex: 9.1.0 or 9.1.1, etc,  or all) " 
                 + nl + @"   -db2path <DB2DIR>   (Recommended.  Needed for non-default install) Specifies the location of the SQLLIB. (ex: ""C:\program files\ibm\sqllib"").  " 
                 + nl + @"                        This directory MUST exist. " 
                 + nl + @"   -register           (Default) Registers the provider." 
                 + nl + @"   -unregister          Unregisters the provider for the given level." 
                 + nl + @"   -migrateids          Adds redirection for IDS.NET providers to IDS .NET common provider " 
                 + nl + @"   -unmigrateids        (No other options allowed) Removes redirection for IDS.NET providers to IDS .NET common provider " 
                 + nl + @"   -silent              Silent mode. " 
                 + nl + @"   -v[erbose]           Verbose mode. " 
                 + nl + @"   -logfile <LOGFILE>   Specifies the file to log the outputs."
                 + nl + @"   -onlynetf20          Only config the 2.0 provider (ie. update only v2.0 machine.config) " 
                 + nl + @"   -info                Displays current configuration. " 
                 + nl + @"   -?|help              Displays this usage text."
                 + nl + @" "
                 + nl + @" "
                 + nl + @"Examples: " 
                 + nl + @"  1. Register the 9.1.0 (GA specific) level of the provider specifying " 
                 + nl + @"     the DB2PATH: "
                 + nl + @"                                      "
                 + nl + @"      db2nmpcfg -register -level 9.1.0 -db2path ""c:\program files\ibm\sqllib"" " 
                 + nl + @"                                                                           "
                 + nl + @"  2. Unregister the 9.1.0 (GA specific) level of the provider: "
                 + nl + @"                                                               "
                 + nl + @"      db2nmpcfg -unregister -level 9.1.0                       " 
                 + nl + @"                                                               "
                 + nl + @"  3. Unregister all providers (used when uninstalling all DB2 from the system) " 
                 + nl + @"                                                               "
                 + nl + @"      db2nmpcfg -unregister -level all                         " 
                 + nl + @"                                                               "
        ;

    Console.WriteLine(msg);
    Console.WriteLine();
    // Always exits, so every call to DisplayUsage in ProcessArgs ends the run with
    // EXIT_DISPLAYED_USAGE.
    ProgramExit(EXITRC.EXIT_DISPLAYED_USAGE);
} // DisplayUsage

//----------------------------------------------------------------------------
// ProcessArgs
//----------------------------------------------------------------------------
//
private void ProcessArgs(string[] rgArgs)
{     
    // Parses the command line into fields, validates -level, opens the log file and checks
    // -db2path. Options are tested by prefix in the order of the if chain, so the order matters:
    // "-logfile" reaches the "log" test, "-verbose" the "v" test and "-help" the "h" test.
    string arg = string.Empty;
    string loggingFile = string.Empty;
    string cfg_db2path = string.Empty;

    // Logged before any -v is parsed and before a log file is open, so with the default silent
    // setting this line goes nowhere.
    Log("Process command line arguments");


    try
    {
        for (int i=0; i<rgArgs.Length; ++i) 
        {
            if (rgArgs[i].StartsWith("-") == true) 
            {
                // Options are case-insensitive and matched by prefix after the dash, so
                // "-REGISTERX" is treated as -register.
                arg = rgArgs[i].Substring(1).ToLower();

                if (arg.StartsWith("register") == true) 
                {
                    _bRegister=true;
                }
                else if (arg.StartsWith("reportserver_register") == true)
                {
                    // Report-server actions clear _bRegister, so no machine.config registration
                    // runs unless a later -register sets it again. While it stays false, a
                    // -db2path is not applied at the end, and GetDB2Path falls back to DB2PATH or
                    // the executable's location.
                    _bReportServerAction=true;
                    _bRegisterReportServer=true;
                    _bRegister = false;
                }
                else if (arg.StartsWith("unregister") == true) 
                {
                    _bRegister=false;
                }
                else if (arg.StartsWith("reportserver_unregister") == true)
                {
                    _bReportServerAction=true;
                    _bRegisterReportServer=false;
                    _bRegister=false;
                }
                else if (arg.StartsWith("nosave") == true) 
                {
                    _bSave=false;
                }
                else if (arg.StartsWith("level") == true) 
                {
                    // A missing value makes rgArgs[i+1] throw, which shows usage and exits.
                    // Otherwise the next argument is consumed as the level, even if it starts with
                    // a dash.
                    try {
                        string s = rgArgs[i+1];
                        if (s!=null) {
                            _FPLevel=s;
                            i++;
                        }
                    }catch(Exception) {
                        Log(arg + " needs to be followed by the provider level.");
                        DisplayUsage();
                    }
                }
                else if (arg.StartsWith("migrateids") == true) 
                {
                    _bMigrateIDS=true;   
                }
                else if (arg.StartsWith("unmigrateids") == true) 
                {
                    // -unmigrateids must be the only argument: any second argument shows usage and
                    // exits. With no level given, the checks below then set _bOnlyMigrateIDS.
                    _bRegister = false;
                    _bMigrateIDS=true;   
                    if (rgArgs.Length > 1)
                    {
                        Console.WriteLine("ERROR: -unmigrateids is not compatible with any other options");
                        Console.WriteLine();
                        DisplayUsage();
                    }
                }
                else if (arg.StartsWith("silent") == true) 
                {
                    // Also sets _bSilent, so -silent after -v turns console output off again,
                    // while -v after -silent turns it back on but keeps the explicit-silent
                    // behaviour.
                    _bSilent=true;
                    _bSilentSpecifiedExplictly=true;
                }                
                else if (arg.StartsWith("v") == true)
                {
                    // Any option starting with v, such as -v or -verbose.
                    _bSilent=false;
                }
                else if (arg.StartsWith("db2path") == true) 
                {
                    // Like -level, the next argument is consumed. It is checked for existence only
                    // at the end of ProcessArgs, and only when registering.
                    try {
                        string s = rgArgs[i+1];
                        if (s!=null) {
                            i++;
                            cfg_db2path = s;
                        }
                    }catch(Exception) {
                        Log(arg + " needs to be followed by the location of the SQLLIB");
                        DisplayUsage();
                    }
                }
                else if (arg.StartsWith("info") == true) 
                {
                    // -info forces console output, turns registration off and makes the -level
                    // requirement below not apply.
                    _bSilent=false;    
                    _bDisplayInfo = true;
                    _bRegister=false;
                }
                else if (arg.StartsWith("log") == true) 
                {
                    // Unlike -level and -db2path there is no local try here. A missing file name
                    // throws to the outer catch, which logs and rethrows, so Main exits with
                    // EXIT_UNKNOWN_ERROR.
                    string s = rgArgs[i+1];
                    if (s!=null) {
                        loggingFile=s;
                        i++;
                    }
                }
                else if (arg.StartsWith("break") == true) 
                {
                    // Signals a breakpoint to the debugger at this point of argument parsing.
                    Debugger.Break();
                }
                else if (arg.StartsWith("?") == true || arg.StartsWith("h") == true) 
                {
                    DisplayUsage();
                }
                else 
                {
                    // Any unrecognized option shows usage and exits.
                    DisplayUsage();
                }
            }
            else 
            {
                // Every argument must be an option or an option's value; a bare argument shows
                // usage and exits.
                DisplayUsage();
            }
        } // for each arg
    }catch(Exception e) {
        Log(e.ToString());
        // Rethrows to Main, which prints the exception and exits with EXIT_UNKNOWN_ERROR.
        throw e;
    }
    // Check for required arguments.
    if (_bDisplayInfo == false)
    {
        // Without a level, the outcome depends on the other flags. Migration flags alone select
        // migrate-only mode, and report-server actions need no level. Explicit -silent only logs
        // the problem and carries on with an empty level, and every other case shows usage and
        // exits.
        if (_FPLevel == null || _FPLevel == string.Empty)
        {
            if (_bMigrateIDS == true) 
            {
                _bOnlyMigrateIDS = true;
            }else {
                if (_bReportServerAction == true)
                {
                }
                else if (_bSilentSpecifiedExplictly == true)
                {
                    Log("The mandatory argument, -level, was not specified");
                }else {

                    Console.WriteLine("ERROR: The mandatory argument, -level, was not specified");
                    Console.WriteLine();
                    DisplayUsage();
                }
            }
        } else
        {
            // The trimmed level is kept. "all" and "none" are matched case-insensitively by
            // prefix, so "ALL" and "allx" both mean all.
            _FPLevel = _FPLevel.Trim();
            // "all" is accepted only with -unregister, where it sets _bUninstallAll. With register
            // it is an error, which is only logged under -silent.
            if (_FPLevel.ToLower().StartsWith("all") == true) {
                if (_bRegister==false) {
                    _bUninstallAll=true;
                } else {
                    if (_bSilentSpecifiedExplictly == true)
                    {
                        Log("The level 'ALL' specified is only valid when used with -unregister");
                    }else {
                        Console.WriteLine("ERROR: The level 'ALL' specified is only valid when used with -unregister");
                        Console.WriteLine();
                        DisplayUsage();
                    }
                }
            }else if (_FPLevel.ToLower().StartsWith("none") == false) {
                // The level must contain exactly two dots, eg. 8.1.1
                int numDots = 0;
                for (int i=0; i<_FPLevel.Length; ++i) {
                    if (_FPLevel[i] == '.') {
                        numDots ++;
                    }
                }
                if (numDots == 2 ) {
                    // Level seems to match provider level...
                } else {
                    if (_bSilentSpecifiedExplictly == true)
                    {
                            Log("The level specified is not a valid release level (eg. 9.1.0)");
                    }else {
                        Console.WriteLine("ERROR: The level specified is not a valid release level (eg. 9.1.0)");
                        Console.WriteLine();
                        DisplayUsage();
                    }
                }
            }
        }
    }

    // The log file is opened only after all argument checks, so messages logged during parsing
    // reach at most the console. StreamWriter overwrites an existing file, and a failure to create
    // it ends the run with EXIT_UNABLE_TO_WRITE_TO_LOGILE.
    if (loggingFile != null && loggingFile != string.Empty) 
    {
        try 
        {
            _LogWriter = new System.IO.StreamWriter(loggingFile);
            _LogWriter.AutoFlush = true;
            _LogWriter.WriteLine("Start " + DateTime.Now);
        }
        catch (Exception e) 
        {
            Log(e.ToString());
            ProgramExit(EXITRC.EXIT_UNABLE_TO_WRITE_TO_LOGILE);
        }
    }

    // -db2path is used only when registering and only if the directory exists; a missing directory
    // ends the run with EXIT_INVALID_DB2PATH_SPECIFIED. Setting _DB2Path here makes GetDB2Path
    // return it without further probing.
    if (_bRegister == true && cfg_db2path != null && cfg_db2path != string.Empty) 
    {
        DirectoryInfo dbpath = new DirectoryInfo(cfg_db2path);
        if (dbpath.Exists) 
        {
            _DB2Path = cfg_db2path;
        }else {
            Log("The DB2PATH specified, " + cfg_db2path + ", does not exist");
            ProgramExit(EXITRC.EXIT_INVALID_DB2PATH_SPECIFIED);
        }
    }
} // ProcessArgs

        /// <summary>
        /// The path, level and register arguments are not read; both steps use the fields instead.
        /// The client-side files are handled before the server-side ones.
        /// </summary>
        private void ProcessReportServer(string db2Path, string provLevel, bool bRegister)
        {
            ProcessRSClientConfigFile();
            ProcessRSServerConfigFile();
        }
        private void PopulateVS2005RSClientConfigPath()
        {
            string vs2005Path = @"SOFTWARE\Microsoft\VisualStudio\8.0";
            RegistryKey retkey = Registry.LocalMachine;

            RegistryKey subkey = null;
            subkey = RegistryOpenSubKey(retkey, vs2005Path);
            if (subkey != null)
            {        
                string vs2005VersionPath = RegistryGetValue(subkey,"InstallDir");
                subkey.Close();
                string vs2005RSReportDesigner_config = vs2005VersionPath
                    + "PrivateAssemblies" 
                    + System.IO.Path.DirectorySeparatorChar
                    + "RSReportDesigner.config";
                string vs2005RSPreviewPolicy_config = vs2005VersionPath
                    + "PrivateAssemblies" 
                    + System.IO.Path.DirectorySeparatorChar
                    + "RSPreviewPolicy.config";
                if (System.IO.File.Exists(vs2005RSReportDesigner_config))
                {
                    _RS2005_RSReportDesigner_config = vs2005RSReportDesigner_config;
                }
                else
                {
                    Log("File does not exist: " + vs2005RSReportDesigner_config);
                }
                if (!((_RS2005_RSReportDesigner_config !=null) && (!(_RS2005_RSReportDesigner_config == string.Empty))))
                {
                    return;
                }
                if (System.IO.File.Exists(vs2005RSPreviewPolicy_config))
                {
                    _RS2005_RSPreviewPolicy_config = vs2005RSPreviewPolicy_config;
                }
                else
                {
                    Log("File does not exist: " + vs2005RSPreviewPolicy_config);
                }
                if (!((_RS2005_RSPreviewPolicy_config !=null) && (!(_RS2005_RSPreviewPolicy_config == string.Empty))))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Finds the report server's two config files for the instance named under the registry key
        /// passed in. The value named MSSQLSERVER gives the instance folder. The install directory
        /// comes from that instance's Setup key or, failing that, from the fixed default in
        /// GetSqlServerInstallDir. Each out path is set only when its file exists and stays empty
        /// otherwise.
        /// </summary>
        private void GetRSServerConfigFile(string pSqlServerVersion, out string pReportServerConfig, out string pSrvpolicyConfig)
        {
            // pReportServerConfig - Path for Report Server rsReportServer.config
            pReportServerConfig = string.Empty;
            // pSrvpolicyConfig - Path for Report Server rssrvpolicy.config
            pSrvpolicyConfig = string.Empty;
            string reportServerInstallRoot = "Reporting Services\\ReportServer";
            string fInstance = string.Empty;

            string sqlServerPath =    pSqlServerVersion;
            RegistryKey retkey = Registry.LocalMachine;
            RegistryKey subkey = null;
            subkey = RegistryOpenSubKey(retkey, sqlServerPath);
            if (subkey != null)
            {
                fInstance =  RegistryGetValue(subkey, "MSSQLSERVER");
                subkey.Close();
                // The overload with an instance name reads SqlProgramDir from that instance's
                // Setup subkey. It yields string.Empty when the key is missing, which triggers the
                // fallback below.
                string fInstallPath = GetSqlServerInstallDir(fInstance);
                if (fInstallPath == null || fInstallPath == string.Empty)
                {
                    fInstallPath = GetSqlServerInstallDir();
                }
                // Example: install dir "D:\prog" and instance folder "inst" give
                // "D:\prog\inst\Reporting Services\ReportServer"; both files are looked for
                // directly in that folder.
                string directory = fInstallPath + Path.DirectorySeparatorChar + fInstance + Path.DirectorySeparatorChar + reportServerInstallRoot;
                DirectoryInfo d = new DirectoryInfo(directory);
                // When the folder does not exist both outs stay empty, and
                // ProcessRSServerConfigFile's Add and Remove calls return at once for them.
                if (d.Exists)
                {
                    string _rsreportserver_config = directory + Path.DirectorySeparatorChar + "rsreportserver.config";
                    string _rssrvpolicy_config = directory + Path.DirectorySeparatorChar + "rssrvpolicy.config";
                    if (System.IO.File.Exists(_rsreportserver_config))
                    {
                        pReportServerConfig = _rsreportserver_config;
                    }
                    else
                    {
                        Log("File does not exist: " + _rsreportserver_config);
                    }
                    
                    if (System.IO.File.Exists(_rssrvpolicy_config))
                    {
                        pSrvpolicyConfig = _rssrvpolicy_config;
                    }
                    else
                    {
                        Log("File does not exist: " + _rssrvpolicy_config);
                    }
                    if (!((pReportServerConfig !=null) && (!(pReportServerConfig == string.Empty))))
                    {
                        return;
                    }
                    if (!((pSrvpolicyConfig !=null) && (!(pSrvpolicyConfig == string.Empty))))
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            } 
        }

        /// <summary>
        /// Same pattern for the designer side. The InstallDir value of the given registry key is
        /// joined directly with "PrivateAssemblies", so it must end with a separator, and the two
        /// config file names are looked for there.
        /// </summary>
        private void GetRSClientConfigFile(string pVisualStudioVersion, out string pDesginerFile, out string pPreviewPolicyConfigFile)
        {
            // pDesginerFile - Path for Report Design RSReportDesigner.config
            pDesginerFile = string.Empty; 
            // pPreviewPolicyConfigFile - Path for Report Design RSPreviewPolicy.config
            pPreviewPolicyConfigFile = string.Empty;
            string vs2005Path = pVisualStudioVersion;
            RegistryKey retkey = Registry.LocalMachine;

            RegistryKey subkey = null;
            subkey = RegistryOpenSubKey(retkey, vs2005Path);
            if (subkey != null)
            {        
                string vs2005VersionPath = RegistryGetValue(subkey,"InstallDir");
                subkey.Close();
                string vs2005RSReportDesigner_config = vs2005VersionPath
                    + "PrivateAssemblies" 
                    + System.IO.Path.DirectorySeparatorChar
                    + "RSReportDesigner.config";
                string vs2005RSPreviewPolicy_config = vs2005VersionPath
                    + "PrivateAssemblies" 
                    + System.IO.Path.DirectorySeparatorChar
                    + "RSPreviewPolicy.config";
                // The preview policy file is looked for only when the designer file exists;
                // without it both outs stay empty.
                if (System.IO.File.Exists(vs2005RSReportDesigner_config))
                {
                    pDesginerFile= vs2005RSReportDesigner_config;
                }
                else
                {
                    Log("File does not exist: " + vs2005RSReportDesigner_config);
                }
                if (!((pDesginerFile !=null) && (!(pDesginerFile == string.Empty))))
                {
                    return;
                }
                if (System.IO.File.Exists(vs2005RSPreviewPolicy_config))
                {
                    pPreviewPolicyConfigFile = vs2005RSPreviewPolicy_config;
                }
                else
                {
                    Log("File does not exist: " + vs2005RSPreviewPolicy_config);
                }
                if (!((pPreviewPolicyConfigFile !=null) && (!(pPreviewPolicyConfigFile == string.Empty))))
                {
                    return;
                }
            }
        }
        private void PopulateVS2008RSClientConfigPath()
        {
            string vs2005Path = @"SOFTWARE\Microsoft\VisualStudio\9.0";
            RegistryKey retkey = Registry.LocalMachine;

            RegistryKey subkey = null;
            subkey = RegistryOpenSubKey(retkey, vs2005Path);
            if (subkey != null)
            {        
                string vs2005VersionPath = RegistryGetValue(subkey,"InstallDir");
                subkey.Close();
                string vs2005RSReportDesigner_config = vs2005VersionPath
                    + "PrivateAssemblies" 
                    + System.IO.Path.DirectorySeparatorChar
                    + "RSReportDesigner.config";
                string vs2005RSPreviewPolicy_config = vs2005VersionPath
                    + "PrivateAssemblies" 
                    + System.IO.Path.DirectorySeparatorChar
                    + "RSPreviewPolicy.config";
                if (System.IO.File.Exists(vs2005RSReportDesigner_config))
                {
                    _RS2008_RSReportDesigner_config = vs2005RSReportDesigner_config;
                }
                else
                {
                    Log("File does not exist: " + vs2005RSReportDesigner_config);
                }
                if (!((_RS2008_RSReportDesigner_config !=null) && (!(_RS2008_RSReportDesigner_config == string.Empty))))
                {
                    return;
                }
                if (System.IO.File.Exists(vs2005RSPreviewPolicy_config))
                {
                    _RS2008_RSPreviewPolicy_config = vs2005RSPreviewPolicy_config;
                }
                else
                {
                    Log("File does not exist: " + vs2005RSPreviewPolicy_config);
                }
                if (!((_RS2008_RSPreviewPolicy_config !=null) && (!(_RS2008_RSPreviewPolicy_config == string.Empty))))
                {
                    return;
                }
            }
        }

    /// <summary>
    /// Handles the single instance key on the server side. The Add or Remove pair is chosen by
    /// _bRegisterReportServer, and each call skips an empty path.
    /// </summary>
    private void ProcessRSServerConfigFile()
        {
            string sqlServerPath = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\RS";  
            GetRSServerConfigFile(sqlServerPath, out _RS2005_rsreportserver_config, out _RS2005_rssrvpolicy_config);
            Log("RS Server File for Sql Server rsreportserver.config" + _RS2005_rsreportserver_config);
            Log("RS Server File for Sql Server rssrvpolicy.config" + _RS2005_rssrvpolicy_config);
            if (_bRegisterReportServer)
            {
                AddRSConfigFile(_RS2005_rsreportserver_config);
                AddRSConfigPolicyFile(_RS2005_rssrvpolicy_config);
            }
            else
            {
                RemoveRSConfigFile(_RS2005_rsreportserver_config);
                RemoveRSConfigPolicyFile(_RS2005_rssrvpolicy_config);
            }
        }

        /// <summary>
        /// Handles the 8.0 and 9.0 client keys independently. A key that is absent leaves its paths
        /// empty, and its calls then do nothing.
        /// </summary>
        private void ProcessRSClientConfigFile()
        {
            string vs2005Path = @"SOFTWARE\Microsoft\VisualStudio\8.0";
            GetRSClientConfigFile(vs2005Path, out _RS2005_RSReportDesigner_config, out _RS2005_RSPreviewPolicy_config);
            Log("RS Client File for VS2005 RSReportDesigner.config" + _RS2005_RSReportDesigner_config);
            Log("RS Client File for VS2005 RSPreviewPolicy.config" + _RS2005_RSPreviewPolicy_config);
            if (_bRegisterReportServer)
            {
                AddRSConfigFile(_RS2005_RSReportDesigner_config);
                AddRSConfigPolicyFile(_RS2005_RSPreviewPolicy_config);
            }
            else
            {
                RemoveRSConfigFile(_RS2005_RSReportDesigner_config);
                RemoveRSConfigPolicyFile(_RS2005_RSPreviewPolicy_config);
            }

            string vs2008Path = @"SOFTWARE\Microsoft\VisualStudio\9.0";
            GetRSClientConfigFile(vs2008Path, out _RS2008_RSReportDesigner_config, out _RS2008_RSPreviewPolicy_config);
            Log("RS Client File for VS2008 RSReportDesigner.config" + _RS2008_RSReportDesigner_config);
            Log("RS Client File for VS2008 RSPreviewPolicy.config" + _RS2008_RSPreviewPolicy_config);

            if (_bRegisterReportServer)
            {
                AddRSConfigFile(_RS2008_RSReportDesigner_config);
                AddRSConfigPolicyFile(_RS2008_RSPreviewPolicy_config);
            }
            else
            {
                RemoveRSConfigFile(_RS2008_RSReportDesigner_config);
                RemoveRSConfigPolicyFile(_RS2008_RSPreviewPolicy_config);
            }
        }

        /// <summary>
        /// Removes the extension entries from the Data section and then from the Designer section.
        /// Each section is saved separately, and only when something was removed from it.
        /// </summary>
        private void RemoveRSConfigFile(string configFile)
        {
            if (configFile == null || configFile == string.Empty)
            {
                return;
            }
            XmlDocument configDoc = LoadMachineConfig(configFile);
            XmlElement elemRoot = configDoc.DocumentElement;

            // XPath names are case-sensitive, so these match only elements spelled Configuration,
            // Data and Extension; elemParent is the first Data element found.
            string xpathExtension = "//Configuration//Data//Extension";
            string xpathDataElement = "//Configuration//Data";
            XmlNodeList extensionNodes = elemRoot.SelectNodes(xpathExtension);
            XmlElement elemParent = (XmlElement)elemRoot.SelectSingleNode(xpathDataElement);
            bool rsExtensionRemoved = false;

            for (int i = 0; i < extensionNodes.Count; i++)
            {
                XmlElement extensionChildEle = extensionNodes[i] as XmlElement;
                if (extensionChildEle != null)
                {
                    string name = GetAttributeNonCaseSensitive(extensionChildEle, "Name");
                    if (extensionChildEle != null)
                    {
                        // The Name attribute is found ignoring case, but its trimmed value must
                        // equal the literal exactly, the same name AddRSConfigFile writes.
                        if (name.Trim() == "IBM")
                        {
                            elemParent.RemoveChild(extensionChildEle);
                            rsExtensionRemoved = true;
                        }
                    }
                }
            }
            if (rsExtensionRemoved)
            {
                configDoc.Save(configFile);
            }

            xpathExtension = "//Configuration//Designer//Extension";
            xpathDataElement = "//Configuration//Designer";
            extensionNodes = elemRoot.SelectNodes(xpathExtension);
            elemParent = (XmlElement)elemRoot.SelectSingleNode(xpathDataElement);
            rsExtensionRemoved = false;

            for (int i = 0; i < extensionNodes.Count; i++)
            {
                XmlElement extensionChildEle = extensionNodes[i] as XmlElement;
                if (extensionChildEle != null)
                {
                    string name = GetAttributeNonCaseSensitive(extensionChildEle, "Name");
                    if (extensionChildEle != null)
                    {
                        if (name.Trim() == "IBM")
                        {
                            elemParent.RemoveChild(extensionChildEle);
                            rsExtensionRemoved = true;
                        }
                    }
                }
            }
            if (rsExtensionRemoved)
            {
                configDoc.Save(configFile);
            }
        }

        /// <summary>
        /// Removes CodeGroup elements carrying the name AddRSConfigPolicyFile writes, with the
        /// first PolicyLevel element as their parent. The file is saved only when one was removed.
        /// </summary>
        private void RemoveRSConfigPolicyFile(string configFile)
        {
            if (configFile == null || configFile == string.Empty)
            {
                return;
            }
            XmlDocument configDoc = LoadMachineConfig(configFile);
            XmlElement elemRoot = configDoc.DocumentElement;

            string xpathPolicyCodeGroup = "//configuration//mscorlib//security//policy//PolicyLevel//CodeGroup";
            string xpathPolicyLevel = "//configuration//mscorlib//security//policy//PolicyLevel";
            XmlNodeList extensionNodes = elemRoot.SelectNodes(xpathPolicyCodeGroup);
            XmlElement elemParent = (XmlElement)elemRoot.SelectSingleNode(xpathPolicyLevel);
            bool rsExtensionRemoved = false;

            for (int i = 0; i < extensionNodes.Count; i++)
            {
                XmlElement extensionChildEle = extensionNodes[i] as XmlElement;
                if (extensionChildEle != null)
                {
                    string name = GetAttributeNonCaseSensitive(extensionChildEle, "Name");
                    if (extensionChildEle != null)
                    {
                        if (name.Trim() == "IBM.Data.DB2")
                        {
                            elemParent.RemoveChild(extensionChildEle);
                            rsExtensionRemoved = true;
                        }
                    }
                }
            }
            if (rsExtensionRemoved)
            {
                configDoc.Save(configFile);
            }
        }

        /// <summary>
        /// Adds an Extension entry to the last Data element and another to the last Designer
        /// element, saving after each section when no identical Extension existed there. Identical
        /// means equal InnerXml and OuterXml, so the same name with a different Type attribute
        /// counts as a new entry.
        /// </summary>
        private void AddRSConfigFile(string configFile)
        {
            if (configFile == null || configFile == string.Empty)
            {
                return;
            }
            XmlDocument configDoc = LoadMachineConfig(configFile);

            string xpathExtension = "//Configuration//Data//Extension";
            string xpathModifyData = "//Configuration//Data";
            // The existing Extension list is selected before the new element is appended, so the
            // duplicate scan compares only against entries already in the file.
            XmlNodeList extensionNodes = configDoc.SelectNodes(xpathExtension);
            XmlNodeList modifyDataNode = configDoc.SelectNodes(xpathModifyData);
            string extensionName = "IBM".Trim();
            string extensionType = "IBM.Data.DB2.DB2Connection, IBM.Data.DB2, Version=9.0.0.2, Culture=neutral, PublicKeyToken=7c307b91aa13d208".Trim();
            bool rsExtensionAdded = false;
            XmlElement extensionChild = configDoc.CreateElement("Extension");
            extensionChild.SetAttribute("Name", extensionName);
            extensionChild.SetAttribute("Type", extensionType);
            XmlElement elemRootData = modifyDataNode[modifyDataNode.Count - 1] as XmlElement;
            elemRootData.AppendChild(extensionChild);

            for (int i = 0; i < extensionNodes.Count; i++)
            {
                XmlElement extensionChildEle = extensionNodes[i] as XmlElement;
                if (extensionChildEle != null)
                {
                    if ((extensionChild.InnerXml == extensionChildEle.InnerXml) && (extensionChild.OuterXml == extensionChildEle.OuterXml))
                    {
                        rsExtensionAdded = true;
                        Log("Found entry for our generic provider in " + configFile);
                    }
                }
            }
            if (!rsExtensionAdded)
            {
                configDoc.Save(configFile);
            }

            xpathExtension = "//Configuration//Designer//Extension";
            xpathModifyData = "//Configuration//Designer";
            extensionNodes = configDoc.SelectNodes(xpathExtension);
            modifyDataNode = configDoc.SelectNodes(xpathModifyData);
            extensionName = "IBM".Trim();
            extensionType = "Microsoft.ReportingServices.QueryDesigners.VDTQueryDesigner,Microsoft.ReportingServices.QueryDesigners".Trim();
            rsExtensionAdded = false;
            extensionChild = configDoc.CreateElement("Extension");
            extensionChild.SetAttribute("Name", extensionName);
            extensionChild.SetAttribute("Type", extensionType);
            // A null here ends the method without a designer entry.
            XmlElement elemRootDesigner = modifyDataNode[modifyDataNode.Count - 1] as XmlElement;
            if (elemRootDesigner == null)
            {
                return;
            }
            elemRootDesigner.AppendChild(extensionChild);

            for (int i = 0; i < extensionNodes.Count; i++)
            {
                XmlElement extensionChildEle = extensionNodes[i] as XmlElement;
                if (extensionChildEle != null)
                {
                    if ((extensionChild.InnerXml == extensionChildEle.InnerXml) && (extensionChild.OuterXml == extensionChildEle.OuterXml))
                    {
                        rsExtensionAdded = true;
                        Log("Found entry for our generic provider in " + configFile);
                    }
                }
            }
            if (!rsExtensionAdded)
            {
                configDoc.Save(configFile);
            }
        }        

        /// <summary>
        /// Appends a FullTrust UnionCodeGroup for the provider DLL under _DB2Path to the last
        /// PolicyLevel element. The file is saved only when no existing CodeGroup has identical
        /// inner and outer XML. _DB2Path must already be resolved; Run ensures this by calling
        /// GetDB2Path whenever _bRegisterReportServer is set.
        /// </summary>
        private void AddRSConfigPolicyFile(string configFile)
        {
            if (configFile == null || configFile == string.Empty)
            {
                return;
            }
            bool rsExtensionAdded = false;

            XmlDocument configDoc = LoadMachineConfig(configFile);
            string xpathplicyCodeGroup = "//configuration//mscorlib//security//policy//PolicyLevel//CodeGroup";
            string xpathPolicyLevel = "//configuration//mscorlib//security//policy//PolicyLevel";
            XmlNodeList codePolicyNodes = configDoc.SelectNodes(xpathplicyCodeGroup);
            XmlNodeList policyNode = configDoc.SelectNodes(xpathPolicyLevel);
            XmlElement codeChild = configDoc.CreateElement("CodeGroup");
            codeChild.SetAttribute("class", "UnionCodeGroup");
            codeChild.SetAttribute("version", "1");
            codeChild.SetAttribute("PermissionSetName", "FullTrust");
            codeChild.SetAttribute("Name", "IBM.Data.DB2");
            string desc = "This code group grants IBM.Data.DB2 code full trust.";
            codeChild.SetAttribute("Description", desc);
            XmlElement codeChildUrl = configDoc.CreateElement("IMembershipCondition");
            codeChildUrl.SetAttribute("class", "UrlMembershipCondition");
            codeChildUrl.SetAttribute("version", "1");
            char dirSep = System.IO.Path.DirectorySeparatorChar;
            // Example: _DB2Path "C:\x" gives the Url "C:\x\bin\netf20\IBM.Data.DB2.dll".
            string urlCode = _DB2Path + dirSep+ "bin" + dirSep+ "netf20" + dirSep + 
                   "IBM.Data.DB2.dll";
            codeChildUrl.SetAttribute("Url", urlCode);
            codeChild.AppendChild(codeChildUrl);
            XmlElement elemRootPolicy = policyNode[policyNode.Count - 1] as XmlElement;
            elemRootPolicy.AppendChild(codeChild);

            for (int i = 0; i < codePolicyNodes.Count; i++)
            {
                XmlElement codePolicyChildEle = codePolicyNodes[i] as XmlElement;
                if (codePolicyChildEle != null)
                {
                    if ((codeChild.InnerXml == codePolicyChildEle.InnerXml) && (codeChild.OuterXml == codePolicyChildEle.OuterXml))
                    {
                        rsExtensionAdded = true;
                        Log("Found entry for our generic provider in " + configFile);
                    }
                }
            }
            if (!rsExtensionAdded)
            {
                configDoc.Save(configFile);
            }
            return;
        }
        private string GetSqlServerInstallDir()
        {
            // Fixed fallback used when the instance's Setup key gives no directory.
            return @"C:\Program Files\Microsoft SQL Server";
        }

        /// <summary>
        /// Reads the program directory of the given SQL Server instance from the registry.
        /// </summary>
        private string GetSqlServerInstallDir(string pInstanceName)
        {
            string installDir = string.Empty;
            // The instance name is spliced into the registry path, and SqlProgramDir is read from
            // its Setup subkey. A missing key gives string.Empty and a missing value gives null,
            // and the caller treats both as no directory.
            string selectInstanceNameDir = @"SOFTWARE\Microsoft\Microsoft SQL Server\" + pInstanceName + @"\Setup";
            RegistryKey retkey = Registry.LocalMachine;
            RegistryKey subkey = null;
            subkey = RegistryOpenSubKey(retkey, selectInstanceNameDir);
            if (subkey != null)
            {
                installDir = RegistryGetValue(subkey, "SqlProgramDir");
                subkey.Close();
            }
            return installDir;
        }
} // DB2NmpCfg
} // namespace
