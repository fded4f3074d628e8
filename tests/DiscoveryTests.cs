/*
 * Runs testconn's catalog listings (-discover, -enumlocaldbs, -enumdbs) against a catalog.txt
 * placed in a temporary DB2PATH folder, then runs -enumremotedbs and -bind against databases that
 * StandIn creates on the server. In these tests, listing and binding exit with 1, a passing
 * connection test with 0 and a failure with -1.
 */
namespace Tests;

public class DiscoveryTests
{
    /// <summary>testconn with DB2PATH at an install folder whose catalog.txt holds these lines.</summary>
    static (int Code, string Output) WithCatalog(string catalog, params string[] args)
    {
        // Each call gets its own new folder, so tests running in parallel don't share a catalog.
        var db2Path = Directory.CreateTempSubdirectory("sqllib").FullName;
        File.WriteAllText(Path.Combine(db2Path, "catalog.txt"), catalog);
        var run = StandIn.TestConnWith(new Dictionary<string, string> { ["DB2PATH"] = db2Path }, args);
        // Mono.Start waits for testconn to exit before it returns, so the program no longer uses
        // the folder when it is removed.
        Directory.Delete(db2Path, true);
        return run;
    }

    /// <summary>
    /// The raw literal strips indentation up to the closing quotes, so each line starts at column
    /// 0. INSTANCE lines give a name and an optional host. DATABASE lines give two names and, for a
    /// remote entry, a host and port.
    /// </summary>
    const string Catalog = """
        # the stand-in client's catalog
        INSTANCE DB2
        INSTANCE DB2REMOTE dbhost1
        DATABASE SAMPLE sample
        DATABASE TOOLSDB toolsdb
        DATABASE REMSAMP sample dbhost1 50000
        """;

    [Fact]
    public void Discover_ListsTheCatalogsInstances_OrNone()
    {
        var two = WithCatalog(Catalog, "-discover");
        Assert.Equal(1, two.Code);
        // An instance with no host is listed as LocalHost and one with a host keeps it, one
        // tab-separated line each, in catalog order.
        Assert.Contains("DB2\tLocalHost\nDB2REMOTE\tdbhost1\n", two.Output);

        // A catalog with databases but no INSTANCE line still exits with 1 and prints the empty
        // message.
        var none = WithCatalog("DATABASE SAMPLE sample\n", "-discover");
        Assert.Equal(1, none.Code);
        Assert.Contains("   no instances found", none.Output);
    }

    [Fact]
    public void EnumLocalDbsAndEnumDbs_ListTheCatalogsDatabases()
    {
        var local = WithCatalog(Catalog, "-enumlocaldbs");
        Assert.Equal(1, local.Code);
        Assert.Contains("Enumerating local dbs:\nSAMPLE\tsample\tLOCAL\tNull\tNull\nTOOLSDB\ttoolsdb\tLOCAL\tNull\tNull\n", local.Output);
        // REMSAMP is the only line with a host and port, and it is the one the local listing
        // leaves out.
        Assert.DoesNotContain("REMSAMP", local.Output);

        var all = WithCatalog(Catalog, "-enumdbs");
        Assert.Equal(1, all.Code);
        Assert.Contains("SAMPLE\tsample\tLOCAL\tNull\tNull\nTOOLSDB\ttoolsdb\tLOCAL\tNull\tNull\nREMSAMP\tsample\tREMOTE\tdbhost1\t50000\n", all.Output);
    }

    [Fact]
    public void EnumRemoteDbs_AsksTheServer_AndNeedsAConnectionString()
    {
        // TestConnTests uses the same names. StandIn.Database creates each name once per run, so
        // whichever test comes first makes them, with the same bind flags in both places.
        var luw = StandIn.Database("tc_luw", "DB2/LINUXX8664");
        var ids = StandIn.Database("tc_ids", "IDS/UNIX64", bind: false);
        var remote = StandIn.TestConn(StandIn.ConnStr(luw), "-enumremotedbs");
        Assert.Equal(1, remote.Code);
        // Server-listed entries carry Null in the first column and the database name in the
        // second. The unbound tc_ids is listed too.
        Assert.Contains($"Null\t{luw}\tREMOTE\tlocalhost\t{StandIn.Port}\n", remote.Output);
        Assert.Contains($"Null\t{ids}\tREMOTE\tlocalhost\t{StandIn.Port}\n", remote.Output);

        var missing = StandIn.TestConn("-enumremotedbs");
        Assert.Equal(-1, missing.Code);
        Assert.Contains("connection string needs to be specified for remote dbs", missing.Output);
        Assert.Contains("Test failed.", missing.Output);
    }

    [Fact]
    public void Bind_MakesTheConnectionTestPassOnANewDatabase()
    {
        var db = StandIn.Database("tc_newbind", "DB2/LINUXX8664", bind: false);
        var before = StandIn.TestConn(StandIn.ConnStr(db));
        Assert.Equal(-1, before.Code);
        Assert.Contains("SQL0805N Package \"NULLID.DB2CLIPK\" was not found", before.Output);
        Assert.Contains("Packages not bound. To resolve the problem, try the following:", before.Output);
        Assert.Contains("testconn -bind <dbname> @db2ubind.lst <host> <port> <UID> <PWD>", before.Output);

        var bind = StandIn.TestConn("-bind", db, "@db2ubind.lst", "localhost", StandIn.Port, "db2inst1", "db2inst1");
        Assert.Equal(1, bind.Code);
        Assert.Contains("Bound db2clipk.bnd as package NULLID.DB2CLIPK", bind.Output);

        var after = StandIn.TestConn(StandIn.ConnStr(db));
        Assert.Equal(0, after.Code);
        Assert.Contains("Test passed.", after.Output);
    }

    [Fact]
    public void Bind_WithOnlyADatabaseAndABindFile_BindsAsTheEnvironmentsUser()
    {
        var db = StandIn.Database("tc_localbind", "DB2/LINUXX8664", bind: false);
        // With only a database and a bind file, the user and password come from these variables
        // instead of the command line.
        var bind = StandIn.TestConnWith(new Dictionary<string, string> { ["PGUSER"] = "db2inst1", ["PGPASSWORD"] = "db2inst1" },
            "-bind", db, "@db2ubind.lst");
        Assert.Equal(1, bind.Code);

        var after = StandIn.TestConn(StandIn.ConnStr(db));
        Assert.Equal(0, after.Code);
        Assert.Contains("Test passed.", after.Output);
    }

    [Fact]
    public void Bind_WithAWrongArgumentCount_PrintsItsUsage()
    {
        // Three arguments after -bind match neither the two-argument nor the six-argument form
        // used above.
        var run = StandIn.TestConn("-bind", "sample", "@db2ubind.lst", "localhost");
        Assert.Equal(-1, run.Code);
        Assert.Contains("-bind usage:", run.Output);
        Assert.Contains("Test failed.", run.Output);
    }
}
