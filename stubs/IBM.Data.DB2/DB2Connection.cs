/*
 * Stand-in for the DB2 .NET provider's connection, command, reader and factory: they hand the
 * work to Npgsql on the stand-in server (stubs/server), with only the members testconn calls.
 */
using System;
using System.Data;
using System.Data.Common;
using IBM.Data.StandIn;
using Npgsql;

namespace IBM.Data.DB2
{
	public sealed class DB2Connection
	{
		private readonly String connStr;
		private NpgsqlConnection conn;

		public DB2Connection( String connectionString)
		{
			connStr = connectionString;
		}

		public void Open()
		{
			conn = StandInServer.Open( connStr);
		}

		/// <summary>The server type the database reports, such as DB2/LINUXX8664 or AS.</summary>
		public String ServerType
		{
			get { return StandInServer.ServerType( conn); }
		}

		public String ServerVersion
		{
			get { return conn.ServerVersion; }
		}

		public DB2Command CreateCommand()
		{
			return new DB2Command( conn);
		}

		public DataTable GetSchema( String collectionName)
		{
			return conn.GetSchema( collectionName);
		}
	}

	public sealed class DB2Command
	{
		/// <summary>Every statement runs through the CLI package, which -bind puts in NULLID.</summary>
		internal const String CLI_PACKAGE = "DB2CLIPK";
		private readonly NpgsqlConnection conn;

		internal DB2Command( NpgsqlConnection connection)
		{
			conn = connection;
		}

		public String CommandText { get; set; }

		public DB2DataReader ExecuteReader()
		{
			using ( NpgsqlCommand check = new NpgsqlCommand( "SELECT count(*) FROM nullid.packages WHERE pkgname = @pkg", conn))
			{
				check.Parameters.AddWithValue( "pkg", CLI_PACKAGE);
				if ( Convert.ToInt64( check.ExecuteScalar()) == 0)
					throw new NpgsqlException( "SQL0805N Package \"NULLID." + CLI_PACKAGE + "\" was not found. SQLSTATE=51002");
			}
			NpgsqlCommand cmd = new NpgsqlCommand( CommandText, conn);
			return new DB2DataReader( cmd.ExecuteReader());
		}
	}

	public sealed class DB2DataReader
	{
		private readonly NpgsqlDataReader reader;

		internal DB2DataReader( NpgsqlDataReader npgsqlReader)
		{
			reader = npgsqlReader;
		}

		public void Close()
		{
			reader.Close();
		}
	}

	public sealed class DB2Factory : DbProviderFactory
	{
		/// <summary>The field DbProviderFactories looks for on a registered factory type.</summary>
		public static readonly DB2Factory Instance = new DB2Factory();
	}

	public static class DB2MetaDataCollectionNames
	{
		public const String Tables = "Tables";
	}
}
