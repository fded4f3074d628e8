/*
 * Stand-in for the DB2 .NET provider's pool class as testconn uses it: the capability bits, the
 * build string, and package binding into the NULLID collection of the stand-in server.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Reflection;
using IBM.Data.StandIn;
using Npgsql;

namespace IBM.Data.DB2
{
	public sealed class DB2ConnPool
	{
		[Flags]
		public enum DB2_PROV_FUNC
		{
			None = 0,
			Pooling = 1,
			Factories = 2,
			SchemaFunctions = 4,
			DistributedTransactions = 8
		}

		public DB2ConnPool()
		{
		}

		/// <summary>What this provider supports: all of it, through Npgsql.</summary>
		public static DB2_PROV_FUNC GetProvFunc()
		{
			return DB2_PROV_FUNC.Pooling | DB2_PROV_FUNC.Factories | DB2_PROV_FUNC.SchemaFunctions | DB2_PROV_FUNC.DistributedTransactions;
		}

		/// <summary>The build string, read from this assembly's informational version.</summary>
		public static String InternalOperation9()
		{
			return typeof( DB2ConnPool).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
		}

		/// <summary>
		/// Binds a .bnd file, or each one a list file names ("@file", names separated by '+'), as a
		/// package named after the file in the NULLID collection of the database. Without a host
		/// the database is reached on localhost at the default port as a local connection, whose
		/// user and password Npgsql takes from PGUSER and PGPASSWORD in the environment; they
		/// stand in for the logged-on user.
		/// </summary>
		public static void InternalOperation16( String dbName, String bndFile, String host, String port, String uid, String pwd)
		{
			DbConnectionStringBuilder connStr = new DbConnectionStringBuilder();
			connStr["Database"] = dbName;
			if ( host != null)
			{
				connStr["Server"] = host + ":" + port;
				connStr["User ID"] = uid;
				connStr["Password"] = pwd;
			}
			String[] bndFiles = { bndFile };
			if ( bndFile.StartsWith( "@"))
				bndFiles = File.ReadAllText( bndFile.Substring( 1)).Split( new char[] { '+', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

			using ( NpgsqlConnection conn = StandInServer.Open( connStr.ConnectionString))
			{
				foreach ( String file in bndFiles)
				{
					String package = Path.GetFileNameWithoutExtension( file).ToUpperInvariant();
					using ( NpgsqlCommand cmd = new NpgsqlCommand( "INSERT INTO nullid.packages (pkgname, bndfile) VALUES (@pkg, @file) " +
						"ON CONFLICT (pkgname) DO UPDATE SET bndfile = EXCLUDED.bndfile, bound = now()", conn))
					{
						cmd.Parameters.AddWithValue( "pkg", package);
						cmd.Parameters.AddWithValue( "file", file);
						cmd.ExecuteNonQuery();
					}
					Console.WriteLine( "Bound " + file + " as package NULLID." + package);
				}
			}
		}
	}
}
