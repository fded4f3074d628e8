/*
 * Runs testconn's connection test against databases that StandIn prepares on the server, checking
 * exit codes and printed steps. It covers the Informix modes, -maxstep, -dtc, -asp, -u2,
 * -specific, -nocatch, connection errors and each server family the database can be set to report.
 * Databases are shared by name through StandIn.Database, which creates each one once per run and
 * binds it by default.
 */
namespace Tests;

public class TestConnTests
{
    /// <summary>
    /// This is initialized when the class is first used, so tc_luw is created and bound before any
    /// test here runs.
    /// </summary>
    static readonly string Luw = StandIn.Database("tc_luw", "DB2/LINUXX8664");

    [Fact]
    public void ConnectionTest_RunsTheFourSteps_AndPasses()
    {
        var run = StandIn.TestConn(StandIn.ConnStr(Luw));
        Assert.Equal(0, run.Code);
        Assert.Contains("DB2 .NET provider version: 9.0.0.2", run.Output);
        Assert.Contains("DB2 .NET file version: 9.0.0.2", run.Output);
        Assert.Contains("Capability bits: Pooling, Factories, SchemaFunctions, DistributedTransactions", run.Output);
        Assert.Matches(@"Build: 9\.0\.0\.2", run.Output);
        Assert.Contains("Factory for invariant name IBM.Data.DB2 verified", run.Output);
        Assert.Contains("IDS.NET from DbFactory is Common IDS.NET", run.Output);
        Assert.Matches(@"Server type and version: LUW \d+", run.Output);
        Assert.Contains("SELECT * FROM SYSIBM.SYSTABLES FETCH FIRST 5 rows only", run.Output);
        Assert.Contains("Step 4: Calling GetSchema", run.Output);
        // EndsWith holds only if nothing reached stderr, because Mono.Start appends stderr after
        // stdout.
        Assert.EndsWith("Test passed.\n", run.Output);
    }

    [Fact]
    public void Informix_IdsAndIdsOld_RunTheStepsWithoutFetchFirst()
    {
        var ids = StandIn.Database("tc_ids", "IDS/UNIX64", bind: false);
        foreach (var option in new[] { "-ids", "-idsold" })
        {
            var run = StandIn.TestConn(option, StandIn.ConnStr(ids));
            Assert.Equal(0, run.Code);
            Assert.Contains("IDS .NET provider version:", run.Output);
            Assert.Contains("Factory for invariant name IBM.Data.Informix verified", run.Output);
            Assert.Contains("Server type and version: IDS", run.Output);
            Assert.Contains("   SELECT * FROM systables\n", run.Output);
            Assert.Contains("Step 4: Calling GetSchema", run.Output);
            // Only -ids prints the capability bits; -idsold runs the same steps without them.
            Assert.Equal(option == "-ids", run.Output.Contains("Capability bits:"));
        }
    }

    [Fact]
    public void MaxStep2_StopsAfterConnecting()
    {
        // With -maxstep 2 the run stops after step 2 and still counts as passed.
        var run = StandIn.TestConn("-maxstep", "2", StandIn.ConnStr(Luw));
        Assert.Equal(0, run.Code);
        Assert.Contains("Step 2: Connecting", run.Output);
        Assert.DoesNotContain("Step 3", run.Output);
        Assert.Contains("Test passed.", run.Output);
    }

    [Fact]
    public void Dtc_RunsTheXaStepAfterTheOthers()
    {
        var run = StandIn.TestConn("-dtc", StandIn.ConnStr(Luw));
        Assert.Equal(0, run.Code);
        Assert.Contains("Step 5: Creating XA connection", run.Output);
        Assert.Contains("Statement ran in transaction", run.Output);
        Assert.Contains("Test passed.", run.Output);
    }

    [Fact]
    public void AspU2AndNocatch_DoWhatTheySay()
    {
        var asp = StandIn.TestConn("-asp", StandIn.ConnStr(Luw));
        // -asp prints its tips and exits with 1 before step 1 runs.
        Assert.Equal(1, asp.Code);
        Assert.Contains("series of ASP.NET debuggng tips", asp.Output);
        Assert.DoesNotContain("Step 1", asp.Output);

        var u2 = StandIn.TestConn("-u2", StandIn.ConnStr(Luw));
        Assert.Equal(0, u2.Code);
        Assert.Contains("using IBM.Data.DB2 provider for U2 Data Server", u2.Output);

        // Level 1.2.3 fails here, and by default testconn catches the failure and reports it with
        // -1.
        var caught = StandIn.TestConn("-specific", "1.2.3", StandIn.ConnStr(Luw));
        Assert.Equal(-1, caught.Code);
        Assert.Contains("Test failed.", caught.Output);
        // -nocatch lets the same failure escape, so mono prints the unhandled exception and
        // testconn's own verdict line never appears.
        var uncaught = StandIn.TestConn("-nocatch", "-specific", "1.2.3", StandIn.ConnStr(Luw));
        Assert.Contains("skipping try / catch", uncaught.Output);
        Assert.Contains("Unhandled Exception", uncaught.Output);
        Assert.DoesNotContain("Test failed.", uncaught.Output);
        // The test requires only a nonzero code, not a particular value.
        Assert.NotEqual(0, uncaught.Code);
    }

    [Fact]
    public void Specific_LoadsTheProviderBuiltUnderTheLevelName()
    {
        var dir = Directory.CreateTempSubdirectory("specific").FullName;
        // Builds the provider stub into a temporary folder, with the level in its assembly name
        // and 11.5.7000.2 as its version. MONO_PATH below lets mono find it there.
        var build = Mono.Start("dotnet", null, Mono.Root, "build", "stubs/IBM.Data.DB2", "-p:AssemblyName=IBM.Data.DB2.11.5.7000",
            "-p:Version=11.5.7000.2", "-o", dir);
        Assert.True(build.Code == 0, build.Output);

        var run = StandIn.TestConnWith(new Dictionary<string, string> { ["MONO_PATH"] = dir }, "-specific", "11.5.7000", StandIn.ConnStr(Luw));
        Assert.Equal(0, run.Code);
        Assert.Contains("DB2 .NET provider version: 11.5.7000.2", run.Output);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ConnectErrors_PrintTheirAdvice_AndFail()
    {
        // The string has an unknown keyword and no user or password. The advice names the two
        // missing keywords but not Server, which is given.
        var keyword = StandIn.TestConn("Database=tc_luw; Server=localhost:" + StandIn.Port + "; Color=blue");
        Assert.Equal(-1, keyword.Code);
        Assert.Contains("Invalid Argument Exception:", keyword.Output);
        Assert.Contains("USERID keyword likely missing.", keyword.Output);
        Assert.Contains("Password keyword likely missing.", keyword.Output);
        Assert.DoesNotContain("Server keyword likely missing.", keyword.Output);
        Assert.Contains("Test failed.", keyword.Output);

        // Port 1 on localhost is expected to refuse the socket, which gives SQL30081N.
        var closed = StandIn.TestConn(StandIn.ConnStr(Luw, port: "1"));
        Assert.Equal(-1, closed.Code);
        Assert.Contains("Unable to open socket to server", closed.Output);
        Assert.Contains("SQL30081N", closed.Output);
        Assert.Contains("Test failed.", closed.Output);

        // A reachable server with the wrong password gives the security error SQL30082N instead.
        var password = StandIn.TestConn(StandIn.ConnStr(Luw, password: "wrong"));
        Assert.Equal(-1, password.Code);
        Assert.Contains("Server located, but security error", password.Output);
        Assert.Contains("SQL30082N", password.Output);
        Assert.Contains("Test failed.", password.Output);
    }

    /// <summary>
    /// Each row gives the server type the database reports, the family testconn prints, the end of
    /// the SELECT it runs, and whether the schema step runs. For example, "DB2 VM" prints VM,
    /// selects from SYSTEM.SYSCATALOG without FETCH FIRST and skips GetSchema.
    /// </summary>
    [Theory]
    [InlineData("AS", "ISERIES", "QSYS2.SYSTABLES FETCH FIRST 5 rows only", true)]
    [InlineData("DB2", "ZOS", "SYSIBM.SYSTABLES FETCH FIRST 5 rows only", true)]
    [InlineData("DB2 VM", "VM", "SYSTEM.SYSCATALOG\n", false)]
    [InlineData("DB2 VSE", "VSE", "SYSTEM.SYSCATALOG\n", false)]
    [InlineData("UNIVERSE", "UNIVERSE", "UV_TABLES\n", true)]
    [InlineData("UNIDATA", "UNIDATA", "UV_TABLES\n", true)]
    public void ServerFamilies_DecideTheTableAndTheSchemaStep(string reported, string family, string select, bool schema)
    {
        // The name follows the family, so ISERIES gives tc_iseries and each row has its own
        // database.
        var db = StandIn.Database("tc_" + family.ToLowerInvariant(), reported);
        var run = StandIn.TestConn(StandIn.ConnStr(db));
        Assert.Equal(0, run.Code);
        Assert.Contains("Server type and version: " + family + " ", run.Output);
        // Rows whose expected text ends in a newline assert that nothing follows the table name,
        // so there is no FETCH FIRST clause.
        Assert.Contains("   SELECT * FROM " + select, run.Output);
        Assert.Equal(schema, run.Output.Contains("Step 4: Calling GetSchema"));
        Assert.Equal(!schema, run.Output.Contains("Skipping schema functions for this server"));
    }
}
