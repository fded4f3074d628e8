/*
 * Stand-in for the DB2 .NET provider's discovery and database listing. The client's catalog is
 * one plain file, catalog.txt in the install folder that DB2PATH names, a line an entry:
 *   INSTANCE <name> [<server>]                 (no server: a local instance)
 *   DATABASE <alias> <name> [<server> <port>]  (no server: cataloged as local)
 * Blank lines and lines starting with # are skipped. A remote listing asks the server itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using IBM.Data.StandIn;
using Npgsql;

namespace IBM.Data.DB2
{
	internal static class DB2Catalog
	{
		/// <summary>The fields of each catalog line of the given kind; none without a catalog.</summary>
		internal static List<String[]> Entries( String kind)
		{
			List<String[]> entries = new List<String[]>();
			String db2Path = Environment.GetEnvironmentVariable( "DB2PATH");
			String file = db2Path == null ? null : Path.Combine( db2Path, "catalog.txt");
			if ( file == null || !File.Exists( file))
				return entries;
			foreach ( String line in File.ReadAllLines( file))
			{
				String[] fields = line.Split( new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if ( fields.Length > 1 && String.Equals( fields[0], kind, StringComparison.OrdinalIgnoreCase))
					entries.Add( fields);
			}
			return entries;
		}
	}

	public static class DB2Enumerator
	{
		public sealed class DB2EnumInstance
		{
			internal DB2EnumInstance( String instanceName, String server)
			{
				InstanceName = instanceName;
				Server = server;
			}

			public String InstanceName { get; private set; }

			/// <summary>The server of a remote instance; null for a local one.</summary>
			public String Server { get; private set; }
		}

		/// <summary>The instances the catalog lists, as DB2EnumInstance; the argument is unused.</summary>
		public static ArrayList InternalOperation3( int reserved)
		{
			ArrayList instances = new ArrayList();
			foreach ( String[] entry in DB2Catalog.Entries( "INSTANCE"))
				instances.Add( new DB2EnumInstance( entry[1], entry.Length > 2 ? entry[2] : null));
			return instances;
		}
	}

	public sealed class DB2DataSourceEnumerator
	{
		public const String DATASOURCE_DBALIAS = "DBALIAS";
		public const String DATASOURCE_DBNAME = "DBNAME";
		public const String DATASOURCE_DBLOCATION = "DBLOCATION";
		public const String DATASOURCE_SERVERNAME = "SERVERNAME";
		public const String DATASOURCE_SERVICE = "SERVICE";

		public static readonly DB2DataSourceEnumerator Instance = new DB2DataSourceEnumerator();

		private DB2DataSourceEnumerator()
		{
		}

		/// <summary>The cataloged databases: only those cataloged as local, or all of them.</summary>
		public DataTable GetDataSources( bool localOnly)
		{
			DataTable table = NewTable();
			foreach ( String[] db in DB2Catalog.Entries( "DATABASE"))
			{
				bool local = db.Length < 4;
				if ( local || !localOnly)
					table.Rows.Add( db[1], db.Length > 2 ? db[2] : null, local ? "LOCAL" : "REMOTE",
						local ? null : db[3], db.Length > 4 ? db[4] : null);
			}
			return table;
		}

		/// <summary>
		/// The databases of the server the connection string names. The other three arguments
		/// are not used by the stand-in; testconn passes null for them.
		/// </summary>
		public DataTable GetDataSources( String connectionString, String userId, String password, String server)
		{
			DataTable table = NewTable();
			using ( NpgsqlConnection conn = StandInServer.Open( connectionString))
			using ( NpgsqlCommand cmd = new NpgsqlCommand( "SELECT datname FROM pg_database WHERE datallowconn AND NOT datistemplate ORDER BY datname", conn))
			using ( NpgsqlDataReader reader = cmd.ExecuteReader())
			{
				while ( reader.Read())
					table.Rows.Add( null, reader.GetString( 0), "REMOTE", conn.Host, conn.Port.ToString());
			}
			return table;
		}

		private static DataTable NewTable()
		{
			DataTable table = new DataTable( "DataSources");
			foreach ( String column in new String[] { DATASOURCE_DBALIAS, DATASOURCE_DBNAME, DATASOURCE_DBLOCATION, DATASOURCE_SERVERNAME, DATASOURCE_SERVICE })
				table.Columns.Add( column, typeof( String));
			return table;
		}
	}
}
