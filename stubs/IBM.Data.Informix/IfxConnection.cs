/*
 * Stand-in for the Informix .NET provider: connection, command, reader, factory and pool class
 * with only the members testconn calls, handing the work to Npgsql on the stand-in server
 * (stubs/server). The connection is a DbConnection, since the factory hands it out.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using IBM.Data.StandIn;
using Npgsql;

namespace IBM.Data.Informix
{
	public sealed class IfxConnection : DbConnection
	{
		private NpgsqlConnection conn = new NpgsqlConnection();

		public IfxConnection()
		{
		}

		public IfxConnection( String connectionString)
		{
			ConnectionString = connectionString;
		}

		public override String ConnectionString { get; set; }

		/// <summary>Checks the connection string's keywords without connecting.</summary>
		public void InternalOperation1()
		{
			StandInServer.ToNpgsql( ConnectionString);
		}

		public override void Open()
		{
			conn = StandInServer.Open( ConnectionString);
		}

		/// <summary>The server type the database reports, such as IDS/UNIX64.</summary>
		public String ServerType
		{
			get { return StandInServer.ServerType( conn); }
		}

		public override String ServerVersion
		{
			get { return conn.ServerVersion; }
		}

		public new IfxCommand CreateCommand()
		{
			return new IfxCommand( conn);
		}

		public override DataTable GetSchema( String collectionName)
		{
			return conn.GetSchema( collectionName);
		}

		public override String Database
		{
			get { return conn.Database; }
		}

		public override String DataSource
		{
			get { return conn.DataSource; }
		}

		public override ConnectionState State
		{
			get { return conn.State; }
		}

		public override void Close()
		{
			conn.Close();
		}

		public override void ChangeDatabase( String databaseName)
		{
			conn.ChangeDatabase( databaseName);
		}

		protected override DbTransaction BeginDbTransaction( IsolationLevel isolationLevel)
		{
			return conn.BeginTransaction( isolationLevel);
		}

		protected override DbCommand CreateDbCommand()
		{
			return conn.CreateCommand();
		}
	}

	public sealed class IfxCommand
	{
		private readonly NpgsqlConnection conn;

		internal IfxCommand( NpgsqlConnection connection)
		{
			conn = connection;
		}

		public String CommandText { get; set; }

		public IfxDataReader ExecuteReader()
		{
			NpgsqlCommand cmd = new NpgsqlCommand( CommandText, conn);
			return new IfxDataReader( cmd.ExecuteReader());
		}
	}

	public sealed class IfxDataReader
	{
		private readonly NpgsqlDataReader reader;

		internal IfxDataReader( NpgsqlDataReader npgsqlReader)
		{
			reader = npgsqlReader;
		}

		public void Close()
		{
			reader.Close();
		}
	}

	public sealed class IfxFactory : DbProviderFactory
	{
		/// <summary>The field DbProviderFactories looks for on a registered factory type.</summary>
		public static readonly IfxFactory Instance = new IfxFactory();

		public override DbConnection CreateConnection()
		{
			return new IfxConnection();
		}
	}

	public static class IfxMetaDataCollectionNames
	{
		public const String Tables = "Tables";
	}

	public sealed class IfxConnPool
	{
		[Flags]
		public enum IFX_PROV_FUNC
		{
			None = 0,
			Pooling = 1,
			Factories = 2,
			SchemaFunctions = 4,
			DistributedTransactions = 8
		}

		public IfxConnPool()
		{
		}

		/// <summary>What this provider supports: all of it, through Npgsql.</summary>
		public static IFX_PROV_FUNC GetProvFunc()
		{
			return IFX_PROV_FUNC.Pooling | IFX_PROV_FUNC.Factories | IFX_PROV_FUNC.SchemaFunctions | IFX_PROV_FUNC.DistributedTransactions;
		}

		/// <summary>The build string, read from this assembly's informational version.</summary>
		public static String InternalOperation9()
		{
			return typeof( IfxConnPool).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
		}
	}
}
