/*
 * Edits the machine.config files of the installed .NET Framework 1.1 and 2.0 runtimes so that the
 * data provider assemblies resolve through assemblyBinding redirects and codeBase entries and, for
 * 2.0, through DbProviderFactories entries. Main saves an environment variable, forces it to "1"
 * and puts it back around Run. Run parses the arguments into instance fields, logs the
 * environment, finds the config files through the registry and resolves the install path when
 * registering. It then either edits each config file or only displays it. Each edit loads one file
 * into an XmlDocument, changes it in memory and saves it back once. Failures go through
 * ProgramExit, which prints a message, closes the log and ends the process.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml;
using System.Runtime.InteropServices;

namespace IBM.Data.DB2
{
    /// <summary>
    /// All option flags and discovered paths live in instance fields: ProcessArgs and
    /// AnalyzeMachine set them, and every later step reads them, so one instance serves one run.
    /// The attribute makes calls through the P/Invoke below skip the runtime's per-call unmanaged
    /// code permission stack walk.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public sealed class DB2NmpCfg
    {
        /// <summary>
        /// Value of COMPLUS_NoGuiFromShim as found at start, kept so it can be written back; it is
        /// null when the variable was not set. It is static because Main reads and writes it around
        /// the instance call.
        /// </summary>
        static string _NOGUIFROMSHIM = "0";

        /// <summary>
        /// Direct Win32 call that changes the variable in this process's own environment block
        /// only; SetEnvVariable discards the returned status.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern int SetEnvironmentVariable(string name, string value);

        /// <summary>
        /// The steps run in a fixed order: read the variable, force it to "1" for parsing and the
        /// run, then restore it. Any exception from Run is printed in full and ends the process
        /// with -9999. ProgramExit ends the process from inside Run, so exits taken through it
        /// never reach the restore below.
        /// </summary>
        [STAThread]
        static void Main(string[] rgArgs)
        {
            try
            {
                DB2NmpCfg cfg = new DB2NmpCfg();
                // Read through the instance helper, which ends the process on a security or other
                // failure, so a value (possibly null) is always available to restore.
                _NOGUIFROMSHIM = cfg.GetEnvironmentVariable("COMPLUS_NoGuiFromShim");

                // Forced before Run so that it is in effect while ProcessArgs runs; Run undoes it
                // right after parsing unless -silent was given.
                SetEnvVariable("COMPLUS_NoGuiFromShim", "1");

                cfg.Run(rgArgs);

                SetEnvVariable("COMPLUS_NoGuiFromShim", _NOGUIFROMSHIM);
            }
            catch ( Exception e )
            {
                Console.WriteLine(e);
                System.Environment.Exit((int)EXITRC.EXIT_UNKNOWN_ERROR);
            }
        }

        /// <summary>
        /// True (the default) means register and false means unregister; -unregister, -unmigrateids
        /// and -info clear it. Only when it is true does Run resolve the install path and
        /// ProcessConfigFile take the add path.
        /// </summary>
        private bool _bRegister = true;
        /// <summary>
        /// Console switch for Log; because it starts true, nothing reaches the console until -v or
        /// -info clears it. Anything logged before a log file is opened is therefore seen nowhere.
        /// </summary>
        private bool _bSilent = true;
        /// <summary>
        /// -nosave clears this; edits are then made and logged in memory, but ProcessConfigFile
        /// writes no file.
        /// </summary>
        private bool _bSave = true;
        /// <summary>
        /// Set only by -silent. When set, it keeps the forced environment value, suppresses the
        /// success line and the error text in ProgramExit, and makes argument validation log its
        /// complaint instead of showing usage.
        /// </summary>
        private bool _bSilentSpecifiedExplictly = false;
        /// <summary>
        /// Install root used to build codeBase paths. When registering, ProcessArgs fills it from
        /// -db2path if that directory exists; otherwise GetDB2Path fills it or ends the process.
        /// </summary>
        private string _DB2Path = String.Empty;
        /// <summary>
        /// Raw -level text, trimmed after parsing; the shapes accepted are three dot-separated
        /// parts such as "9.1.0", anything starting with "all" (only with -unregister), or anything
        /// starting with "none".
        /// </summary>
        private string _FPLevel = String.Empty;
        /// <summary>
        /// Set by -info; Run then only displays the current setup and edits nothing.
        /// </summary>
        private bool _bDisplayInfo = false;
        /// <summary>
        /// -onlynetf20: Run skips the 1.1 machine.config even when it was found.
        /// </summary>
        private bool _bConfig20Only = false;
        /// <summary>
        /// -migratev8: generic DB2-named entries also get the two fixed redirects added by
        /// MigrateV8.
        /// </summary>
        private bool _bMigrateV8 = false;
        /// <summary>
        /// -migrateids or -unmigrateids: adds or removes the fixed extra redirects and factory
        /// entries for the generic IFX-named provider.
        /// </summary>
        private bool _bMigrateIDS = false;
        /// <summary>
        /// Derived in ProcessArgs when a migrate option is given without -level. Most add and
        /// remove steps then touch only the generic IFX-named entries and leave the level-specific
        /// ones alone.
        /// </summary>
        private bool _bOnlyMigrateIDS = false;
        /// <summary>
        /// Set when -unregister comes with a level starting with "all"; removal then matches by
        /// name prefix rather than by one level.
        /// </summary>
        private bool _bUninstallAll = false;
        /// <summary>
        /// Opened in ProcessArgs from the -log argument with AutoFlush on; every Log call also
        /// writes here once it exists, and ProgramExit flushes and closes it.
        /// </summary>
        private StreamWriter _LogWriter = null;
        /// <summary>
        /// Framework install root from the registry, kept with a trailing directory separator so
        /// version folder names can be appended directly.
        /// </summary>
        private string _FWInstallRoot = String.Empty;
        /// <summary>
        /// Set by AnalyzeMachine only when both the runtime's registry policy key and the file
        /// exist; an empty value makes Run, DisplayInfo and ProcessConfigFile skip that runtime.
        /// </summary>
        private string _FW11ConfigFile = String.Empty;
        private string _FW20ConfigFile = String.Empty;


        public DB2NmpCfg()
        {
        }

        /// <summary>
        /// Drives one run: parse, log the context, discover files, resolve the install path if
        /// registering, then edit the 1.1 and 2.0 files or only display them. Any step that fails
        /// ends the process through ProgramExit instead of returning.
        /// </summary>
        void Run(string[] rgArgs)
        {
            // Must run first because every later step reads the fields it sets. It may also end
            // the process on bad arguments or a usage request.
            ProcessArgs(rgArgs);

            // Without -silent, the value that Main forced is put back right after parsing, so the
            // rest of the run uses the original setting.
            if (!_bSilentSpecifiedExplictly)
                SetEnvVariable("COMPLUS_NoGuiFromShim", _NOGUIFROMSHIM);

            // Everything logged from here on is only seen with -v or -info, or in the -log file.
            Assembly _execAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            Log(_execAssembly.FullName);
            Log(_execAssembly.CodeBase);

            Log("Environment: " + System.Environment.Version);
            Log("CLR Dir    : " + GetFrameworkDirectory());
            Log("UserName   : " + System.Environment.UserName);
            Log("UserDomain : " + System.Environment.UserDomainName);
            Log("Machine    : " + System.Environment.MachineName);
            Log("OSVersion  : " + System.Environment.OSVersion.ToString());
            Log("CurrentDir : " + System.Environment.CurrentDirectory);
            Log("CommandLine: " + System.Environment.CommandLine);
            Log("UserInteractive : " + System.Environment.UserInteractive);
            Log("Runtime Dir: " + RuntimeEnvironment.GetRuntimeDirectory());
            Log("Runtime Ver: " + RuntimeEnvironment.GetSystemVersion());
            Log("_bRegister  : " + _bRegister);
            Log("_bSilentSpecifiedExplictly : " + _bSilentSpecifiedExplictly);
            Log("_bMigrateV8 : " + _bMigrateV8);
            Log("_bMigrateIDS : " + _bMigrateIDS);
            Log("_FPLevel    : " + _FPLevel);
            Log("_bUninstallAll : " + _bUninstallAll);

            // Fills _FWInstallRoot and the two config paths. If the framework registry key is
            // missing, both paths stay empty and the branch below edits nothing.
            AnalyzeMachine();

            //If we are registering, then we need to grap a hold of DB2PATH
            if ( _bRegister )
            {
                // The return value is ignored because GetDB2Path stores its result in _DB2Path or
                // ends the process. Unregistering never needs the path, so _DB2Path may stay empty
                // on that path.
                GetDB2Path();            
                Log("_DB2Path  : " + _DB2Path);
            }

            Log("Framework 1.1 config file : " + _FW11ConfigFile);
            Log("Framework 2.0 config file : " + _FW20ConfigFile);


            if ( !_bDisplayInfo )
            {
                // The 1.1 file goes first, then the 2.0 file; each is loaded, edited and saved on
                // its own. An exit while handling the 2.0 file therefore leaves the 1.1 file
                // already saved.
                if (!_bConfig20Only && _FW11ConfigFile != String.Empty )
                    ProcessConfigFile(_FW11ConfigFile, _DB2Path, _FPLevel, _bRegister, 1 );
                if ( _FW20ConfigFile != String.Empty )
                    ProcessConfigFile(_FW20ConfigFile, _DB2Path, _FPLevel, _bRegister, 2);
            }
            else
            {
               // -info sets _bSilent false in ProcessArgs, so what DisplayInfo logs reaches the
               // console.
               DisplayInfo();
            }

            if ( ! _bSilentSpecifiedExplictly )
                Console.WriteLine("Program completed successfully");
        }

        /// <summary>
        /// Read-only report: logs the provider folders under the assembly cache, then the runtime
        /// children and, for 2.0, the DbProviderFactories children of each machine.config found.
        /// Nothing is saved. Any exception thrown here is logged and swallowed, so the report ends
        /// normally.
        /// </summary>
        void DisplayInfo()
        {
            Log("_______________________________________________________");
            Log("DisplayInfo()");
            Log("_______________________________________________________");
            try
            {
                /////////////////////////////////////       
                // Populate %SYSTEMROOT%\\Assembly\\GAC info.
                /////////////////////////////////////       

                char whack = System.IO.Path.DirectorySeparatorChar;

                // SYSTEMROOT is preferred. When it is unset, the Windows folder is cut from the
                // install root, ending just before the separator that precedes "Microsoft": for
                // "C:\WINDOWS\Microsoft.NET\Framework\", IndexOf gives 11, so Substring(0, 10)
                // yields "C:\WINDOWS".
                String windir = GetEnvironmentVariable("SYSTEMROOT");
                if ( windir == null || windir == String.Empty )
                {
                    Log("Environment variable SYSTEMROOT not set");
                    if ( _FWInstallRoot != String.Empty )
                    {
                        windir = _FWInstallRoot.Substring(0, _FWInstallRoot.IndexOf("Microsoft") - 1);
                        if ( ! Directory.Exists(windir))
                        {
                            Log("Windir of " + windir + " does not exist");
                            ProgramExit(EXITRC.EXIT_UNABLE_TO_LOCATE_WINDIR);
                        }
                    }
                }

                // Folders listed: the 1.x cache folders for the generic assembly and its policy,
                // and the 2.0 MSIL cache folders for the same names; a folder that is missing is
                // silently skipped by DisplayDirectory.
                String gacDir = windir + whack + "Assembly" + whack + "GAC";
                String gacDB2 = gacDir + whack + "IBM.Data.DB2";
                String gacDB2Policy8 = gacDir + whack + "policy.8.1.IBM.data.DB2";

                String gacMSILDir = windir + whack + "Assembly" + whack + "GAC_MSIL" + whack + "IBM.Data.DB2";
                String gacMSILDB2Policy9 = windir + whack + "Assembly" + whack + "GAC_MSIL" + whack + "policy.9.1.IBM.data.DB2";

                DisplayDirectory( gacDB2);
                DisplayDirectory( gacDB2Policy8 );
                DisplayDirectory( gacMSILDir );
                DisplayDirectory( gacMSILDB2Policy9 );

                String xpath;
                if (_FW11ConfigFile != String.Empty)
                {
                    /////////////////////////////////////       
                    // Populate framework 1.1 info.
                    /////////////////////////////////////       
                    Log("");
                    Log("Examiningg - " + _FW11ConfigFile);

                    xpath = "/configuration/runtime/*";

                    // LoadMachineConfig ends the process itself on a parse failure, so such an
                    // error never reaches the catch below.
                    XmlDocument machineConfigDoc = LoadMachineConfig(_FW11ConfigFile);
                    XmlNodeList _nodes = machineConfigDoc.SelectNodes(xpath);
                    // The true flag makes Log split the XML so that each tag goes on its own line.
                    foreach (XmlNode n in _nodes)
                        Log(n.OuterXml, true);   
 

                }

                if (_FW20ConfigFile != String.Empty)
                {
                    /////////////////////////////////////       
                    // Populate framework 2.0 info.
                    /////////////////////////////////////       
                    Log("");
                    Log("Examing - " + _FW20ConfigFile);


                    //check runtime section
                    xpath = "/configuration/runtime/*";        
                    // The 2.0 file is parsed once and serves both queries: the runtime section and
                    // the factory list.
                    XmlDocument machineConfigDoc = LoadMachineConfig(_FW20ConfigFile);
                    XmlNodeList _nodes = machineConfigDoc.SelectNodes(xpath);
                    foreach (XmlNode n in _nodes)
                        Log(n.OuterXml, true);

                    
                    //check system.data
                    Log("Checking Provider Factory Support: " );

                    // Lists every child of DbProviderFactories, including entries for providers
                    // other than the ones this tool writes.
                    xpath = "/configuration/system.data/DbProviderFactories/*";
                    XmlNodeList _xitems = machineConfigDoc.SelectNodes(xpath);
                    foreach (XmlNode n in _xitems)
                        Log(n.OuterXml, true);
                                                
                }


            }
            catch (Exception e)
            {
                Log(e.ToString());
            }       
        
        }
        /// <summary>
        /// Depth-first listing: a folder's files are logged before the tool recurses into each
        /// subfolder. A folder that does not exist logs nothing at all, not even its name.
        /// </summary>
        void DisplayDirectory(String dir)
        {           
            if (Directory.Exists(dir))
            {
                Log("Directory: " + dir );
                DirectoryInfo diGacDB2 = new DirectoryInfo(dir);
                if (diGacDB2.Exists)
                {
                    FileInfo[] fileInfos = diGacDB2.GetFiles();
                    foreach (FileInfo fi in fileInfos)
                        Log(fi.FullName);

                    DirectoryInfo[] dirInfos = diGacDB2.GetDirectories();
                    foreach (DirectoryInfo di in dirInfos)
                    {  
                        DisplayDirectory(di.FullName);
                    }               
                }
            }
        }
        /// <summary>
        /// Fills _FWInstallRoot and the two config file paths from the registry under
        /// HKEY_LOCAL_MACHINE. A runtime counts as installed when its policy subkey exists, and its
        /// machine.config path is kept only if the file is on disk.
        /// </summary>
        void AnalyzeMachine()
        {
            ////////////////////////////////////////////////////////////////
            // Check Registry to see if Framework v1.1 and v2.0 are installed
            ////////////////////////////////////////////////////////////////

            // HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\.NetFramework
            // HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\.NetFramework\policy\1.1
            // HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\.NetFramework\policy\2.0      

            String net = "SOFTWARE\\MICROSOFT\\.NETFRAMEWORK";
            String net11 = "SOFTWARE\\MICROSOFT\\.NETFRAMEWORK\\POLICY\\v1.1";
            String net20 = "SOFTWARE\\MICROSOFT\\.NETFRAMEWORK\\POLICY\\v2.0";          

            Microsoft.Win32.RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;        
            Microsoft.Win32.RegistryKey key = null;
            // A missing framework key makes RegistryOpenSubKey return null, and the method returns
            // early with all three paths left empty.
            key = RegistryOpenSubKey(localMachine, net);
            if (key != null)
            {
                //HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\.NetFramework
                String installRoot = RegistryGetValue(key, "InstallRoot");                
                key.Close();

                // The install root is kept only when it names an existing directory; otherwise
                // _FWInstallRoot stays empty and the config paths below are built from the folder
                // name alone.
                DirectoryInfo di = new DirectoryInfo(installRoot);	
                if ( di.Exists )
                {
                    _FWInstallRoot = installRoot;
                    // Appends a separator when missing so the version folder names can be
                    // concatenated directly: "C:\WINDOWS\Microsoft.NET\Framework" becomes
                    // "...Framework\", and the 1.1 path becomes
                    // "...Framework\v1.1.4322\CONFIG\machine.config".
                    if ( ! _FWInstallRoot.Trim().EndsWith(Path.DirectorySeparatorChar.ToString())  )
                        _FWInstallRoot +=  Path.DirectorySeparatorChar;						
				}
			}
            else
                return;


            string config11;           
            // The policy key for v1.1 is the installed marker for that runtime; the file itself is
            // checked separately below.
            key = RegistryOpenSubKey(localMachine, net11);
            if (key != null )
            {
                Log("Registry says Framework v1.1 is installed");
                key.Close();

                config11 = _FWInstallRoot + "v1.1.4322" + Path.DirectorySeparatorChar + "CONFIG" + Path.DirectorySeparatorChar + "machine.config";
                if ( File.Exists(config11) )
                    _FW11ConfigFile  = config11;
                else
                    Log("File does not exist: " + config11);
            }

            String config20;
            // Same check for v2.0; its machine.config is under the fixed "v2.0.50727" folder name.
            key = RegistryOpenSubKey(localMachine, net20);
            if (key != null )
            {
                Log("Registry says Framework v2.0 is installed");
                key.Close();

                config20 = _FWInstallRoot + "v2.0.50727" + Path.DirectorySeparatorChar + "CONFIG" + Path.DirectorySeparatorChar + "machine.config";
                if ( File.Exists(config20) )
                    _FW20ConfigFile  = config20;            
                else
                    Log("File does not exist: " + config20);
            }           

         }


        /// <summary>
        /// Uses the one-argument OpenSubKey, so the key opens read-only. It returns null for a
        /// missing key. Any exception ends the process, with a separate exit code for a security
        /// exception.
        /// </summary>
        Microsoft.Win32.RegistryKey RegistryOpenSubKey(Microsoft.Win32.RegistryKey rootkey, string subkey)
        {
            Microsoft.Win32.RegistryKey rk = null;
            try
            {
                rk = rootkey.OpenSubKey(subkey);
            }
            catch (System.Security.SecurityException se)
            {
                Log(se.ToString());
                ProgramExit(EXITRC.REGISTRY_SECURITY_EXCEPTION);
            }
            catch (Exception e)
            {
                Log(e.ToString());
                ProgramExit(EXITRC.REGISTRY_UNABLE_TO_OPEN_SUBKEY);
            }
            return rk;
        }

        /// <summary>
        /// Returns String.Empty for a null key. Otherwise it returns the value cast to string,
        /// which is null when the value name is absent. Any exception, including a failed cast of a
        /// non-string value, ends the process.
        /// </summary>
        String RegistryGetValue(Microsoft.Win32.RegistryKey key, string value)
        {
            string v = String.Empty;
            if (key != null)
            {
                try
                {
                    v = (string)key.GetValue(value);
                }
                catch (System.Security.SecurityException se)
                {
                    Log(se.ToString());
                    ProgramExit(EXITRC.REGISTRY_SECURITY_EXCEPTION);
                }
                catch (Exception e)
                {
                    Log(e.ToString());
                    ProgramExit(EXITRC.REGISTRY_UNABLE_TO_GET_VALUE);
                }
            }
            return v;
        }

        private static void SetEnvVariable(string name, string value)
        {
            SetEnvironmentVariable(name, value);
        }

        /// <summary>
        /// Deletes the provider and policy folders under the 1.x GAC and the 2.0 GAC_MSIL by
        /// removing the directories outright. Per-folder failures are only logged as warnings; an
        /// exception outside removeDirectory ends the process.
        /// </summary>
        private void RemoveProviderFromGAC()
        {
            Log("_______________________________________________________");
            Log("RemoveProviderFromGAC()");
            Log("_______________________________________________________");
            try
            {
                /////////////////////////////////////       
                // Populate %SYSTEMROOT%\\Assembly\\GAC info.
                /////////////////////////////////////       

                char whack = System.IO.Path.DirectorySeparatorChar;
                // The Windows folder is resolved the same way as in DisplayInfo: SYSTEMROOT first,
                // then text cut from the install root.
                String windir = GetEnvironmentVariable("SYSTEMROOT");
                if ( windir == null || windir == String.Empty )
                {
                    Log("Environment variable SYSTEMROOT not set");
                    if ( _FWInstallRoot != String.Empty )
                    {
                        windir = _FWInstallRoot.Substring(0, _FWInstallRoot.IndexOf("Microsoft") - 1);
                        if ( ! Directory.Exists(windir))
                        {
                            Log("Windir of " + windir + " does not exist");
                            ProgramExit(EXITRC.EXIT_UNABLE_TO_LOCATE_WINDIR);
                        }
                    }
                }

                String gacDir = windir + whack + "Assembly" + whack + "GAC";
                String gacDB2 = gacDir + whack + "IBM.Data.DB2";
                String gacDB2Policy8 = gacDir + whack + "policy.8.1.IBM.data.DB2";
                String gacDB2Policy9 = gacDir + whack + "policy.9.1.IBM.data.DB2";

                bool bErr = false;
                bErr = removeDirectory(gacDB2);
                // removeDirectory is written on the left of each OR so that it always runs. With
                // bErr on the left, one earlier failure would short-circuit the OR and skip the
                // remaining deletions.
                bErr = removeDirectory(gacDB2Policy8) || bErr;//just to make sure removeDirectory is always called
                bErr = removeDirectory(gacDB2Policy9) || bErr;

                String gacMSILDir = windir + whack + "Assembly" + whack + "GAC_MSIL" + whack + "IBM.Data.DB2";
                String gacMSILDB2Policy9 = windir + whack + "Assembly" + whack + "GAC_MSIL" + whack + "policy.9.1.IBM.data.DB2";

                bErr = removeDirectory(gacMSILDir) || bErr;
                bErr = removeDirectory(gacMSILDB2Policy9) || bErr;

                if (bErr)
                    Log("There were warnings or errors removing provider from GAC");
                else
                    Log("Provider successfully removed from GAC");

            }
            catch (Exception e)
            {
                Log(e.ToString());
                ProgramExit(EXITRC.EXIT_UNABLE_TO_REMOVE_PROVIDER_FROM_GAC);
            }       

        }
        /// <summary>
        /// Returns true when either attempt threw, so true means warnings were logged and not
        /// success. The second attempt goes through DirectoryInfo and acts only if the folder still
        /// exists after the first attempt.
        /// </summary>
        private bool removeDirectory(string szDir)
        {
            bool rc = false;
            try
            {
                Log("Directory.Delete " + szDir);
                if ( System.IO.Directory.Exists( szDir ) )
                    Directory.Delete( szDir, true );

            }
            catch(Exception e)
            {
                rc = true;
                Log(e.ToString());
            }   

            //DirectoryInfo defined as child of FileSystemInfo
            //so, we can get the Delete method from the FileSystemInfo	
            try
            {
                DirectoryInfo di = new DirectoryInfo(szDir);	
                if ( di.Exists )
                {
                    Log("Removing directory - " + szDir);
                    di.Delete(true);
                }
            }
            catch(Exception e)
            {
                rc = true;
                Log(e.ToString());
            } 

            return rc;
        }
        /// <summary>
        /// Loads one machine.config, applies the add or remove path to its runtime section and, for
        /// the 2.0 file, the factory section, then saves once. Both paths change only the in-memory
        /// document, so with -nosave the file on disk is never touched.
        /// </summary>
        private void ProcessConfigFile( string configFile, string db2Path, string provLevel, bool bRegister, int iFWVersion )
        {
            Log("_______________________________________________________");
            Log("ProcessConfigFile");
            Log("   configFile = " + configFile);
            Log("   db2Path    = " + db2Path);
            Log("   provLevel  = " + provLevel);
            Log("   bRegister  = " + bRegister);
            Log("   iFWVersion = " + iFWVersion);
            Log("_______________________________________________________");

            if ( configFile == null || configFile == String.Empty )
                return;
   
            // This call ends the process on a load failure, so the edits below always receive a
            // loaded document.
            XmlDocument machineConfigDoc = LoadMachineConfig(configFile);
          
            //add or remove based on the register flag
            if ( bRegister )
                AddProviderToMachineConfig(machineConfigDoc, db2Path, provLevel, iFWVersion);
            else                                         
                RemoveProviderFromMachineConfig(machineConfigDoc, provLevel);

           //add additional section for system.data
            //this only supported for FW 2.0
            if ( iFWVersion > 1 )
                SupportFactoryInMachineConfig ( machineConfigDoc, provLevel, bRegister );

            //save only when necessary
            if ( _bSave )
            {
                Log("Saving " + configFile);
                try
                {
                    // Save rewrites the whole file from the in-memory document; a failure such as
                    // the file being locked ends the process with its own exit code.
                    machineConfigDoc.Save(configFile);
                }
                catch( Exception e)
                {
                    Log(e.ToString());
                    ProgramExit(EXITRC.EXIT_UNABLE_TO_SAVE_MACHINE_CONFIG);
                }
            }

        }
        /// <summary>
        /// Ensures that every assemblyBinding under runtime holds four dependentAssembly entries:
        /// the generic and the level-specific entry for each of the DB2-named and IFX-named
        /// providers. Existing entries are completed in place, missing ones are appended, and v1.1,
        /// v2.0 and default bindings are created when absent. The 1.1 binding gets netf11 code
        /// bases and no redirects; the 2.0 and default bindings get netf20 code bases plus
        /// redirects from the .1 to the .2 version.
        /// </summary>
        private void AddProviderToMachineConfig(XmlDocument configDoc, string db2Path, string provLevel, int iFWVersion)
        {
        
            char whack = Path.DirectorySeparatorChar;

            // The specific identity is the provider name plus the level and is the same for both
            // runtimes; level "9.1.0" gives "<name>.9.1.0".
            String provIdentityName11DB2 = BuildProviderSpecificIdentityName("IBM.Data.DB2", provLevel);
            String provIdentityName11IFX = BuildProviderSpecificIdentityName("IBM.Data.Informix", provLevel);
            String provIdentityName20DB2 = provIdentityName11DB2;
            String provIdentityName20IFX = provIdentityName11IFX;


            /////////////////////////////////////////////////////////////////////////////////////////
            // Build DLL versions based on whack
            /////////////////////////////////////////////////////////////////////////////////////////             
            String provSpecificCodebase11DB2 = db2Path + whack + "bin" + whack + "netf11" + whack + "specific" + whack + BuildProviderSpecificDLLName("IBM.Data.DB2", provLevel);
            String provSpecificCodebase11IFX = db2Path + whack + "bin" + whack + "netf11" + whack + "specific" + whack + BuildProviderSpecificDLLName("IBM.Data.Informix", provLevel);
            String provSpecificCodebase20DB2 = db2Path + whack + "bin" + whack + "netf20" + whack + "specific" + whack + BuildProviderSpecificDLLName("IBM.Data.DB2", provLevel);
            String provSpecificCodebase20IFX = db2Path + whack + "bin" + whack + "netf20" + whack + "specific" + whack + BuildProviderSpecificDLLName("IBM.Data.Informix", provLevel);

            
            /////////////////////////////////////////////////////////////////////////////////////////
            // Build versions to use for specific binding redirect
            // Use ".1" for 1.1 and ".2" for 2.0
            /////////////////////////////////////////////////////////////////////////////////////////             
            String provSpecificVersion11DB2 = BuildProviderSpecificVersion11("IBM.Data.DB2", provLevel);
            String provSpecificVersion11IFX = BuildProviderSpecificVersion11("IBM.Data.Informix", provLevel);
            String provSpecificVersion20DB2 = BuildProviderSpecificVersion20(provLevel);
            String provSpecificVersion20IFX = BuildProviderSpecificVersion20(provLevel);

               
            
            /////////////////////////////////////////////////////////////////////////////////////////
            // Get known nodes
            //
            // <configuration>
            //   <runtime>
            //     <assemblyBinding xmlns="">
            //       <dependentAssembly>
            //         <assemblyIdentity name="IBM.Data.DB2" publicKeyToken="7c307b91aa13d208" culture="" />
            //         <bindingReditrect oldVersion="8.1.0.0" newVersion="8.1.1.1" />
            //         <codeBase version="8.1.1.1" href="file://mydir/IBM.Data.DB2.8.1.1/IBM.Data.DB2.8.1.1.dll" />
            //       </dependentAssembly>
            //     </assemblyBinding>
            //   </runtime>
            // </configuration>
            /////////////////////////////////////////////////////////////////////////////////////////                                   
            XmlElement configurationElem = configDoc.DocumentElement;
            Log("The document root element is " + configurationElem.Name);
            
            //Find runtime element
            XmlElement runtimeElem = null;
            XmlNodeList nl = configurationElem.ChildNodes;
            // Finds the first child element named runtime, ignoring case and surrounding spaces;
            // the search covers only the document element's direct children.
            for (int i=0; i < nl.Count; i++ )
            {
                XmlElement xmlElem = nl[i] as XmlElement; 
                if (xmlElem != null )
                {
                    Log("Root child element: " + xmlElem.Name);
                    if ( xmlElem.Name.Trim().ToLower() == "runtime" )
                    {
                        runtimeElem = xmlElem;
                        break;
                    }
                }
            }

            //create if does not exist
            if ( runtimeElem == null )
            {
                Log("Unable to locate runtime element. Creating one.");
                // A created runtime element is appended last under configuration and starts empty,
                // so the scan below finds nothing and all three bindings are created.
                runtimeElem = configDoc.CreateElement("runtime");                
                configurationElem.AppendChild(runtimeElem); 
            }


            //Find assemblyBinding element
            bool binding1_1_exists = false;
            bool binding_none_exists = false;
            bool binding2_0_exists = false;
            nl = runtimeElem.ChildNodes;
            for (int i=0; i < nl.Count; i++ )
            {
                // Decides per binding whether the generic entries get the 2.0-shaped redirects; it
                // is reset for every child element.
                bool appliesTo_20 = false;
                XmlElement xmlElem = nl[i] as XmlElement; 
                if (xmlElem != null )
                {
                    if ( xmlElem.LocalName.Trim().ToLower() == "assemblybinding" )
                    {
                        // The attribute helpers return String.Empty for a missing attribute, so a
                        // binding without appliesTo is treated as the default binding.
                        String xmlns = GetAttributeNonCaseSensitive(xmlElem, "xmlns");
                        String appliesTo = GetAttributeNonCaseSensitive(xmlElem, "appliesTo");
                        appliesTo = appliesTo.Trim().ToLower();

                        Log("Found assemblyBinding xmlns=" + xmlns + " appliesTo=" + appliesTo );
                        // Classification: "v1.1..." is the 1.1 binding and "v2.0..." is the 2.0
                        // binding. An empty value is the default binding, which takes the 2.0
                        // shape except in the 1.1 file (iFWVersion 1). Any other value is logged
                        // but still gets the four entries below.
                        if ( appliesTo.StartsWith("v1.1") )
                            binding1_1_exists = true;
                        else if ( appliesTo.StartsWith("v2.0") )
                        {
                            appliesTo_20 = true;
                            binding2_0_exists = true;
                        }
                        else if ( appliesTo  == String.Empty )
                        {
                            //default is used when running under framework 1.1
                            //if we are using the 1.1 provider under 1.1, use 1.1 element
                            //otherwise, this is only used when the CLR is 2.0
                            if (iFWVersion != 1)
                                appliesTo_20 = true; //use 2.0 to config

                            binding_none_exists = true;
                        }
                        else
                            Log("Warning: Unrecognized assemblyBinding appliesTo=" + appliesTo);


                        // The count includes comment and text nodes; the loop below skips anything
                        // that is not an element.
                        XmlNodeList dependentAssemblyList = xmlElem.ChildNodes;
                        int dependentCount = 0;
                        if ( dependentAssemblyList != null && 
                             dependentAssemblyList.Count == 0 )
                        {
                            dependentCount = 0;
                            Log("There are no dependentAssembly.");
                        }
                        else
                        {
                            dependentCount = dependentAssemblyList.Count;
                            Log("There are " + dependentCount + " existing dependentAssembly nodes");
                        }


                        //Flags to determine if we found dependents in assemblyBinding
                        bool dependent_idb2 = false;
                        bool dependent_iifx = false;
                        bool dependent_gdb2 = false;
                        bool dependent_gifx = false;

                        //over dependent elements
                        for ( int j = 0; j < dependentCount; j++ )
                        {
                            XmlElement dependentAssembly = dependentAssemblyList[j] as XmlElement; 
                            if ( dependentAssembly != null )
                            {                                
                                String assemblyIdentity = GetDependentAssemblyIdentity(dependentAssembly);                                

                                // Name matching ignores case, so an existing entry written in
                                // different case is completed rather than duplicated.
                                if ( string.Compare(assemblyIdentity, "IBM.Data.DB2", true) == 0 )
                                {        
                                    dependent_gdb2 = true;
                                    Log("Found existing dependentAssembly for our generic provider");
                                    PopulateDependentAssemblyGeneric(configDoc, dependentAssembly, "IBM.Data.DB2", appliesTo_20, iFWVersion);  
                                }                            
                                else if ( string.Compare(assemblyIdentity, "IBM.Data.Informix", true) == 0 )
                                {        
                                    dependent_gifx = true;
                                    Log("Found existing dependentAssembly for our generic provider");
                                    PopulateDependentAssemblyGeneric(configDoc, dependentAssembly, "IBM.Data.Informix", appliesTo_20, iFWVersion);  
                                }
                                else if ( string.Compare(assemblyIdentity, provIdentityName11DB2, true) == 0 && !_bOnlyMigrateIDS )
                                {
                                    dependent_idb2 = true;
                                    Log("Found existing dependentAssemby for our specific provider: " + provIdentityName11DB2);


                                    if (appliesTo.StartsWith("v1.1"))
                                        PopulateDependentAssembly(configDoc, dependentAssembly, provIdentityName11DB2, provSpecificVersion11DB2, provSpecificCodebase11DB2, null );
                                    else if (appliesTo.StartsWith("v2.0") || appliesTo ==  String.Empty )
                                        PopulateDependentAssembly(configDoc, dependentAssembly, provIdentityName20DB2, provSpecificVersion20DB2, provSpecificCodebase20DB2, provSpecificVersion11DB2 );
                                    else
                                        PopulateDependentAssembly(configDoc, dependentAssembly, provIdentityName20DB2, provSpecificVersion20DB2, provSpecificCodebase20DB2, provSpecificVersion11DB2 );

                                    Log(dependentAssembly.OuterXml, true);
                                }
                                else if ( string.Compare(assemblyIdentity, provIdentityName11IFX, true) == 0 && !_bOnlyMigrateIDS )   
                                {
                                    dependent_iifx = true;
                                    Log("Found existing dependentAssemby for our specific provider: " + provIdentityName11DB2);


                                    if (appliesTo.StartsWith("v1.1"))
                                        PopulateDependentAssembly(configDoc, dependentAssembly, provIdentityName11IFX, provSpecificVersion11IFX, provSpecificCodebase11IFX, null );
                                    else if (appliesTo.StartsWith("v2.0") || appliesTo ==  String.Empty )
                                        PopulateDependentAssembly(configDoc, dependentAssembly, provIdentityName20IFX, provSpecificVersion20IFX, provSpecificCodebase20IFX, null );
                                    else
                                        PopulateDependentAssembly(configDoc, dependentAssembly, provIdentityName20IFX, provSpecificVersion20IFX, provSpecificCodebase20IFX, null );

                                    Log(dependentAssembly.OuterXml, true);
                                }
                            }
                        }


                        //add a generic provider DEPENDENT element if it was not found, for any existing assemblyBinding element
                        if ( !dependent_gdb2 )
                        {
                            Log("Did not find dependentAssembly node for generic provider ");
                            if (appliesTo.StartsWith("v1.1"))
                                CreateDependentAssemblyGeneric(configDoc, xmlElem, "IBM.Data.DB2", false, iFWVersion);                                        
                            else if (appliesTo.StartsWith("v2.0") || appliesTo == String.Empty)                            
                                CreateDependentAssemblyGeneric(configDoc, xmlElem, "IBM.Data.DB2", appliesTo_20, iFWVersion);                           
                            else
                                CreateDependentAssemblyGeneric(configDoc, xmlElem, "IBM.Data.DB2", false, iFWVersion);

                            Log(xmlElem.OuterXml, true);
                        }
                        
                        //add a generic provider IDS DEPENDENT element if it was not found, for any existing assemblyBinding element
                        if ( !dependent_gifx )
                        {
                            Log("Did not find dependentAssembly node for generic provider ");
                            if (appliesTo.StartsWith("v1.1"))
                                CreateDependentAssemblyGeneric(configDoc, xmlElem, "IBM.Data.Informix", false, iFWVersion);                                        
                            else if (appliesTo.StartsWith("v2.0") || appliesTo == String.Empty)                            
                                CreateDependentAssemblyGeneric(configDoc, xmlElem, "IBM.Data.Informix", appliesTo_20, iFWVersion);                           
                            else
                                CreateDependentAssemblyGeneric(configDoc, xmlElem, "IBM.Data.Informix", false, iFWVersion);

                            Log(xmlElem.OuterXml, true);
                        }

                        //add a provider specific IDB2 DEPENDENT element if it was not found, for any existing assemblyBinding element
                        if ( !dependent_idb2 && !_bOnlyMigrateIDS )
                        {
                            Log("Did not find dependentAssembly node for specific provider " + provIdentityName11DB2);
                            if (appliesTo.StartsWith("v1.1"))
                                CreateDependentAssembly(configDoc, xmlElem, provIdentityName11DB2, provSpecificVersion11DB2, provSpecificCodebase11DB2, null);                                        
                            else if (appliesTo.StartsWith("v2.0") || appliesTo == String.Empty)     
                                CreateDependentAssembly(configDoc, xmlElem, provIdentityName20DB2, provSpecificVersion20DB2, provSpecificCodebase20DB2, provSpecificVersion11DB2);                           
                            else
                                CreateDependentAssembly(configDoc, xmlElem, provIdentityName20DB2, provSpecificVersion20DB2, provSpecificCodebase20DB2, provSpecificVersion11DB2);

                            Log(xmlElem.OuterXml, true);
                        }

                        //add a provider specific IFX DEPENDENT element if it was not found, for any existing assemblyBinding element
                        if ( !dependent_iifx && !_bOnlyMigrateIDS )
                        {
                            Log("Did not find dependentAssembly node for specific provider " + provIdentityName11IFX);
                            if (appliesTo.StartsWith("v1.1"))
                                CreateDependentAssembly(configDoc, xmlElem, provIdentityName11IFX, provSpecificVersion11IFX, provSpecificCodebase11IFX, null);                                        
                            else if (appliesTo.StartsWith("v2.0") || appliesTo == String.Empty)     
                                CreateDependentAssembly(configDoc, xmlElem, provIdentityName20IFX, provSpecificVersion20IFX, provSpecificCodebase20IFX, provSpecificVersion11IFX);                           
                            else
                                CreateDependentAssembly(configDoc, xmlElem, provIdentityName20IFX, provSpecificVersion20IFX, provSpecificCodebase20IFX, provSpecificVersion11IFX);

                            Log(xmlElem.OuterXml, true);

                        }
                    }
                }
            }


            // Callers pass only 1 or 2, so a v1.1 binding is created whenever none existed, in
            // either file. Bindings created here carry all four entries and are appended after the
            // scan has finished, so they are not visited again.
            if (!binding1_1_exists && iFWVersion >= 1 )
            {
                Log("Create assemblyBinding for 1.1.4322");

                XmlElement newAsmB = configDoc.CreateElement("assemblyBinding");
                newAsmB.SetAttribute("xmlns", "urn:schemas-microsoft-com:asm.v1");
                newAsmB.SetAttribute("appliesTo", "v1.1.4322");
                runtimeElem.AppendChild(newAsmB);  
                
                CreateDependentAssemblyGeneric(configDoc, newAsmB, "IBM.Data.DB2", false, iFWVersion);
                CreateDependentAssemblyGeneric(configDoc, newAsmB, "IBM.Data.Informix", false, iFWVersion);
                CreateDependentAssembly(configDoc, newAsmB, provIdentityName11DB2, provSpecificVersion11DB2, provSpecificCodebase11DB2, null);
                CreateDependentAssembly(configDoc, newAsmB, provIdentityName11IFX, provSpecificVersion11IFX, provSpecificCodebase11IFX, null);
                Log(newAsmB.OuterXml, true);
            }

            // The v2.0 binding is created only in the 2.0 file; its generic entries get the
            // 1.1-to-2.0 redirects.
            if (!binding2_0_exists && iFWVersion >= 2)
            {
                Log("Create assemblyBinding for 2.0.50727");

                XmlElement newAsmB = configDoc.CreateElement("assemblyBinding");
                newAsmB.SetAttribute("xmlns", "urn:schemas-microsoft-com:asm.v1");
                newAsmB.SetAttribute("appliesTo", "v2.0.50727");
                runtimeElem.AppendChild(newAsmB);       
                CreateDependentAssemblyGeneric(configDoc, newAsmB, "IBM.Data.DB2", true, iFWVersion);
                CreateDependentAssemblyGeneric(configDoc, newAsmB, "IBM.Data.Informix", true, iFWVersion);
                CreateDependentAssembly(configDoc, newAsmB, provIdentityName20DB2, provSpecificVersion20DB2, provSpecificCodebase20DB2, provSpecificVersion11DB2);
                CreateDependentAssembly(configDoc, newAsmB, provIdentityName20IFX, provSpecificVersion20IFX, provSpecificCodebase20IFX, null);
                Log(newAsmB.OuterXml, true);
            }

            // An empty appliesTo attribute is written explicitly; the new binding gets the same
            // redirecting 2.0 shape as the v2.0 binding.
            if (!binding_none_exists)
            {
                Log("Create assemblyBinding for default version");

                XmlElement newAsmB = configDoc.CreateElement("assemblyBinding");
                newAsmB.SetAttribute("xmlns", "urn:schemas-microsoft-com:asm.v1");
                newAsmB.SetAttribute("appliesTo", "");
                runtimeElem.AppendChild(newAsmB);     
                CreateDependentAssemblyGeneric(configDoc, newAsmB, "IBM.Data.DB2", true, iFWVersion);
                CreateDependentAssemblyGeneric(configDoc, newAsmB, "IBM.Data.Informix", true, iFWVersion);
                CreateDependentAssembly(configDoc, newAsmB, provIdentityName20DB2, provSpecificVersion20DB2, provSpecificCodebase20DB2, provSpecificVersion11DB2);
                CreateDependentAssembly(configDoc, newAsmB, provIdentityName20IFX, provSpecificVersion20IFX, provSpecificCodebase20IFX, null);
                Log(newAsmB.OuterXml, true);
            }

        }

        /// <summary>
        /// Appends a new specific entry. It does nothing when the version starts with "none" (level
        /// "none" yields "none.2") or in only-migrate mode. The binding's xmlns value is copied
        /// onto the new element as a plain attribute.
        /// </summary>
        private void CreateDependentAssembly(XmlDocument configDoc, XmlElement assemblyBindingElement, 
                        string provIdentityName, string provSpecificVersion, 
                        string provSpecificCodebase, string provSpecific11Version)
        {

            if (provSpecificVersion.StartsWith("none") || _bOnlyMigrateIDS ) //indicates that there is no support for this FP
                return;

            XmlElement dependentAssemblyElem = configDoc.CreateElement("dependentAssembly");
            String sXmlns = GetAttributeNonCaseSensitive(assemblyBindingElement, "xmlns");
            dependentAssemblyElem.SetAttribute("xmlns", sXmlns);

            PopulateDependentAssembly(configDoc, dependentAssemblyElem, provIdentityName, provSpecificVersion, provSpecificCodebase, provSpecific11Version);

            assemblyBindingElement.AppendChild(dependentAssemblyElem);            
        }
        /// <summary>
        /// Appends a new generic entry, copying the binding's xmlns value and filling it through
        /// PopulateDependentAssemblyGeneric; it is created even in only-migrate mode.
        /// </summary>
        private void CreateDependentAssemblyGeneric(XmlDocument configDoc, XmlElement assemblyBindingElement, 
                        string providerName, bool bRedirect_11_20, int iFWVersion )
        {
            XmlElement dependentAssemblyElem = configDoc.CreateElement("dependentAssembly");
            String sXmlns = GetAttributeNonCaseSensitive(assemblyBindingElement, "xmlns");
            dependentAssemblyElem.SetAttribute("xmlns", sXmlns);

            PopulateDependentAssemblyGeneric(configDoc, dependentAssemblyElem, providerName, bRedirect_11_20, iFWVersion);

            assemblyBindingElement.AppendChild(dependentAssemblyElem);            
        }

        /// <summary>
        /// Order of children: identity with the fixed public key token and empty culture, then a
        /// redirect only when a 1.1 version is given, then the code base. Each helper leaves an
        /// identical existing child alone, so calling this on a complete entry changes nothing.
        /// </summary>
        private void PopulateDependentAssembly( XmlDocument configDoc, XmlElement dependentAssembly, 
                        string provIdentityName, string provSpecificVersion, 
                        string provSpecificCodebase, string provSpecific11Version)
        {
          
            //generic and specific provider has an indentity and publicKeyToken
            AddAssemblyIdentity(configDoc, dependentAssembly, provIdentityName, "7c307b91aa13d208", "");

            if ( provSpecific11Version != null )
                AddBindingRedirect(configDoc, dependentAssembly, provSpecific11Version, provSpecificVersion);

            AddCodeBase(configDoc, dependentAssembly, provSpecificVersion, provSpecificCodebase);        
        }

        private void PopulateDependentAssemblyGeneric( XmlDocument configDoc, XmlElement dependentAssembly, 
                        string providerName, bool bRedirect_11_20, int iFWVersion )
        {
            //generic and specific provider has an indentity and publicKeyToken
            AddAssemblyIdentity(configDoc, dependentAssembly, providerName, "7c307b91aa13d208", "");

            if ( _bMigrateV8 && providerName == "IBM.Data.DB2"  )
                MigrateV8(configDoc, dependentAssembly);
            if ( _bMigrateIDS && providerName == "IBM.Data.Informix"  )
                if ( iFWVersion < 2 || !bRedirect_11_20 )
                    AddBindingRedirect(configDoc, dependentAssembly, "2.81.0.0", "9.0.0.1");
                else
                    AddBindingRedirect(configDoc, dependentAssembly, "3.0.0.2", "9.0.0.2");

            if ( bRedirect_11_20 )
            {
                if ( _bMigrateIDS && providerName == "IBM.Data.Informix"  )
                        AddBindingRedirect(configDoc, dependentAssembly, "2.81.0.0", "9.0.0.2");
                AddBindingRedirect(configDoc, dependentAssembly, "9.0.0.1", "9.0.0.2");
            }
        }

        private void MigrateV8( XmlDocument configDoc, XmlElement dependentAssembly )
        {
            AddBindingRedirect(configDoc, dependentAssembly, "8.1.2.0", "9.0.0.1");
            AddBindingRedirect(configDoc, dependentAssembly, "8.1.2.1", "9.0.0.1");    
        }

        /// <summary>
        /// XmlNode overload used by the removal loops, whose children may be comments or text; such
        /// nodes have no children and yield String.Empty.
        /// </summary>
        private string GetDependentAssemblyIdentity( XmlNode depAssembly )
        {            
            string asmIdentity = String.Empty;
            if (depAssembly.HasChildNodes)
            {
                XmlNodeList asmChildNodes = depAssembly.ChildNodes;
                asmIdentity = GetDependentAssemblyIdentity(asmChildNodes);
            }
            return asmIdentity;
        }

        /// <summary>
        /// XmlElement overload used by the add path; like the XmlNode overload, it delegates to the
        /// list scan below.
        /// </summary>
        private string GetDependentAssemblyIdentity( XmlElement depAssembly )
        {            
            string asmIdentity = String.Empty;
            if (depAssembly.HasChildNodes)
            {
                XmlNodeList asmChildNodes = depAssembly.ChildNodes;
                asmIdentity = GetDependentAssemblyIdentity(asmChildNodes);
            }
            return asmIdentity;
        }

        /// <summary>
        /// Returns the name attribute of the first child whose local name is assemblyIdentity in
        /// any case, or String.Empty when there is none. A later identity element in the same entry
        /// is ignored.
        /// </summary>
        private string GetDependentAssemblyIdentity( XmlNodeList depNodes )
        {            
            string asmIdentity = String.Empty;
            for (int i=0; i < depNodes.Count; i++ )
            {

                XmlElement xmlElem = depNodes[i] as XmlElement; 
                if (xmlElem != null )
                {
                    string lowername = xmlElem.LocalName.Trim().ToLower();
                    if ( string.Compare(lowername, "assemblyidentity", true) == 0 )
                    {
                        String name = GetAttributeNonCaseSensitive(xmlElem, "name");
                        if ( name != null )
                        {
                            asmIdentity = name;
                            break;
                        }
                    }
                }
            }     
            return asmIdentity;
        }

        /// <summary>
        /// An identity is accepted only when name, token and culture all match ignoring case. An
        /// identity with the same name but a different token or culture does not match, and a
        /// second identity element is appended.
        /// </summary>
        private void AddAssemblyIdentity(XmlDocument doc, XmlElement asmDependent, string name, string key, string culture)
        {
            XmlNodeList depNodes = asmDependent.ChildNodes;
            bool found = false;
            for (int i=0; i < depNodes.Count; i++ )
            {
                XmlElement xmlElem = depNodes[i] as XmlElement; 
                if (xmlElem != null )
                {
                    if ( xmlElem.LocalName.Trim().ToLower() == "assemblyidentity" )
                    {
                        String sName = GetAttributeNonCaseSensitive(xmlElem, "name");
                        String sKey = GetAttributeNonCaseSensitive(xmlElem, "publickeytoken");
                        String sCulture = GetAttributeNonCaseSensitive(xmlElem, "culture");
                    
                        if ( string.Compare(sName, name, true) == 0 &&
                             string.Compare(sKey, key, true) == 0 &&
                             string.Compare(sCulture, culture, true) == 0 )
                        {
                            found = true;
                            Log("Found existing assemblyIdentity - " + xmlElem.OuterXml);
                            break;
                        }
                    }
                }
            }
            if ( ! found )
            {
                XmlElement identityElem = doc.CreateElement("assemblyIdentity");
                identityElem.SetAttribute("name", name);
                identityElem.SetAttribute("publicKeyToken", key);
                identityElem.SetAttribute("culture", culture);
                asmDependent.AppendChild(identityElem);
            }
            
        }

        /// <summary>
        /// A redirect matches only on the exact old and new version pair. A redirect with the same
        /// old version but a different new version stays in place, and another one is appended.
        /// </summary>
        private void AddBindingRedirect( XmlDocument doc, XmlElement asmDependent, string oldVersion, string newVersion )
        {
            XmlNodeList depNodes = asmDependent.ChildNodes;            
                bool found = false;
            for (int i=0; i < depNodes.Count; i++ )
            {
                XmlElement xmlElem = depNodes[i] as XmlElement; 
                if (xmlElem != null )
                {
                    if ( xmlElem.Name.Trim().ToLower() == "bindingredirect" )
                    {
                        String sOldVersion = GetAttributeNonCaseSensitive(xmlElem, "oldversion");
                        String sNewversion = GetAttributeNonCaseSensitive(xmlElem, "newversion");

                        if ( string.Compare(sOldVersion, oldVersion, true) == 0 &&
                             string.Compare(sNewversion, newVersion, true) == 0 )
                        {
                            found = true;
                            Log("Found existing BindingRedirect " + xmlElem.OuterXml);
                            break;
                        }
                    }

                }
            }

            if (!found)
            {
                XmlElement bindingElem = doc.CreateElement("bindingRedirect");
                bindingElem.SetAttribute("oldVersion", oldVersion);
                bindingElem.SetAttribute("newVersion", newVersion);
                asmDependent.AppendChild(bindingElem);
            }        
        }

        /// <summary>
        /// Matches a codeBase by version. When the href differs, it is overwritten in place rather
        /// than a second codeBase being added: re-registering with a new db2Path just moves the
        /// existing entry.
        /// </summary>
        private void AddCodeBase(XmlDocument doc, XmlElement asmDependent, string version, string href)
        {
            XmlElement codeBaseElem;
            XmlNodeList depNodes = asmDependent.ChildNodes;
            bool found = false;
            for (int i=0; i < depNodes.Count; i++ )
            {
                XmlElement xmlElem = depNodes[i] as XmlElement; 
                if (xmlElem != null )
                {
                    if ( xmlElem.Name.Trim().ToLower() == "codebase" )
                    {
                        String sVersion = GetAttributeNonCaseSensitive(xmlElem, "version");
                        if ( string.Compare(sVersion, version, true) == 0 )
                        {
                            String sHref = GetAttributeNonCaseSensitive(xmlElem, "href");
                            if ( string.Compare(sHref, href, true) == 0 )
                            {
                                found = true;
                                Log("Found existing codebase - " + xmlElem.OuterXml);
                                break;
                            }
                            else
                            {
                                xmlElem.SetAttribute("href", href);
                                found = true;
                            }
                        }
                    }
                }
            }
            
            if (!found)
            {
                codeBaseElem = doc.CreateElement("codeBase");
                codeBaseElem.SetAttribute("version", version);
                codeBaseElem.SetAttribute("href", href);
                asmDependent.AppendChild(codeBaseElem);
            }
            
        }

        /// <summary>
        /// Undoes the add path for one level in the runtime section. It deletes the matching
        /// specific entries, strips the migration redirects from the generic IFX-named entry, drops
        /// generic entries left with only their identity, and finally removes assemblyBinding
        /// elements that have no children left.
        /// </summary>
        private void RemoveProviderFromMachineConfig(XmlDocument configDoc, string provLevel)
        {
            string xpath = "/configuration/runtime/*";
            XmlNodeList nodes = configDoc.SelectNodes(xpath);
            if ( nodes == null )
                return;

            string provSpecificIdentityName = String.Empty;                    
            string provSpecificIdentityName11DB2 = String.Empty;                    


            // In all-uninstall or only-migrate mode, the IFX-named prefix becomes "<name>.9" and
            // the specific DB2-named name stays empty. Otherwise both are the exact level names,
            // such as "<name>.9.1.0".
            if ( _bUninstallAll || _bOnlyMigrateIDS )
                provSpecificIdentityName = BuildProviderSpecificIdentityName("IBM.Data.Informix", "9");
            else
            {
                provSpecificIdentityName11DB2 = BuildProviderSpecificIdentityName("IBM.Data.DB2", provLevel);
                provSpecificIdentityName = BuildProviderSpecificIdentityName("IBM.Data.Informix", provLevel);
                Log("provSpecificIdentityName=" + provSpecificIdentityName11DB2);
            }

            // The xpath returns every element under runtime, not only assemblyBinding elements,
            // and all of them are scanned the same way.
            for (int n = 0; n < nodes.Count; n++)
            {
                XmlNode assemblyBindingNode = nodes[n];

                XmlNodeList dependentAssemblyList = assemblyBindingNode.ChildNodes;
                // ChildNodes is a live list, so indexes shift after a RemoveChild. The inner scan
                // therefore breaks after each removal and restarts until a full pass removes
                // nothing.
                while ( true )
                {
                    bool restart = false;
                    //run thru to remove dependentAssemblys
                    for (int i=0; i < dependentAssemblyList.Count; i++ )
                    {
                        XmlNode dependentAssemblyNode = dependentAssemblyList[i];
                        string assemblyIdentityName = GetDependentAssemblyIdentity(dependentAssemblyNode);
                        assemblyIdentityName = assemblyIdentityName.Trim().ToLower();
                        Log("AssemblyIdentity[" + i +  "]=" + assemblyIdentityName);


                        //any config
                        //remove IBM.Data.DB2, since no longer used
                        if ( !_bOnlyMigrateIDS )
                            if ( ( _bUninstallAll && assemblyIdentityName.StartsWith("IBM.Data.DB2".ToLower() ) ||
                                    ( provSpecificIdentityName11DB2 != String.Empty &&
                                      String.Compare(assemblyIdentityName, provSpecificIdentityName11DB2, true) == 0 ) ))
                            {
                                restart = true;
                                Log(" Removing dependentAssemblyNode for " + assemblyIdentityName);
                                assemblyBindingNode.RemoveChild(dependentAssemblyNode);
                                Log(" After removal, dependentAssemblyList.Count=" + dependentAssemblyList.Count); 
                                break;                       
                            }         

                        if ( assemblyIdentityName ==  "IBM.Data.Informix".ToLower()  )
                        {
                            XmlNodeList bindingFNodes = dependentAssemblyNode.ChildNodes;
                            String oldversion = null;
                            String newversion = null;
                            // The same restart pattern as above, because each RemoveChild shifts
                            // the live child list.
                            while ( true )
                            {
                                bool bFound = false;
                                for ( int iB=0; iB < bindingFNodes.Count; iB++ )
                                {
                                    XmlNode binding = bindingFNodes[iB];
                                    XmlElement xmlElem = binding as XmlElement;
                                    if (xmlElem != null && xmlElem.LocalName.Trim().ToLower() == "bindingredirect" )
                                    {
                                        oldversion = GetAttributeNonCaseSensitive(xmlElem, "oldversion");
                                        newversion = GetAttributeNonCaseSensitive(xmlElem, "newversion");

                                        if ( ( oldversion == "3.0.0.2" && newversion == "9.0.0.2" ) ||
                                                ( oldversion == "2.81.0.0" && newversion == "9.0.0.1" ) ||                                              
                                                ( oldversion == "2.81.0.0" && newversion == "9.0.0.2" ) ||                                              
                                                ( oldversion == "9.0.0.1"  && newversion == "9.0.0.2" && !_bOnlyMigrateIDS )  )
                                        {
                                            dependentAssemblyNode.RemoveChild(binding);
                                            bFound = true;
                                            break;
                                        }
                                    }
                                }
                                if (!bFound)
                                    break;
                            }                       
                        }

                        // Prefix match: "<name>.9.1.0" matches one level, while the all-mode
                        // prefix "<name>.9" matches every specific entry whose level starts with
                        // 9.
                        if ( assemblyIdentityName.StartsWith(provSpecificIdentityName.ToLower()) && !_bOnlyMigrateIDS )
                        {
                            restart = true;
                            Log(" Removing dependentAssemblyNode for " + assemblyIdentityName);
                            assemblyBindingNode.RemoveChild(dependentAssemblyNode);
                            Log(" After removal, dependentAssemblyList.Count=" + dependentAssemblyList.Count); 
                            break;
                        }

                        else if ( assemblyIdentityName == "IBM.Data.DB2".ToLower() || 
                                    assemblyIdentityName ==  "IBM.Data.Informix".ToLower()  )
                            if ( dependentAssemblyNode.ChildNodes.Count <= 1 )
                            {
                                Log(" Removing dependentAssemblyNode for " + assemblyIdentityName);
                                restart = true;
                                assemblyBindingNode.RemoveChild(dependentAssemblyNode);
                                Log(" After removal, dependentAssemblyList.Count=" + dependentAssemblyList.Count); 
                                break;
                            }
                    }

                    if (!restart )
                        break;
                }
            }

            //go over te assemblyBinding elements to remove any that may not have dependent nodes
            xpath = "/configuration/runtime";
            XmlNode runTimeNode = configDoc.SelectSingleNode(xpath);                        
            if ( runTimeNode != null )
            {
                XmlNodeList nlb = runTimeNode.ChildNodes;
                while ( true )
                {
                    bool restart = false;
                    for ( int ii = 0; ii < nlb.Count; ii++ )
                    {
                        XmlNode bindingNode = nlb[ii];
                        Log("bindingNode " + ii); 
                        if ( ! bindingNode.HasChildNodes && bindingNode.LocalName.Trim().ToLower() == "assemblybinding" )
                        {
                            restart = true;
                            runTimeNode.RemoveChild( bindingNode );
                            Log("removed " + ii); 
                            break;
                        }
                    }
                    if ( !restart )
                        return;
                }
            }

        }

        /// <summary>
        /// Removes every dependentAssembly whose identity starts with the DB2-named generic name,
        /// in all bindings, then sweeps away assemblyBinding elements left without children. It
        /// uses the same restart loops over live lists as RemoveProviderFromMachineConfig.
        /// </summary>
        private void RemoveAllProvidersFromMachineConfig(XmlDocument configDoc)
        {
            string xpath = "/configuration/runtime/*";
            XmlNodeList nodes = configDoc.SelectNodes(xpath);
            if ( nodes == null )
                return;


            for (int n = 0; n < nodes.Count; n++)
            {
                XmlNode assemblyBindingNode = nodes[n];

                XmlNodeList dependentAssemblyList = assemblyBindingNode.ChildNodes;
                while ( true )
                {
                    bool restart = false;
                    //run thru to remove dependentAssemblys
                    for (int i=0; i < dependentAssemblyList.Count; i++ )
                    {
                        XmlNode dependentAssemblyNode = dependentAssemblyList[i];
                        string assemblyIdentityName = GetDependentAssemblyIdentity(dependentAssemblyNode);
                        assemblyIdentityName = assemblyIdentityName.Trim().ToLower();
                        Log("AssemblyIdentity[" + i +  "]=" + assemblyIdentityName);

                        if ( assemblyIdentityName.StartsWith("IBM.Data.DB2".ToLower() ) )                                    
                        {
                            restart = true;
                            Log(" Removing dependentAssemblyNode for " + assemblyIdentityName);
                            assemblyBindingNode.RemoveChild(dependentAssemblyNode);
                            Log(" After removal, dependentAssemblyList.Count=" + dependentAssemblyList.Count); 
                            break;       
                        }
                    }

                    if (!restart )
                        break;
                }
            }

            //go over te assemblyBinding elements to remove any that may not have dependent nodes
            xpath = "/configuration/runtime";
            XmlNode runTimeNode = configDoc.SelectSingleNode(xpath);                        
            if ( runTimeNode != null )
            {
                XmlNodeList nlb = runTimeNode.ChildNodes;
                while ( true )
                {
                    bool restart = false;
                    for ( int ii = 0; ii < nlb.Count; ii++ )
                    {
                        XmlNode bindingNode = nlb[ii];
                        Log("bindingNode " + ii); 
                        if ( ! bindingNode.HasChildNodes && bindingNode.LocalName.Trim().ToLower() == "assemblybinding" )
                        {
                            restart = true;
                            runTimeNode.RemoveChild( bindingNode );
                            Log("removed " + ii); 
                            break;
                        }
                    }
                    if ( !restart )
                        return;
                }
            }

        }

        /// <summary>
        /// Returns the config file path of the running CLR as reported by RuntimeEnvironment, or
        /// ends the process if the property throws.
        /// </summary>
        private string GetMachineConfigFile()
        {
            ///////////////////////////////////////////////////////
            // Get MACHINE.CONFIG to modify
            ///////////////////////////////////////////////////////
            string machineConfig = String.Empty;
            try
            {
                machineConfig = RuntimeEnvironment.SystemConfigurationFile;
            }
            catch ( Exception e )
            {
                Log(e.ToString());
                ProgramExit(EXITRC.EXIT_UNABLE_TO_OPEN_MACHINE_CONFIG);
            }
            return machineConfig;
        }

        /// <summary>
        /// With XmlResolver set to null, external DTDs and entities are not fetched while parsing.
        /// A load failure ends the process, so callers always receive a loaded document.
        /// </summary>
        private XmlDocument LoadMachineConfig(string machineConfig)
        {
            Log("Loading " + machineConfig + " ...");
            XmlDocument machineConfigDoc = new XmlDocument();    
            machineConfigDoc.XmlResolver = null;
            try 
            {
                machineConfigDoc.Load(machineConfig);
            }
            catch (Exception e)
            {
                Log(e.ToString());
                ProgramExit(EXITRC.EXIT_UNABLE_TO_LOAD_MACHINE_CONFIG);
            }
            Log("File loaded into memory.");  

            return machineConfigDoc;
        }

        /// <summary>GetAttributeNonCaseSensitive
        /// XmlElement.GetAttribute is case sensitive.  This one is NOT.
        /// </summary>
        private string GetAttributeNonCaseSensitive( XmlElement e, string targetAttrib )
        {
            // Compares local names, so a prefixed attribute matches on its part after the colon. A
            // missing attribute yields String.Empty, never null.
            targetAttrib = targetAttrib.Trim().ToLower();
            XmlAttributeCollection eAttribs = e.Attributes;
            foreach ( XmlAttribute a in eAttribs)
            {
                string lowername = a.LocalName.Trim().ToLower();
                if (  string.Compare(lowername, targetAttrib ,true ) == 0 )
                    return a.Value;
            }
            return String.Empty;
        }

        /// <summary>GetFrameworkDirectory
        /// Get path to the currently executing CLR framework directory.
        /// For example if running under 1.1, returns "C:\Windows\Microsoft.NET\Framework\v1.1.4322"
        /// </summary>
        private static string GetFrameworkDirectory()
        {
            // Assemblies are loaded by the CLR Fusion subsystem.  Therefore, the best way to find the
            // directory that the currently executing CLR is in, is to get the location of an object
            // that is guaranteed to be in the framework directory (ex: Object) and remove the object name.
            // Since mscorlib can not be loaded without the framework directory being known, this should
            // always work without having to try/catch the call to typeof(Object).
            return Path.GetDirectoryName( typeof(object).Assembly.Location);
        }


        /// <summary>GetEnvironmentVariable
        /// Get the value of a set environment variable
        /// </summary>
        private string GetEnvironmentVariable(string var)
        {
            string envvar = String.Empty;
            try
            {
                envvar = System.Environment.GetEnvironmentVariable(var);
            }
            catch ( System.Security.SecurityException s )
            {
                Log(s.ToString());
                ProgramExit(EXITRC.EXIT_UNABLE_TO_GET_ENV_VAR_SEC);
            }
            catch ( Exception e )
            {
                Log(e.ToString());
                ProgramExit(EXITRC.EXIT_UNABLE_TO_GET_ENV_VAR); 
            }
            return envvar;
        
        }

        /// <summary>
        /// Resolution order: a value already set from -db2path, then the DB2PATH variable if that
        /// directory exists, then the folder two levels above this executable if it holds
        /// bin\db2level.exe. Otherwise the process ends. The result is stored in _DB2Path.
        /// </summary>
        private string GetDB2Path()
        {
            string db2path = String.Empty;
            DirectoryInfo di = null;

            Log("GetDB2Path");

 
            //Was already specified?
            if ( _DB2Path != String.Empty )
                return _DB2Path;

            ////////////////////////////////////////////////
            // Try environment variable DB2PATH
            ///////////////////////////////////////////////
            db2path = GetEnvironmentVariable("DB2PATH");
            if ( db2path != null && db2path != String.Empty )
            {
                //verify it exists
                di = new DirectoryInfo(db2path);                    
                if ( di.Exists )
                {
                    Log("DB2PATH found via environment variable DB2PATH");
                    _DB2Path = db2path;
                    return _DB2Path;
                }
            }

            ////////////////////////////////////////////////
            // Derive from current codebase exec
            //china x86
            //china.x86\bin\db2nmpcfg.exe
            //_DB2Path = china.x86
            ///////////////////////////////////////////////
            try
            {
                // The file path is wrapped in DirectoryInfo only to walk up parents: for
                // "X\bin\db2nmpcfg.exe", Parent is "X\bin" and Parent.Parent is "X", which is
                // accepted if "X\bin\db2level.exe" exists.
                System.IO.DirectoryInfo di1 = new DirectoryInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                System.IO.DirectoryInfo di2 = di1.Parent.Parent;

                if ( di2.Exists )
                {                                        
                    String sqlliblevel = di2.FullName + System.IO.Path.DirectorySeparatorChar + "bin" + System.IO.Path.DirectorySeparatorChar + "db2level.exe" ;
                    if ( System.IO.File.Exists(sqlliblevel) )
                    {
                        Log("DB2PATH found via current codebase");
                        _DB2Path = di2.FullName;
                        return _DB2Path;
                    }

                }
            }
            catch ( Exception se )
            {
                // A failure while probing is only logged, so the method falls through to the final
                // check below.
                Log(se.ToString());
                Log("Let's try again");
            }

            ////////////////////////////////////////////////
            // Last ditch?
            ///////////////////////////////////////////////
            if ( _DB2Path == String.Empty )
            {
                // Reaching this point with no path means every source failed; ProgramExit prints
                // the hint text listing the ways to supply the path.
                Log("Unable to get DB2PATH");
                ProgramExit(EXITRC.EXIT_UNABLE_TO_GET_DB2PATH);
            }


            return _DB2Path;
        }

        /// <summary>
        /// Maintains the add entries under system.data/DbProviderFactories in the 2.0 file. It
        /// first removes the entries it may have written before, then adds the generic and, for a
        /// real level, the level-specific factory entries. On unregister, a missing section is left
        /// missing. Any exception ends the process with the factory exit code.
        /// </summary>
        private void SupportFactoryInMachineConfig(XmlDocument configDoc, string provLevel, bool bRegister)
        {            
            Log("_______________________________________________________");
            Log("SupportFactoryInMachineConfig( provLevel = " + provLevel + " bRegister = " + bRegister + ")");
            Log("_______________________________________________________");
            
            try
            {

                //<system.data>
                //  <DbProviderFactories>
                //      <add name="IBM DB2 Data Provider" invariant="IBM.Data.DB2" description="IBM DB2 Data Provider for .NET Framework 2.0" type="IBM.Data.DB2.DB2Factory, IBM.Data.DB2, Version=9.1.0.0, Culture=neutral, PublicKeyToken=7c307b91aa13d208" >
                //  </DbProviderFactories>
                //</system.data>


                StringBuilder typeName9DB2 = new StringBuilder(110);
                typeName9DB2.Append("IBM.Data.DB2.DB2Factory, ");
                typeName9DB2.Append("IBM.Data.DB2");
                typeName9DB2.Append(", Version=");
                typeName9DB2.Append("9.0.0.2");
                typeName9DB2.Append(", Culture=neutral, PublicKeyToken=");
                typeName9DB2.Append("7c307b91aa13d208");
                string strongName9DB2 = typeName9DB2.ToString();


                StringBuilder typeName9IFX = new StringBuilder(110);
                typeName9IFX.Append("IBM.Data.Informix.IfxFactory, ");
                typeName9IFX.Append("IBM.Data.Informix");
                typeName9IFX.Append(", Version=");
                typeName9IFX.Append("9.0.0.2");
                typeName9IFX.Append(", Culture=neutral, PublicKeyToken=");
                typeName9IFX.Append("7c307b91aa13d208");
                string strongName9IFX = typeName9IFX.ToString();

                string invariantDB2 = "IBM.Data.DB2" ;
                string invariantIFX = "IBM.Data.Informix" ;

                string description = "IBM DB2 .NET Data Provider" ;
                string IFXdescription = "IBM Informix .NET Data Provider" ;
                string description20 = "IBM DB2 Data Provider for .NET Framework 2.0" ;
                string IFXdescription20 = "IBM Informix Data Provider for .NET Framework 2.0" ;

                string sProvSpecificIdentityName = BuildProviderSpecificIdentityName(invariantDB2, provLevel);
                string sIFXProvSpecificIdentityName = BuildProviderSpecificIdentityName(invariantIFX, provLevel);
                string sProvSpecificVersion = BuildProviderSpecificVersion20(provLevel);
                string sIFXProvSpecificVersion = BuildProviderSpecificVersion20(provLevel);

                string provSpecificDescription = "IBM DB2 .NET Data Provider " + provLevel;
                string IFXSpecificDescription = "IBM Informix .NET Data Provider " + provLevel;
                string provSpecificDescription20 = "IBM DB2 Data Provider " + provLevel + " for .NET Framework 2.0";
                string IFXSpecificDescription20 = "IBM Informix Data Provider " + provLevel + " for .NET Framework 2.0";

                // "IBM.Data.DB2.DB2Factory, IBM.Data.DB2, Version=9.4.0.0, Culture=neutral, PublicKeyToken=7c307b91aa13d208" 
                string typeNameSpecific = "IBM.Data.DB2.DB2Factory, " + sProvSpecificIdentityName + ", Version=" + sProvSpecificVersion + ", Culture=neutral, PublicKeyToken=7c307b91aa13d208";
                string typeNameIFXSpecific = "IBM.Data.Informix.IfxFactory, " + sIFXProvSpecificIdentityName + ", Version=" + sIFXProvSpecificVersion + ", Culture=neutral, PublicKeyToken=7c307b91aa13d208";

                XmlElement configurationElem = configDoc.DocumentElement;
                XmlElement systemDataElem = null;

                XmlNodeList nl = configurationElem.ChildNodes;
                for (int i=0; i < nl.Count; i++ )
                {
                    XmlElement xmlElem = nl[i] as XmlElement; 
                    if (xmlElem != null )
                    {
                        if ( xmlElem.Name.Trim().ToLower() == "system.data" )
                        {
                            systemDataElem = xmlElem;
                            break;
                        }
                    }
                }

                //create
                if ( systemDataElem == null )
                {  
                    if ( bRegister == false )
                        return;

                    systemDataElem = configDoc.CreateElement("system.data");       
                    configurationElem.AppendChild(systemDataElem);
                }

                XmlElement dbProviderFactoriesElem = null;
                nl = systemDataElem.ChildNodes;
                for (int i=0; i < nl.Count; i++ )
                {
                    XmlElement xmlElem = nl[i] as XmlElement; 
                    if (xmlElem != null )
                    {
                        if ( xmlElem.LocalName.Trim().ToLower() == "dbproviderfactories" )
                        {
                            dbProviderFactoriesElem = xmlElem;
                            break;
                        }
                    }
                }

                //create
                if ( dbProviderFactoriesElem == null )
                {                      
                    if ( bRegister == false )
                        return;

                    dbProviderFactoriesElem = configDoc.CreateElement("DbProviderFactories"); 
                    systemDataElem.AppendChild(dbProviderFactoriesElem);
                }



                /////////////////////////////
                //cleanup
                /////////////////////////////                
                if ( _bUninstallAll )
                    RemoveAllProviderFactorySupport(dbProviderFactoriesElem);
                else
                {                    
                    // Undoing only a migration keeps the generic and level-specific DB2-named
                    // factories; they are still removed when registering, since they are re-added
                    // below.
                    if ( !_bOnlyMigrateIDS || bRegister == true )
                       RemoveProviderFactorySupport(dbProviderFactoriesElem, invariantDB2, "9.0.0.2");                
                    RemoveProviderFactorySupport(dbProviderFactoriesElem, invariantIFX, "9.0.0.2");                
                    if ( _bMigrateIDS ) RemoveProviderFactorySupport(dbProviderFactoriesElem, invariantIFX, "3.0.0.2");                

                    if ( !_bOnlyMigrateIDS || bRegister == true )
                    {
                        RemoveProviderFactorySupport(dbProviderFactoriesElem, sProvSpecificIdentityName, provLevel);
                        RemoveProviderFactorySupport(dbProviderFactoriesElem, sIFXProvSpecificIdentityName, provLevel);
                    }


                    if ( _bOnlyMigrateIDS && bRegister == false )
                    {
                        typeName9IFX.Length = 0;
                        typeName9IFX.Append("IBM.Data.Informix.IfxFactory, ");
                        typeName9IFX.Append("IBM.Data.Informix");
                        typeName9IFX.Append(", Version=");
                        typeName9IFX.Append("3.0.0.2");
                        typeName9IFX.Append(", Culture=neutral, PublicKeyToken=");
                        typeName9IFX.Append("7c307b91aa13d208");
                        string strongName3IFX = typeName9IFX.ToString();
                
                        AddProviderFactorySupportElement(configDoc, dbProviderFactoriesElem, IFXdescription, 
                                                invariantIFX, IFXdescription20, strongName3IFX);
                    }

                    /////////////////////////////
                    //add
                    /////////////////////////////                
                    if ( bRegister )
                    {
                        AddProviderFactorySupportElement(configDoc, dbProviderFactoriesElem, description, 
                                                invariantDB2, description20, typeName9DB2.ToString());
                        if ( _bMigrateIDS ) AddProviderFactorySupportElement(configDoc, dbProviderFactoriesElem, IFXdescription, 
                                                invariantIFX, IFXdescription20, strongName9IFX);

                        if ( !_bOnlyMigrateIDS )
                        {
                            // Level "none" gets the generic factories only; otherwise both
                            // level-specific factories are added with the invariant and type built
                            // above.
                            if ( bRegister == true && !provLevel.Equals("none") )
                            {
                                AddProviderFactorySupportElement(configDoc, dbProviderFactoriesElem, 
                                                        provSpecificDescription, sProvSpecificIdentityName, 
                                                        provSpecificDescription20, typeNameSpecific);

                                AddProviderFactorySupportElement(configDoc, dbProviderFactoriesElem, 
                                                        IFXSpecificDescription, sIFXProvSpecificIdentityName, 
                                                        IFXSpecificDescription20, typeNameIFXSpecific);
                            }
                        }

                    }
                }
            }
            catch ( Exception e )
            {
                Log(e.ToString());
                ProgramExit(EXITRC.EXIT_SUPPORT_FACTORIES_FAILED);   
            }


        }

        private void RemoveAllProviderFactorySupport( XmlElement dbProviderFactoriesElem )
        {
            Log("Removing all provider factories from DbProviderFactories");

            XmlNodeList providers = dbProviderFactoriesElem.ChildNodes;
            if ( providers == null )
                return;

            while ( true )
            {
                bool bFound = false;
                for ( int i=0; i < providers.Count; i++ )
                {
                    XmlElement provider = providers[i] as XmlElement;
                    if ( provider != null )
                    {
                        if ( provider.LocalName.Trim().ToLower() == "add" )
                        {
                            string invariant = GetAttributeNonCaseSensitive(provider, "invariant");
                            string type = GetAttributeNonCaseSensitive(provider, "type");
                            if ( invariant != null )
                            {       
                                invariant = invariant.Trim().ToLower();
                                if ( invariant.StartsWith("IBM.Data.DB2".ToLower()) )
                                {
                                    bFound = true;
                                    Log("Removing DbProviderFactory for " + invariant );
                                    dbProviderFactoriesElem.RemoveChild(providers[i]);
                                    break;
                                }
                                else if ( invariant ==  "IBM.Data.Informix".ToLower() && type.IndexOf("Version=9.0.0.2") != -1 )
                                {
                                    bFound = true;
                                    Log("Removing DbProviderFactory for " + invariant + type);
                                    dbProviderFactoriesElem.RemoveChild(providers[i]);
                                    break;                                   
                                }
                                else if ( invariant.StartsWith("IBM.Data.Informix".ToLower()  + ".9") )
                                { 
                                    bFound = true;
                                    Log("Removing DbProviderFactory for " + invariant + type);
                                    dbProviderFactoriesElem.RemoveChild(providers[i]);
                                    break;
                                }

                            }
                        }
                    }
                }
                if (!bFound)
                    break;
            }

        }

        private void RemoveProviderFactorySupport( XmlElement dbProviderFactoriesElem, string invariant, string version )
        {
            Log("Removing provider factory support for " + invariant);

            XmlNodeList providers = dbProviderFactoriesElem.ChildNodes;
            for ( int i=0; i < providers.Count; i++ )
            {
                XmlElement provider = providers[i] as XmlElement; 
                if (provider != null )
                {
                    if ( provider.LocalName.Trim().ToLower()  ==  "add" )
                    {
                        string machInvariant = GetAttributeNonCaseSensitive(provider, "invariant");
                        string machVersion = GetAttributeNonCaseSensitive(provider, "type");

                        //Is it the provider?
                        if ( machInvariant == invariant && machVersion.IndexOf("Version=" + version) != -1)
                        {
                            Log("Found factory: ");
                            Log(provider.OuterXml, true);
                            dbProviderFactoriesElem.RemoveChild(providers[i]);                      
                            i--;
                            Log("Node removed.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends one add element unconditionally; callers run the removal helpers first so that
        /// the entry is not duplicated.
        /// </summary>
        private void AddProviderFactorySupportElement(XmlDocument configDoc, XmlElement dbProviderFactoriesElem, string displayName, string invariant, string description, string strongName )
        {
            //<add name="IBM DB2 Data Provider" invariant="IBMDB2SAC" description="IBM DB2 Data Provider for .NET Framework 2.0" type="IBM.Data.DB2.DB2Factory, IBM.Data.DB2, Version=91.0.0.0, Culture=neutral, PublicKeyToken=7c307b91aa13d208"/>
            XmlElement addElem = configDoc.CreateElement("add");            
            addElem.SetAttribute("name", displayName);
            addElem.SetAttribute("invariant", invariant);
            addElem.SetAttribute("description", description);
            addElem.SetAttribute("type", strongName);
                        
            dbProviderFactoriesElem.AppendChild(addElem);   
            Log("Appended factory node: ");
            Log(addElem.OuterXml,true);
            
        }

        /// <summary>
        /// Joins the provider name and the level with a dot: "&lt;name&gt;" and "9.1.0" give
        /// "&lt;name&gt;.9.1.0"; the DLL name below adds ".dll".
        /// </summary>
        private string BuildProviderSpecificIdentityName(string provName, string provLevel)
        {
            return provName + "." + provLevel;
        }
        private string BuildProviderSpecificDLLName(string provName, string provLevel)
        {
            return BuildProviderSpecificIdentityName(provName, provLevel) + ".dll";
        }
        /// <summary>
        /// Appends ".1" to the level; provName is accepted but not used.
        /// </summary>
        private string BuildProviderSpecificVersion11(string provName, string provLevel)
        {
            return provLevel + ".1";
        }
        private string BuildProviderSpecificVersion20(string provLevel)
        {
            return provLevel + ".2";
        }

        private void Log(string msg)
        {
            Log(msg, false);
        }
        /// <summary>
        /// Writes to the console unless silent, and to the log file when one is open. With bXmlData
        /// set, the text is split at each '&gt;' and the '&gt;' is put back, one tag per line:
        /// "&lt;a&gt;&lt;b/&gt;&lt;/a&gt;" prints "&lt;a&gt;", "&lt;b/&gt;", "&lt;/a&gt;" and then
        /// a blank line.
        /// </summary>
        private void Log(string msg, bool bXmlData)
        {
            /////////////////////////////////////////////////
            // Writ eto Console?
            /////////////////////////////////////////////////
            if ( !_bSilent )
            {
                if ( ! bXmlData )
                    Console.WriteLine(msg);
                else
                {
                    string[] ss = msg.Split('>');
                    foreach ( string s in ss )
                        if ( s.Trim() != "" )
                            Console.WriteLine(s + ">");
                    Console.WriteLine();
                }
            }



            /////////////////////////////////////////////////
            // Writ eto file?
            /////////////////////////////////////////////////
            if ( _LogWriter == null )
                return;

            if ( ! bXmlData )
                _LogWriter.WriteLine(msg );           
            else
            {
                string[] ss = msg.Split('>');
                foreach ( string s in ss )
                    if ( s.Trim() != "" )
                        _LogWriter.WriteLine(s + ">");
                _LogWriter.WriteLine();
            }

        }

        /// <summary>
        /// The one exit point for errors and usage. Unless -silent was given, it prints the numeric
        /// code, its name and the help text; the usage code prints none of these. It then flushes
        /// and closes the log, ignoring failures, and ends the process with that code.
        /// </summary>
        private void ProgramExit(EXITRC exitCode)
        {
            if ( !_bSilentSpecifiedExplictly && exitCode != EXITRC.EXIT_DISPLAYED_USAGE )
            {
                System.Console.WriteLine("Program exited with error code {0} [{1}]", (int)exitCode, exitCode);
                System.Console.WriteLine( ExitCodeMessage(exitCode) );
            }
            if (_LogWriter != null)
            {
                try
                {
                    _LogWriter.Flush();
                    _LogWriter.Close();
                }
                catch (Exception)
                {
                }
            }
            System.Environment.Exit((int)exitCode);
        }

        /// <summary>
        /// Builds the help text for a code; codes without a case, including the usage code, get
        /// only the closing note about -verbose, which every message ends with.
        /// </summary>
        private string ExitCodeMessage(EXITRC exitCode)
        {
            StringBuilder sb = new StringBuilder();
            string s = System.Environment.NewLine;
            switch (exitCode)
            {
                case EXITRC.EXIT_UNABLE_TO_OPEN_MACHINE_CONFIG:
                    sb.Append("Unable to open MACHINE.CONFIG file." + s);
                    sb.Append("Please ensure no other program is using MACHINE.CONFIG." + s);
                    break;
                case EXITRC.EXIT_UNABLE_TO_SAVE_MACHINE_CONFIG:
                    sb.Append("Unable to save MACHINE.CONFIG file." + s);
                    sb.Append("Please ensure no other program is using MACHINE.CONFIG." + s);
                    break;
                case EXITRC.EXIT_INCORRECT_CLR_VERSION:
                    sb.Append("Incorrect CLR version." + s);
                    break;
                case EXITRC.EXIT_DISPLAYED_USAGE:
                    break;
                case EXITRC.EXIT_UNABLE_TO_GET_ENV_VAR:
                    sb.Append("Unable to get environment variable." + s);
                    break;
                case EXITRC.EXIT_UNABLE_TO_GET_DB2PATH:
                    sb.Append("Unable to get DB2PATH." + s);
                    sb.Append("Re-run program with -db2path specified, or ");
                    sb.Append("run inside a DB2 Command Window, or ");
                    sb.Append("set DB2PATH to the location of DB2." + s);
                    break;
                case EXITRC.EXIT_UNABLE_TO_VERIFY_CLR:
                    sb.Append("Unable to verify CLR version" + s);
                    break;
                case EXITRC.EXIT_UNABLE_TO_REMOVE_PROVIDER_FROM_GAC:
                    sb.Append("Unable to remove provider from GAC." + s);
                    break;
                case EXITRC.EXIT_UNABLE_TO_LOCATE_WINDIR:
                    sb.Append("Unable to locate the Windows directory.");
                    sb.Append("Set the environment variable SYSTEMROOT to the windows location");
                    sb.Append("For example: set SYSTEMROOT=C:\\WINDOWS");
                    break;
                case EXITRC.EXIT_SUPPORT_FACTORIES_FAILED:
                    sb.Append("Failed to add DB2ProviderFactory support to MACHINE.CONFIG." + s);
                    break;
                case EXITRC.REGISTRY_SECURITY_EXCEPTION:
                    sb.Append("Unable to read from registry because of security constraints");
                    sb.Append("Grant registry permissions to this assembly or ");
                    sb.Append("run with a user that has more privileges");
                    break;
                case EXITRC.EXIT_UNKNOWN_ERROR:
                    sb.Append("Unknown error occurred." + s);
                    break;
                default:
                    break;
            }

            sb.Append(s + "NOTE: Re-running program with the -verbose option will show more detail." + s);

            return sb.ToString();
        }

        /// <summary>
        /// Usage always ends the process through ProgramExit with the usage code, so code after a
        /// DisplayUsage call never runs.
        /// </summary>
        private void DisplayUsage()
        {
            string s = System.Environment.NewLine;
              Console.WriteLine(
                     " db2nmpcfg [options]         " + s +
                     "                             " + s +
                     " options:                    " + s +
                     "   -level  <LEVEL>     (Mandatory) Specifies the level of the provider. (ex: 9.1.0 or 9.1.1, etc,  or all) " + s +
                     "   -db2path <DB2DIR>   (Recommended.  Needed for non-default install) Specifies the location of the SQLLIB. (ex: \"C:\\program files\\ibm\\sqllib\").  " + s +
                     "                        This directory MUST exist. " + s +
                     "   -register           (Default) Registers the provider." + s +
                     "   -unregister          Unregisters the provider for the given level." + s +
                     "   -migratev8           Adds redirection for v8.1 providers to v9.1 providers. " + s +
                     "   -migrateids          Adds redirection for IDS.NET providers to IDS .NET common provider " + s +
                     "   -unmigrateids        (No other options allowed) Removes redirection for IDS.NET providers to IDS .NET common provider " + s +
                     "   -silent              Silent mode. " + s +
                     "   -v[erbose]           Verbose mode. " + s +
                     "   -logfile <LOGFILE>   Specifies the file to log the outputs." + s +
                     "   -onlynetf20          Only config the 2.0 provider (ie. update only v2.0 machine.config) " + s +
                     "   -info                Displays current configuration. " + s +
                     "   -?|help              Displays this usage text." + s +
                     " " + s +
                     " " + s +
                     "Examples: " + s +
                     "  1. Register the 9.1.0 (GA specific) level of the provider specifying " + s +
                     "     the DB2PATH and do v8 migration: " + s +
                     "                                      " + s +
                     "      db2nmpcfg -register -level 9.1.0 -db2path \"c:\\program files\\ibm\\sqllib\" -migratev8 " + s +
                     "                                                                           " + s +
                     "  2. Unregister the 9.1.0 (GA specific) level of the provider: " + s +
                     "                                                               " + s +
                     "      db2nmpcfg -unregister -level 9.1.0                       " + s +
                     "                                                               " + s +
                     "  3. Unregister all providers (used when uninstalling all DB2 from the system) " + s +
                     "                                                               " + s +
                     "      db2nmpcfg -unregister -level all                         " + s +
                     "                                                               "
                     );
            Console.WriteLine();
            ProgramExit(EXITRC.EXIT_DISPLAYED_USAGE);

        }

        /// <summary>
        /// Reads the options into the fields, validates -level, opens the log file and checks
        /// -db2path. Any problem shows usage or ends the process. An unexpected exception is logged
        /// and rethrown to Main.
        /// </summary>
        private void ProcessArgs(string[] rgArgs)
        {
            string arg = String.Empty;
            string sLogFile = String.Empty;
            string aDB2Path = String.Empty;
            // This message is lost: _bSilent is still true and no log file is open yet.
            Log("Process command line arguments");
            try
            {
                for (int i = 0; i < rgArgs.Length; i++)
                    if (rgArgs[i].StartsWith("-", StringComparison.InvariantCulture))
                    {
                        // Options match by prefix after lower-casing, so branch order decides the
                        // outcome. "-register" is tested before "-unregister", "-log" and
                        // "-logfile" both reach the log branch, "-v" and "-verbose" hit the v
                        // branch, and anything starting with "h" shows help.
                        arg = rgArgs[i].Substring(1).ToLower();
                        if (arg.StartsWith("register", StringComparison.InvariantCulture))
                        {
                            _bRegister = true;
                        }
                        else if (arg.StartsWith("unregister", StringComparison.InvariantCulture))
                        {
                            _bRegister = false;
                        }
                        else if (arg.StartsWith("nosave", StringComparison.InvariantCulture))
                        {
                            _bSave = false;
                        }
                        else if (arg.StartsWith("level", StringComparison.InvariantCulture))
                        {
                            // The value is the next argument. A missing one throws an index
                            // exception, which is caught here and shown as usage.
                            try
                            {
                                string fpl = rgArgs[i + 1];
                                if (fpl != null)
                                {
                                    _FPLevel = fpl;
                                    i++;
                                }
                            }
                            catch ( Exception )
                            {
                                Log(arg + " needs to be followed by the provider level.");
                                DisplayUsage();
                            }
                        }
                        else if (arg.StartsWith("migratev8", StringComparison.InvariantCulture))
                        {
                            _bMigrateV8 = true;
                        }
                        else if (arg.StartsWith("onlynetf20", StringComparison.InvariantCulture))
                        {
                            _bConfig20Only = true;
                        }
                        else if (arg.StartsWith("migrateids", StringComparison.InvariantCulture))
                        {
                            _bMigrateIDS = true;
                        }
                        else if (arg.StartsWith("unmigrateids", StringComparison.InvariantCulture))
                        {
                            _bRegister = false;
                            _bMigrateIDS = true;
                            // Sets unregister and IDS migration; with no -level, the validation
                            // below then turns on only-migrate mode.
                            if (rgArgs.Length > 1)
                            {
                                Console.WriteLine("ERROR: -unmigrateids is not compatible with any other options");
                                Console.WriteLine();    
                                DisplayUsage();
                            }
                        }
                        else if (arg.StartsWith("silent", StringComparison.InvariantCulture))
                        {
                            // Silent mode: console output stays off, and validation problems below
                            // are only logged instead of ending the process with usage.
                            _bSilent = true;
                            _bSilentSpecifiedExplictly = true;
                        }
                        else if (arg.StartsWith("v", StringComparison.InvariantCulture))
                        {
                            _bSilent = false;
                        }
                        else if (arg.StartsWith("db2path", StringComparison.InvariantCulture))
                        {
                            try
                            {
                                string dp = rgArgs[i + 1];
                                if (dp != null)
                                {
                                    i++;
                                    aDB2Path = dp;
                                }
                            }
                            catch (Exception)
                            {
                                Log(arg + " needs to be followed by the location of the SQLLIB");
                                DisplayUsage();
                            }
                        }
                        else if (arg.StartsWith("info", StringComparison.InvariantCulture))
                        {
                            _bSilent = false;
                            _bDisplayInfo = true;
                            _bRegister = false;
                        }
                        else if (arg.StartsWith("log", StringComparison.InvariantCulture))
                        {
                            // The value is taken from the next argument, which is then skipped;
                            // the file is opened only after validation.
                            string pv = rgArgs[i + 1];
                            if (pv != null)
                            {
                                sLogFile = pv;
                                i++;
                            }
                        }

                        else if (arg.StartsWith("break", StringComparison.InvariantCulture))
                        {
                            // Stops in an attached debugger at this point during parsing.
                            System.Diagnostics.Debugger.Break();
                        }

                        else if (arg.StartsWith("?", StringComparison.InvariantCulture) || arg.StartsWith("h", StringComparison.InvariantCulture))
                        {
                            DisplayUsage();
                        }
                        else
                            DisplayUsage();
                    }
                    else
                        DisplayUsage();
            }
            catch (Exception e)
            {
                Log(e.ToString());
                throw e;
            }
            // -info skips level validation because it edits nothing.
            if (!_bDisplayInfo)
            {

                if (_FPLevel == null || _FPLevel == String.Empty)
                {
                    // No level: with a migrate option this becomes only-migrate mode. With
                    // -silent, the problem is only logged and the run goes on with an empty level;
                    // otherwise usage ends the process.
                    if (_bMigrateIDS)
                        _bOnlyMigrateIDS = true;
                    else if (_bSilentSpecifiedExplictly == true)
                        Log("The mandatory argument, -level, was not specified");
                    else
                    {
                        System.Console.WriteLine("ERROR: The mandatory argument, -level, was not specified");
                        System.Console.WriteLine();
                        DisplayUsage();
                    }
                }
                else
                {
                    _FPLevel = _FPLevel.Trim();
                    // Any level starting with "all" is accepted only with -unregister, where it
                    // sets _bUninstallAll.
                    if (_FPLevel.ToLower().StartsWith("all"))
                    {
                        if (_bRegister == false)
                            _bUninstallAll = true;
                        else if (_bSilentSpecifiedExplictly == true)
                            Log("The level 'ALL' specified is only valid when used with -unregister");
                        else
                        {
                            System.Console.WriteLine("ERROR: The level 'ALL' specified is only valid when used with -unregister");
                            System.Console.WriteLine();
                            DisplayUsage();
                        }
                    }
                    else if (!_FPLevel.ToLower().StartsWith("none"))
                    {
                        //verify format (eg: 9.1.0) by counting number of periods
                        int i = 0;
                        int iChangeCount = 0;
                        while (i < _FPLevel.Length)
                        {
                            if (_FPLevel[i] == '.')
                                iChangeCount++;
                            i++;
                        }
                        if (iChangeCount != 2)
                        {
                            if ( _bSilentSpecifiedExplictly == true )
                                Log("The level specified is not a valid release level (eg. 9.1.0)");
                            else
                            {
                                System.Console.WriteLine("ERROR: The level specified is not a valid release level (eg. 9.1.0)");
                                System.Console.WriteLine();
                                DisplayUsage();
                            }
                        }
                    }
                }
            }

            // The file is created or overwritten, and every later Log line is written to it.
            if (sLogFile != null && sLogFile != String.Empty)
            {
                try
                {
                    _LogWriter = new StreamWriter(sLogFile);
                    _LogWriter.AutoFlush = true;
                    _LogWriter.WriteLine("Start " + DateTime.Now);
                }
                catch (Exception e)
                {
                    Log(e.ToString());
                    ProgramExit(EXITRC.EXIT_UNABLE_TO_WRITE_TO_LOGILE);
                }
            }


            // -db2path is checked only when registering; a path that does not exist ends the
            // process rather than falling back to GetDB2Path.
            if (_bRegister)
            {
                //set db2path if user specified
                if (aDB2Path != null && aDB2Path != String.Empty)
                {
                    DirectoryInfo di = new DirectoryInfo(aDB2Path);
                    if (di.Exists)
                        _DB2Path = aDB2Path;
                    else
                    {
                        Log("The DB2PATH specified, " + aDB2Path + ", does not exist");
                        ProgramExit(EXITRC.EXIT_INVALID_DB2PATH_SPECIFIED);
                    }
                }
            }

        }



    }


}
