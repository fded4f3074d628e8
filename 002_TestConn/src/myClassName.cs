/*
 * Runs a numbered series of diagnostic steps against a database provider, with all state held in
 * static fields. Main hands the arguments to ProcessArgs, which either performs a one-shot action
 * (discover, enumerate, bind or ASP tips) and returns 1, or sets flags and the connection string.
 * RunSteps then calls PrintVersionInfo, Connect, SelectFromTable and GetSchemaTable in that order,
 * with optional XA and ASP steps after them. Connect must run before the later steps because it
 * opens the shared connection and fills currentServerInfo, which they read. bIDS selects the
 * Informix classes over the DB2 classes in every step, and stepNum lets maxStep end the run early.
 */
using System;
using System.Collections;
using System.IO;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Data.Common;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Policy;
using System.Security.Permissions;
using IBM.Data.DB2;
using IBM.Data.Informix;
using Microsoft.Win32;
using System.Text.RegularExpressions;
namespace TestConn
{
	public class myClassName
	{
		/// <summary>
		/// Number printed in each step header; every step post-increments it, so after step N has
		/// run it holds N+1.
		/// </summary>
		private static int						stepNum = 1;
		/// <summary>
		/// Last step to run; -1, and likewise 0, means no limit because RunSteps checks only for
		/// values above zero.
		/// </summary>
		private static int						maxStep = -1;
		/// <summary>
		/// When set by -nocatch, exceptions from the steps and from assembly loading are not
		/// caught, so they escape Main with the runtime's full unhandled-exception output.
		/// </summary>
		private static bool						bNocatch = false;
		/// <summary>
		/// Selects the Informix connection, command and reader fields instead of the DB2 ones in
		/// Connect, SelectFromTable, GetSchemaTable and PrintVersionInfo.
		/// </summary>
		private static bool						bIDS = false;
		private static bool						bIDSOld = false;
		private static bool						bDTC = false;
		private static bool						bASP = false;
		private static String					connStr = null;
		/// <summary>
		/// Combined with ".2" to form the assembly version in LoadDB2; the default yields
		/// Version=9.0.0.2.
		/// </summary>
		private static String					szVersion = "9.0.0";
		/// <summary>
		/// Empty unless -specific is given, in which case it becomes "." plus the version and is
		/// appended to the assembly name.
		/// </summary>
		private static String					szSpecific = "";
		/// <summary>
		/// Filled by Connect from the open connection; SelectFromTable, GetSchemaTable and RunSteps
		/// read its server type, table name and bind file, so they depend on Connect having
		/// succeeded.
		/// </summary>
		private static ServerInfo				currentServerInfo = null;

		/// <summary>
		/// The connection opened in Connect stays open in this field so the later steps can create
		/// commands and call GetSchema on it.
		/// </summary>
		private static DB2Connection			conn;
		private static IfxConnection			iconn;
		private static DB2Command				cmd;
		private static IfxCommand				icmd;
		private static DB2DataReader			dr;
		private static IfxDataReader			idr;
		private static DataTable				dt;

		[STAThread]
		private static int Main(string[] args)
		{
			// Exit code convention: 0 passed, 1 a one-shot argument action finished (prints
			// neither verdict), any other value failed.
			int rc = 0;
			bool bArgsOk = true;

			try
			{
				rc = ProcessArgs( args);
				// A nonzero code from ProcessArgs, including 1 after a one-shot action, skips
				// RunSteps entirely.
				if ( rc != 0) bArgsOk = false;
			}
			catch (Exception exc)
			{
				Console.WriteLine( exc.ToString());
				rc = -1;
			}
			if ( bArgsOk)
			{
				// With -nocatch the steps run unguarded so the debugger or runtime sees the
				// original exception.
				if ( bNocatch)
				{
					rc = RunSteps();
				}
				else
				{
					try
					{
						rc = RunSteps();
					}
					catch (Exception exc)
					{
						Console.WriteLine( exc.ToString());
						rc = -1;
					}
				}
			}

			if ( rc == 0)
			{
				Console.WriteLine( "\n\nTest passed.");
			}
			else
				if ( rc != 1)
			{
				Console.WriteLine( "\n\nTest failed.");
			}
			return rc;
		}
		private static int RunSteps()
		{
			// Each step is timed separately by resetting dtBegin before it and printing the
			// seconds afterwards.
			DateTime	dtBegin = DateTime.Now;
			DateTime	dtEnd;
			TimeSpan	span;
			int			rc = 0;

			rc = PrintVersionInfo();
			// Any nonzero code stops the sequence, so a failed step never feeds a broken state
			// into the next.
			if ( rc != 0) return rc;

			dtEnd = DateTime.Now;
			span = dtEnd.Subtract( dtBegin);
			Console.WriteLine( "        Elapsed: " + span.TotalSeconds);

			// if we are stopping at a certain step, bail
			if ( ( maxStep > 0) && ( stepNum > maxStep)) return rc;

			dtBegin = DateTime.Now;
			rc = Connect();
			if ( rc != 0) return rc;
			dtEnd = DateTime.Now;
			span = dtEnd.Subtract( dtBegin);
			Console.WriteLine( "        Elapsed: " + span.TotalSeconds);
			// if we are stopping at a certain step, bail
			if ( ( maxStep > 0) && ( stepNum > maxStep)) return rc;

			dtBegin = DateTime.Now;
			rc = SelectFromTable();
			if ( rc != 0) return rc;
			dtEnd = DateTime.Now;
			span = dtEnd.Subtract( dtBegin);
			Console.WriteLine( "        Elapsed: " + span.TotalSeconds);
			// if we are stopping at a certain step, bail
			if ( ( maxStep > 0) && ( stepNum > maxStep)) return rc;

			// VM and VSE servers skip the GetSchema step; currentServerInfo is non-null here only
			// because Connect returned 0.
			if ( currentServerInfo.serverType != "VM" && currentServerInfo.serverType != "VSE")
			{
				dtBegin = DateTime.Now;
				rc = GetSchemaTable();
				if ( rc != 0) return rc;
				dtEnd = DateTime.Now;
				span = dtEnd.Subtract( dtBegin);
				Console.WriteLine( "        Elapsed: " + span.TotalSeconds);
				// if we are stopping at a certain step, bail
				if ( ( maxStep > 0) && ( stepNum > maxStep)) return rc;
			}
			else
			{
				Console.WriteLine( "\n\nSkipping schema functions for this server");
			}

			// The XA step runs only with -dtc and reuses the same connection string through a
			// separate SubCOM object.
			if ( bDTC == true)
			{
				dtBegin = DateTime.Now;
				rc = RunCOM();
				if ( rc != 0) return rc;
				dtEnd = DateTime.Now;
				span = dtEnd.Subtract( dtBegin);
				Console.WriteLine( "        Elapsed: " + span.TotalSeconds);
			}
			// Reached only when bASP is set and the arguments did not already end the run.
			if ( bASP == true)
			{
				rc = RunASP();
				if ( rc != 0) return rc;
			}

			return rc;
		}

		#region COM
		//
		// get the XA connection string
		//
		internal static int RunCOM()
		{
			int		rc	= 0;
			// Passes the shared connection string to SubCOM.Open and returns its code unchanged,
			// so any nonzero result ends RunSteps.
			Console.WriteLine( "\nStep " + stepNum++ + ": Creating XA connection");
			SubCOM sub = new SubCOM();
			rc = sub.Open( connStr);
			return rc;
		}// end connect
		#endregion COM

		//
		// parse the command line arguments
		//
		internal static int ProcessArgs( String[] args)
		{
			int rc = 0;
			String arg;
			String szDBName;
			String szBndFile;
			String szHost;
			String szPort;
			String szUID;
			String szPWD;
			// With no arguments at all, rc is -1 and the loop below never runs.
			if ( args.Length == 0)
			{
				Console.WriteLine( "Pass the connection string as an argument. If working with Visual Studio Tools, the connection string can be found in the 'Advanced Properties' tab of DB2Connection");
				rc = -1;
			}

			// The loop stops as soon as rc becomes nonzero, so arguments after a one-shot action
			// or an error are ignored.
			for ( int argsIdx = 0; argsIdx < args.Length && rc == 0; argsIdx++)
			{
				arg = args[argsIdx];
				if ( arg.Equals( "-discover"))
				{
					Discover();
					// Discovery needs no connection string, and rc 1 stops further parsing and
					// makes Main skip RunSteps.
					rc = 1;
				}
				else
					if ( arg.Equals( "-enumeratelocaldbs") || arg.Equals( "-enumlocaldbs"))
				{
					if ( connStr != null)
					{
						Console.WriteLine( "connection string not valid for local db enum");
						rc = -1;
					}
					else
					{
						EnumerateDBs( false);
						rc = 1;
					}
				}
				else
					if ( arg.Equals( "-enumerateremotedbs") || arg.Equals( "-enumremotedbs"))
				{
					// The remote listing relies on the connection string appearing earlier on the
					// command line; EnumerateDBs(false) then takes the remote branch because
					// connStr is set.
					if ( connStr != null)
					{
						EnumerateDBs( false);
						rc = 1;
					}
					else
					{
						Console.WriteLine( "connection string needs to be specified for remote dbs");
						rc = -1;
					}
				}
				else
					if ( arg.Equals( "-enumeratedbs") || arg.Equals( "-enumdbs"))
				{
					// With bDefault true, EnumerateDBs calls GetDataSources(false) and does not
					// use any connection string.
					EnumerateDBs( true);
					rc = 1;
				}
				else
					if ( arg.Equals( "-nocatch"))
				{
					Console.WriteLine( "skipping try / catch");
					bNocatch = true;
				}
				else
					if ( arg.Equals( "-dtc"))
				{
					Console.WriteLine( "adding MSDTC step");
					bDTC = true;
				}
				else
					if ( arg.Equals( "-asp"))
				{
					Console.WriteLine( "printing ASP.NET tips");
					bASP = true;
					RunASP();
					rc = 1;
				}
				else
					if ( arg.Equals( "-ids"))
				{
					Console.WriteLine( "using IBM.Data.Informix provider");
					bIDS = true;
				}
				else
					if ( arg.Equals( "-u2"))
				{
					// Changes no setting; the DB2 provider is already used whenever bIDS is false.
					Console.WriteLine( "using IBM.Data.DB2 provider for U2 Data Server");
				}
				else
					if ( arg.Equals( "-idsold"))
				{
					Console.WriteLine( "using SQLI IBM.Data.Informix provider");
					bIDSOld = true;
					bIDS = true;
				}
				else
					if ( arg.Equals( "-specific"))
				{
					szVersion = args[argsIdx + 1];
					szSpecific = "." + szVersion;
					argsIdx++;
				}
				else
					if ( arg.Equals( "-maxstep"))
				{
					// Int32.Parse throws on text that is not a number, and Main's catch then
					// prints it.
					maxStep = Int32.Parse( args[argsIdx + 1]);
					Console.WriteLine( "max step " + maxStep);
					argsIdx++;
				}
				else
					if ( arg.Equals( "-bind"))
				{
					// The count checked is the total argument count, so -bind must be the first
					// argument, followed by either two or six values.
					if ( ( args.Length != 7) && ( args.Length != 3))
					{
						Console.WriteLine( "-bind usage:");
						Console.WriteLine( "\t-bind <dbname> <bndFile> [<host> <port> <UID> <PWD>]");
						rc = -1;
					}
					else
					{
						szDBName = args[argsIdx + 1];
						szBndFile = args[argsIdx + 2];
						szHost = null;
						szPort = null;
						szUID = null;
						szPWD = null;
						if ( 3 < args.Length)
						{
							szHost = args[argsIdx + 3];
							szPort = args[argsIdx + 4];
							szUID = args[argsIdx + 5];
							szPWD = args[argsIdx + 6];
							// Together with the += 2 below, the seven-argument form moves argsIdx
							// from 0 to 6, so the loop ends after the bind.
							argsIdx = argsIdx + 4;
						}
						argsIdx = argsIdx + 2;
						try
						{
							DB2ConnPool.InternalOperation16( szDBName,
													szBndFile,
													szHost,
													szPort,
													szUID,
													szPWD);
							// A successful bind returns 1, so Main prints neither passed nor
							// failed.
							rc = 1;
						}
						catch ( Exception exc)
						{
							Console.WriteLine( "Bind Failed with this exception:\n");
							Console.WriteLine( exc.ToString());
							rc = -1;
						}
					}
				}
				else
					if ( connStr == null)
				{
					// The first argument that is not a known flag is taken as the connection
					// string; any later one is an error.
					connStr = arg;
				}
				else
				{
					Console.WriteLine( "ERROR unknown arg " + arg + ", conn string already set as " + connStr);
					rc = -1;
				}
			}
			return rc;
		}// end process args

		//
		// print the version info
		//
		#region print version 
		internal static int PrintVersionInfo()
		{
			int rc = 0;
			Console.WriteLine( "\nStep " + stepNum++ + ": Printing version info");

			Console.WriteLine( "\t.NET Framework version: " +
								Environment.Version.ToString());
			// Without -nocatch, a load failure is turned into rc -1 and an explanation instead of
			// an unhandled exception.
			if ( bNocatch)
			{
				if ( !bIDS)
					LoadDB2();
				else
					LoadIDS();
			}
			else
			{
				try
				{
					if ( !bIDS)
						LoadDB2();
					else
						LoadIDS();
				}
				catch ( Exception exc )
				{
					rc = -1;
					// A "was not found" message points to an assembly that could not be located,
					// so the user is told how to get the full loader output.
					if ( exc.Message.IndexOf( "was not found") != -1)
					{
						Console.WriteLine( "\nUnable to load assembly error");
						Console.WriteLine( "To get extra output, try running with the -nocatch flag\n");
					}
					Console.WriteLine( "\t" + exc.ToString());
				}
			}
			return rc;
		}

		internal static void LoadDB2()
		{
			int major = 0;
			int minor = 0;
			int fix = 0;
			// Loads the provider by its full strong name, so only the exact version built from
			// szVersion satisfies the load.
			Assembly ass = Assembly.Load( "IBM.Data.DB2" + szSpecific + ", Version=" + szVersion + ".2, Culture=neutral, PublicKeyToken=7c307b91aa13d208");
            Console.WriteLine( "\tDB2 .NET provider version: " + ass.GetName().Version);

			System.Diagnostics.FileVersionInfo fileInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo( ass.Location);
			Console.WriteLine( "\tDB2 .NET file version: " + fileInfo.FileVersion);
			// The provider's file version parts are kept to compare with the tools assembly
			// further down.
			major = fileInfo.FileMajorPart;
			minor = fileInfo.FileMinorPart;
			fix = fileInfo.FileBuildPart;
			
			DB2ConnPool pool = new DB2ConnPool();

			// The capability flags and build string are printed as returned, for comparison
			// against a known-good setup.
			DB2ConnPool.DB2_PROV_FUNC func = DB2ConnPool.GetProvFunc();
			Console.WriteLine( "\tCapability bits: " + func);

			String buildStr = DB2ConnPool.InternalOperation9();
			Console.WriteLine( "\tBuild: " + buildStr);
			try
			{
				// GetFactory resolves the invariant name through the registered provider
				// factories, so this checks the registration and not only the assembly.
				DbProviderFactory factory = DbProviderFactories.GetFactory( "IBM.Data.DB2");
				if(factory is DB2Factory)
				{
					Console.WriteLine( "\tFactory for invariant name IBM.Data.DB2 verified");
				}
				else
					Console.WriteLine( "\tERROR - Factory lookup failed");
			}
			catch (Exception e)
			{
				Console.WriteLine( "\tERROR - DB2.NET Factory lookup failed - exception");
				Console.WriteLine( "\t   " + e.ToString());
			}
			try
			{
				DbProviderFactory factory = DbProviderFactories.GetFactory( "IBM.Data.Informix");
				if( factory is IfxFactory)
				{
					Console.WriteLine( "\tFactory for invariant name IBM.Data.Informix verified");
					try
					{
						// If this call on a connection created by the factory throws, the
						// factory's Informix provider is reported as not the common one.
						IfxConnection ifxconn = (IfxConnection) factory.CreateConnection();
						ifxconn.ConnectionString = "database=foo";
						ifxconn.InternalOperation1();
						Console.WriteLine( "\t   IDS.NET from DbFactory is Common IDS.NET");
					}
					catch ( Exception)
					{
						Console.WriteLine( "\t   IDS.NET from DbFactory does not appear to be COmmon IDS.NET");
					}
				}
				else
					Console.WriteLine( "\tERROR - Factory lookup failed");
			}
			catch (Exception e)
			{
				Console.WriteLine( "\tERROR - IDS.NET Factory lookup failed - exception");
				Console.WriteLine( "\t   " + e.ToString());
			}
			try
			{
				
				// The tools assembly is loaded at a fixed version regardless of -specific.
				Assembly vsass = Assembly.Load("IBM.Data.Tools.Extension.Common, Version=9.1.0.0, Culture=neutral, PublicKeyToken=7c307b91aa13d208");
				Console.WriteLine( "\tVSAI assembly version: " + vsass.GetName().Version); 
				System.Diagnostics.FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo( vsass.Location);
				Console.WriteLine( "\tVSAI file version: " + fileVersionInfo.FileVersion);
				// Any difference in major, minor or build part is reported; for example file 9.1.2
				// against provider 9.1.0 differs in the build part and prints the error.
				if ( ( major != fileVersionInfo.FileMajorPart) || 
					 ( minor != fileVersionInfo.FileMinorPart) || 
					 ( fix != fileVersionInfo.FileBuildPart))
				{
					Console.WriteLine( "\t   ERROR - VSAI file version different from DB2 .NET provider");
				}
			}
			catch ( Exception e)
			{
				// The exception type distinguishes an assembly that exists but cannot be loaded
				// from one that is absent.
				if( (e is System.IO.FileLoadException))
				{
					Console.WriteLine("VSAI might be installed, but is not configured properly");
				}
				else
					if ( (e is System.IO.FileNotFoundException) )
				{
					Console.WriteLine("VSAI is not installed properly");
				}
				else
					Console.WriteLine(e.ToString());
			}
		}

		internal static void LoadIDS()
		{
		    // The -idsold path loads a different assembly version and does not query capability
		    // bits or the build string.
		    if( !( bIDSOld))
		    {
				Assembly ass = Assembly.Load( "IBM.Data.Informix, Version=9.0.0.2, Culture=neutral, PublicKeyToken=7c307b91aa13d208");
				Console.WriteLine( "\tIDS .NET provider version: " + ass.GetName().Version);
				Console.WriteLine( "\tIDS .NET file version: " +
					System.Diagnostics.FileVersionInfo.GetVersionInfo( ass.Location).FileVersion);

				IfxConnPool pool = new IfxConnPool();
				IfxConnPool.IFX_PROV_FUNC func = IfxConnPool.GetProvFunc();
				Console.WriteLine( "\tCapability bits: " + func);
				String buildStr = IfxConnPool.InternalOperation9();
				Console.WriteLine( "\tBuild: " + buildStr);
    		}
			else
			{
				Assembly ass = Assembly.Load( "IBM.Data.Informix, Version=3.0.0.2, Culture=neutral, PublicKeyToken=7c307b91aa13d208");
				Console.WriteLine( "\tIDS .NET provider version: " + ass.GetName().Version);
			}

			// The factory check runs for both Informix paths; its failure is only printed and
			// never changes rc.
			try
			{
				DbProviderFactory factory = DbProviderFactories.GetFactory( "IBM.Data.Informix");
				if( factory is IfxFactory)
				{
					Console.WriteLine( "\tFactory for invariant name IBM.Data.Informix verified");
				}
				else
					Console.WriteLine( "\tERROR - Factory lookup failed");
			}
			catch (Exception e)
			{
				Console.WriteLine( "\tERROR - Factory lookup failed - exception");
				Console.WriteLine( "\t   " + e.ToString());
			}
		}

		#endregion print version

		#region discovery
		//
		// show the available db2 instances
		//
		internal static void Discover()
		{
			Console.WriteLine( "Running discover ...");
			int		count = 0;
			ArrayList servers;
			// Each returned entry is treated as a DB2EnumInstance; a null Server is printed as
			// LocalHost.
			servers = DB2Enumerator.InternalOperation3(0);
			foreach ( DB2Enumerator.DB2EnumInstance info in servers)
			{
				count++;
				// print the instance
				Console.Write( info.InstanceName + "\t");
				// print the server
				if ( null == info.Server)
				{
					Console.WriteLine( "LocalHost");
				}
				else
				{
					Console.WriteLine( info.Server);
				}
			}

			// count exists only to report an empty result, since the loop prints nothing in that
			// case.
			if ( count == 0)
			{
				Console.WriteLine( "   no instances found");
			}
		}

		internal static void EnumerateDBs( Boolean bDefault)
		{
			Boolean				bEnumLocalDBs = false;
			Boolean				bEnumRemoteDBs = false;
			String				szConnStr = null;
			DB2DataSourceEnumerator instance = DB2DataSourceEnumerator.Instance;
			DataTable			dataTable;
			DataRow				row;

			// Three modes: bDefault true calls GetDataSources(false); bDefault false with a
			// connection string lists databases through that string; bDefault false without one
			// calls GetDataSources(true).
			if ( !bDefault)
			{
				if ( connStr != null)
				{
					bEnumRemoteDBs = true;
					szConnStr = connStr;
					Console.WriteLine( "Enumerating dbs on " + szConnStr + ":");
				}
				else
				{
					bEnumLocalDBs = true;
					Console.WriteLine( "Enumerating local dbs:");
				}
			}
			else
			{
				Console.WriteLine( "Enumerating dbs:");
			}
		
			try
			{
				if ( bEnumRemoteDBs)
				{
					dataTable = instance.GetDataSources( szConnStr, null, null, null);
				}
				else
				{
					dataTable = instance.GetDataSources( bEnumLocalDBs);
				}
			}
			catch ( Exception exc)
			{
				// On failure the exception is printed and nothing is listed, so the "no databases
				// found" line does not appear.
				Console.WriteLine( exc.ToString());
				return;
			}
			// Each row prints alias, name, location, server name and service separated by tabs,
			// with DBNull shown as "Null" so the columns stay aligned.
			foreach ( Object rowObj in dataTable.Rows )
			{
				row = (DataRow) rowObj;

				if ( row[DB2DataSourceEnumerator.DATASOURCE_DBALIAS] is DBNull)
					Console.Write( "Null\t");
				else
					Console.Write( row[DB2DataSourceEnumerator.DATASOURCE_DBALIAS] + "\t");

				if ( row[DB2DataSourceEnumerator.DATASOURCE_DBNAME] is DBNull)
					Console.Write( "Null\t");
				else
					Console.Write( row[DB2DataSourceEnumerator.DATASOURCE_DBNAME] + "\t");

				if ( row[DB2DataSourceEnumerator.DATASOURCE_DBLOCATION] is DBNull)
					Console.Write( "Null\t");
				else
					Console.Write( row[DB2DataSourceEnumerator.DATASOURCE_DBLOCATION] + "\t");

				if ( row[DB2DataSourceEnumerator.DATASOURCE_SERVERNAME] is DBNull)
					Console.Write( "Null\t");
				else
					Console.Write( row[DB2DataSourceEnumerator.DATASOURCE_SERVERNAME] + "\t");

				if ( row[DB2DataSourceEnumerator.DATASOURCE_SERVICE] is DBNull)
					Console.WriteLine( "Null");
				else
					Console.WriteLine( row[DB2DataSourceEnumerator.DATASOURCE_SERVICE]);
			}
			if ( 0 == dataTable.Rows.Count)
				Console.WriteLine( "   no databases found");
		}
		#endregion discovery

		#region connect and select
		//
		// get the connection string
		//
		internal static int Connect()
		{
			// These patterns are used only to explain an "Invalid argument" failure; (?in:) makes
			// them case-insensitive without numbered groups, and each matches a keyword, optional
			// spaces, "=" and a value up to the next semicolon.
			String		szServerRegEx = "(?in:(?<a>\\s*server\\s*=)(?<b>[^;]*);?)";
			String		szDBRegEx = "(?in:(?<a>\\s*database\\s*=)(?<b>[^;]*);?)";
			String		szUIDRegEx1 = "(?in:(?<a>\\s*user id\\s*=)(?<b>[^;]*);?)";
			String		szUIDRegEx2 = "(?in:(?<a>\\s*userid\\s*=)(?<b>[^;]*);?)";
			String		szPWDRegEx = "(?in:(?<a>\\s*password\\s*=)(?<b>[^;]*);?)";
			Regex		reSrvr= new Regex(szServerRegEx);
			Regex		reDB = new Regex(szDBRegEx);
			Regex		reUID = new Regex(szUIDRegEx1);
			Regex		reUserID = new Regex(szUIDRegEx2);
			Regex		rePWD = new Regex(szPWDRegEx);
			int			rc = 0;

			Console.WriteLine( "\nStep " + stepNum++ + ": Connecting using \"" + connStr + "\"");
			try
			{
				if ( bIDS)
				{
					iconn = new IfxConnection( connStr);
					iconn.Open();
					// The type and version reported by the open connection decide the table name,
					// bind file and query form that later steps use.
					currentServerInfo = ServerInfo.GetServerInfo( iconn.ServerType, iconn.ServerVersion);
				}
				else
				{
					conn = new DB2Connection( connStr);
					conn.Open();
					currentServerInfo = ServerInfo.GetServerInfo( conn.ServerType, conn.ServerVersion);
				}
				Console.WriteLine( "\tServer type and version: " + currentServerInfo.serverType + " " + currentServerInfo.serverVersion);
			}
			catch (Exception exc)
			{
				// Messages are tested in order and only the first match prints hints; any failure
				// sets rc to -1.
				if ( exc.Message.IndexOf( "Invalid argument") != -1)
				{
					Console.WriteLine( "Invalid Argument Exception:");
					if ( !reSrvr.IsMatch(connStr))
						Console.WriteLine("\tServer keyword likely missing.");
					if ( !reDB.IsMatch(connStr))
						Console.WriteLine("\tDatabase keyword likely missing.");
					// Both spellings are accepted, so "UID=x" matches neither pattern and the
					// USERID hint is printed even though the string contains a user id.
					if ( !reUID.IsMatch(connStr) && !(reUserID.IsMatch(connStr)))
						Console.WriteLine("\tUSERID keyword likely missing.");
					if ( !rePWD.IsMatch(connStr))
						Console.WriteLine("\tPassword keyword likely missing.");
					Console.WriteLine( "\tConnection string should be of the type 'Database=db2db; Server=mymachine:60000; User ID=db2user; Password=xxxxxxxx");
				}
				else if ( exc.Message.IndexOf( "30081") != -1)
				{
					Console.WriteLine( "\nUnable to open socket to server:\n");
					Console.WriteLine( exc.Message);
					Console.WriteLine( "\nSome things to consider:");
					Console.WriteLine( "- is the port number correctly specified");
					Console.WriteLine( "  50000 is the default for LUW servers");
					Console.WriteLine( "    svcename dbm cfg parm for LUW servers");
					Console.WriteLine( "  446 is the only port for iSeries servers, default for zSeries");
					Console.WriteLine( "- for a LUW server, is the TCPIP listener started");
					Console.WriteLine( "  db2set DB2COMM=TCPIP, db2stop / db2start");
				}
				else if ( exc.Message.IndexOf( "30082") != -1)
				{
					Console.WriteLine( "\nServer located, but security error:\n");
					Console.WriteLine( exc.Message);
					Console.WriteLine( "\nSome things to consider:");
					Console.WriteLine( "- is the userid / password combination correct");
					Console.WriteLine( "- for a LUW server, is the authentication set");
					Console.WriteLine( "  typically this is authentcation server");
				}
				else
				{
					Console.WriteLine( "\t" + exc.Message);
				}
				rc = -1;
			}

			return rc;
		}// end connect

		internal static int SelectFromTable()
		{
			int rc = 0;
			Console.WriteLine( "\nStep " + stepNum++ +
				": Selecting rows from " +
				currentServerInfo.systableName +
				" to validate existance of packages");

			try
			{
				if ( bIDS)
				{
					icmd = iconn.CreateCommand();
					// The query reads the server-specific table from currentServerInfo; the reader
					// is closed at once because only the successful execution matters.
					icmd.CommandText = "SELECT * FROM " +
						currentServerInfo.systableName;

					// Only server types outside this list get the row-limiting clause; for "IDS"
					// the statement stays a plain SELECT *.
					if ( currentServerInfo.serverType != "VM" &&
						 currentServerInfo.serverType != "VSE" &&
						 currentServerInfo.serverType != "IDS" &&
						 currentServerInfo.serverType != "UNIVERSE" &&
						 currentServerInfo.serverType != "UNIDATA")
					{
						icmd.CommandText += " FETCH FIRST 5 rows only";
					}

					Console.WriteLine( "   " + icmd.CommandText);
					idr = icmd.ExecuteReader();
					idr.Close();
				}
				else
				{
					cmd = conn.CreateCommand();
					cmd.CommandText = "SELECT * FROM " +
						currentServerInfo.systableName;

					if ( currentServerInfo.serverType != "VM" &&
						 currentServerInfo.serverType != "VSE" &&
						 currentServerInfo.serverType != "IDS" &&
						 currentServerInfo.serverType != "UNIVERSE" &&
						 currentServerInfo.serverType != "UNIDATA")
					{
						cmd.CommandText += " FETCH FIRST 5 rows only";
					}
					Console.WriteLine( "   " + cmd.CommandText);
					dr = cmd.ExecuteReader();
					dr.Close();
				}
			}
			catch (Exception exc)
			{
				rc = -1;
				Console.WriteLine( exc.ToString());
				// Only a message naming both "Package" and "NULLID" prints the bind instructions,
				// built from the server's bind file name.
				if ( exc.Message.IndexOf( "Package") != -1 &&
					 exc.Message.IndexOf( "NULLID") != -1)
				{
					Console.WriteLine( "Packages not bound. To resolve the problem, try the following:");
					Console.WriteLine( "\t testconn -bind <dbname> @" + currentServerInfo.bndFile + " <host> <port> <UID> <PWD>");
					Console.WriteLine( "or try:");
					Console.WriteLine( "\topen a db2 command window (db2cmd)");
					Console.WriteLine( "\tconnect to the server (this may involve catalog node, catalog database)");
					Console.WriteLine( "\t   catalog tcpip node remnode remote <remote ip or address> server 446");
					Console.WriteLine( "\t   catalog dcs database remdb as <remote db name>");
					Console.WriteLine( "\t   catalog database remdb as remdb at node remnode authentication DCS");
					Console.WriteLine( "\tcd %db2path%\\bnd");
					Console.WriteLine( "\tdb2 bind @" + currentServerInfo.bndFile + " sqlerror continue grant public");
					Console.WriteLine( "\tdb2 commit");
					Console.WriteLine( "\tdb2 disconnect all");
				}
			}

			return rc;
		}// end selectFromTable
		#endregion connect and select

		#region schema
		//
		// try getting the schema
		//
		internal static int GetSchemaTable()
		{
			int rc = 0;
			Console.WriteLine( "\nStep " + stepNum++ + ": Calling GetSchema for tables to validate existance of schema functions");

			try
			{
				if ( bIDS)
				{
                    // The returned table is stored in dt but not inspected; the step passes if the
                    // call does not throw.
                    dt = iconn.GetSchema(IfxMetaDataCollectionNames.Tables);
				}
				else
				{
					dt = conn.GetSchema( DB2MetaDataCollectionNames.Tables);
				}

			}
			catch ( Exception exc)
			{
				rc = -1;
				Console.WriteLine( exc.ToString());
				// A message containing 444 or 204 is treated as missing schema routines, and the
				// advice printed depends on whether the provider reported "AS".
				if ( ( exc.Message.IndexOf( "444") != -1) ||
					  ( exc.Message.IndexOf( "204") != -1))
				{
					Console.WriteLine( "\nSchema routines or a component of them are missing");
					if ( currentServerInfo.serverTypeReportedByProvider == "AS")
					{
						Console.WriteLine( "For iSeries, the following PTFs are required:");
						Console.WriteLine( "\tV5R1 - SI08452, SI07944");
						Console.WriteLine( "\tV5R2 - SI08451, SI08479, SI08478, SI07989 ");
					}
					else
					{
						Console.WriteLine( "\tContact your system support staff");
					}
				}
			}

			return rc;
		}
		#endregion schema
		//
		// asp.net tips
		//
		#region asp.net
		internal static int RunASP()
		{
			// Prints fixed text and always returns 0, so it never stops RunSteps.
			int rc = 0;
			Console.WriteLine( "\nHere is a series of ASP.NET debuggng tips:");
			Console.WriteLine( "   SQL1224N received when an ASP.NET application attempts to connect");
			Console.WriteLine( "      Add the ASP.NET userid (usually ASPNET) to the DB2USERS group");
			Console.WriteLine( "   SQL30082N received when an ASP.NET application attempts to connect");
			Console.WriteLine( "      Start the DB2 Security Service");
			Console.WriteLine( "   Type initializer for DB2Connection threw an exception about registry access");
			Console.WriteLine( "   within the SOAP Protocol");
			Console.WriteLine( "      This is a MS issue and doing the following may assist");
			Console.WriteLine( "         Run regedit and locate the key");
			Console.WriteLine( "         HKLM\\SYSTEM\\CurrentControlSet\\Services\\Eventlog\\Application");
			Console.WriteLine( "         Add a new key under Application with a name of TEST");
			Console.WriteLine( "   For IIS versions < 6 this MS article may fix some permission problems:");
			Console.WriteLine( "   http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dnnetsec/html/SecNetHT01.asp?frame=true");
			Console.WriteLine( "\n   If the above do not work, check the event log for additional details");
			return rc;
		}
		#endregion

		#region registry helper
		// The key is opened read-only so that it also works where write access
		// to the registry is not permitted, e.g. in an ASP environment
		internal static String GetRegistryValue(String subKey, String keyName)
		{
			RegistryKey rootKey = Registry.LocalMachine;
			RegistryKey key = null;
			String	value = null;
			String fullKeyName = rootKey.Name + @"\" + subKey;

			// The read assertion lets this code read HKLM below subKey even when its callers lack
			// that permission; it lasts only until RevertAssert.
			RegistryPermission rp = new RegistryPermission(RegistryPermissionAccess.Read, fullKeyName);
			rp.Assert();
			try
			{
				key = rootKey.OpenSubKey(subKey); // Only Read permission requiired

				if(key != null)
				{
					// Returns null when the key or the value is missing; a value stored as a
					// non-string type makes this cast throw.
					value = (String)key.GetValue(keyName);
				}
			}
			finally
			{
				// Closing the key and reverting in finally keeps neither from outlasting this
				// call, even when the read throws.
				if ( key != null) key.Close();
				CodeAccessPermission.RevertAssert();
			}
			return value;
		}

		internal static String[] GetRegistryKeys(String subKey)
		{
			RegistryKey rootKey = Registry.LocalMachine;
			RegistryKey key = null;
			String fullKeyName = rootKey.Name + @"\" + subKey;

			String[]	list = null;
			RegistryPermission rp = new RegistryPermission(RegistryPermissionAccess.Read, fullKeyName);
			rp.Assert();
			try
			{
				key = rootKey.OpenSubKey(subKey); // Only Read permission requiired

				if(key != null)
				{
					// Returns null, not an empty array, when the key does not exist.
					list = key.GetSubKeyNames();
					key.Close();
				}
			}
			finally
			{
				CodeAccessPermission.RevertAssert();
			}

			return list;
		}
		#endregion
	}
}
