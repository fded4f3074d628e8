/*
 * Stand-in code shared by the IBM.Data.DB2 and IBM.Data.Informix stand-ins (compiled into both):
 * it turns their connection strings into Npgsql's and opens the connection on the stand-in
 * server, a PostgreSQL server (stubs/server), reporting failures with the codes testconn reads.
 */
using System;
using System.Data.Common;
using System.Net.Sockets;
using Npgsql;

namespace IBM.Data.StandIn
{
	internal static class StandInServer
	{
		/// <summary>Port taken when Server names no port: the usual one of a LUW server.</summary>
		internal const int DEFAULT_PORT = 50000;

		/// <summary>
		/// Turns 'Database=db; Server=host:port; User ID=u; Password=p' (UID, USERID and PWD as
		/// well) into an Npgsql connection string; any other keyword is an invalid argument.
		/// </summary>
		internal static string ToNpgsql( String connStr)
		{
			DbConnectionStringBuilder given = new DbConnectionStringBuilder();
			NpgsqlConnectionStringBuilder npgsql = new NpgsqlConnectionStringBuilder();
			npgsql.Host = "localhost";
			npgsql.Port = DEFAULT_PORT;
			npgsql.Enlist = true;
			try
			{
				given.ConnectionString = connStr;
			}
			catch ( ArgumentException e)
			{
				throw new ArgumentException( "Invalid argument: " + e.Message, e);
			}
			foreach ( String key in given.Keys)
			{
				String value = Convert.ToString( given[key]);
				switch ( key.ToLowerInvariant())
				{
					case "database":
						npgsql.Database = value;
						break;
					case "server":
						int colon = value.LastIndexOf( ':');
						npgsql.Host = colon < 0 ? value : value.Substring( 0, colon);
						if ( colon >= 0) npgsql.Port = Int32.Parse( value.Substring( colon + 1));
						break;
					case "user id":
					case "userid":
					case "uid":
						npgsql.Username = value;
						break;
					case "password":
					case "pwd":
						npgsql.Password = value;
						break;
					default:
						throw new ArgumentException( "Invalid argument: unknown connection string keyword '" + key + "'");
				}
			}
			return npgsql.ConnectionString;
		}

		/// <summary>
		/// Opens a connection; a server that can't be reached fails with SQL30081N, a refused user
		/// or password with SQL30082N.
		/// </summary>
		internal static NpgsqlConnection Open( String connStr)
		{
			NpgsqlConnection conn = new NpgsqlConnection( ToNpgsql( connStr));
			try
			{
				conn.Open();
			}
			catch ( PostgresException e) when ( e.SqlState == "28P01" || e.SqlState == "28000")
			{
				throw new NpgsqlException( "SQL30082N Security processing failed: the user ID or password was not accepted. " + e.MessageText, e);
			}
			catch ( NpgsqlException e) when ( e.InnerException is SocketException || e.InnerException is TimeoutException)
			{
				throw new NpgsqlException( "SQL30081N A communication error has been detected: " + e.Message, e);
			}
			return conn;
		}

		/// <summary>The server type that the database reports (stubs/server/setup.sql sets it).</summary>
		internal static String ServerType( NpgsqlConnection conn)
		{
			using ( NpgsqlCommand cmd = new NpgsqlCommand( "SELECT current_setting('standin.server_type', true)", conn))
			{
				return Convert.ToString( cmd.ExecuteScalar());
			}
		}
	}
}
