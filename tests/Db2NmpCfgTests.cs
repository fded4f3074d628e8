/*
 * Each test builds its own FakeMachine, runs the db2nmpcfg tool on it with command-line options
 * through Run, and reads back what the tool left in the machine config and the report server
 * files. Run yields the exit code and the printed output. Identities, Entry, Factories and Named
 * read the written XML back as plain strings or elements. Several tests run a command twice to
 * show that a repeat run adds no duplicates. The error cases check both the exit code and that the
 * file on disk was left as it was.
 */
namespace Tests;

public class Db2NmpCfgTests
{
    /// <summary>
    /// A three-part release level; the tests expect every version written for it to be this level
    /// with ".2" appended, e.g. 11.5.7000.2.
    /// </summary>
    const string Level = "11.5.7000";
    /// <summary>
    /// Appended after the version in every assembly-qualified type name the tests expect, in
    /// factories and report server extensions alike.
    /// </summary>
    const string Key = ", Culture=neutral, PublicKeyToken=7c307b91aa13d208";

    /// <summary>
    /// The codeBase href expected for a level-specific provider; it is built with '/' so it must
    /// match the tool's text exactly.
    /// </summary>
    static string SpecificDll(FakeMachine m, string provider) =>
        $"{m.Db2Path}/bin/netf20/specific/{provider}.{Level}.dll";

    [Fact]
    public void Register_WritesBindingsAndFactories_Once()
    {
        using var m = new FakeMachine();
        // Comparing the whole file after a second -register shows the second run changes nothing.
        Assert.Equal(0, m.Run("-register", "-level", Level, "-db2path", m.Db2Path).Code);
        var first = File.ReadAllText(m.MachineConfig);
        Assert.Equal(0, m.Run("-register", "-level", Level, "-db2path", m.Db2Path).Code);

        Assert.Equal(first, File.ReadAllText(m.MachineConfig));
        // Generic identities come first, then the level-specific ones, in this order.
        Assert.Equal(new[] { "IBM.Data.DB2", "IBM.Data.Informix", "IBM.Data.DB2." + Level, "IBM.Data.Informix." + Level }, m.Identities());
        Assert.Equal(new[] { "bindingRedirect 9.0.0.1 9.0.0.2" }, m.Entry("IBM.Data.DB2"));
        Assert.Equal(new[] { "codeBase 11.5.7000.2 " + SpecificDll(m, "IBM.Data.DB2") }, m.Entry("IBM.Data.DB2." + Level));
        Assert.Equal(new[] { "codeBase 11.5.7000.2 " + SpecificDll(m, "IBM.Data.Informix") }, m.Entry("IBM.Data.Informix." + Level));
        // Only three factories: the generic Informix factory is not written by -register and only
        // appears after -migrateids.
        Assert.Equal(new[]
        {
            "IBM.Data.DB2|IBM.Data.DB2.DB2Factory, IBM.Data.DB2, Version=9.0.0.2" + Key,
            $"IBM.Data.DB2.{Level}|IBM.Data.DB2.DB2Factory, IBM.Data.DB2.{Level}, Version={Level}.2" + Key,
            $"IBM.Data.Informix.{Level}|IBM.Data.Informix.IfxFactory, IBM.Data.Informix.{Level}, Version={Level}.2" + Key,
        }, m.Factories());
    }

    [Fact]
    public void Register_WithoutDb2PathOption_UsesDb2PathVariable()
    {
        using var m = new FakeMachine();
        // With no -db2path option the install path must come from the variable set here.
        m.Db2PathVariable = m.Db2Path;
        Assert.Equal(0, m.Run("-register", "-level", Level).Code);
        Assert.Equal(new[] { "codeBase 11.5.7000.2 " + SpecificDll(m, "IBM.Data.DB2") }, m.Entry("IBM.Data.DB2." + Level));
    }

    [Fact]
    public void Register_OutputOptions_NosaveVerboseSilentLogfile()
    {
        using var m = new FakeMachine();
        // No -register here, so registration is the default action; -nosave does the work and
        // prints the steps but leaves the initial "<configuration />" on disk.
        var verbose = m.Run("-nosave", "-v", "-level", Level, "-db2path", m.Db2Path);
        Assert.Equal(0, verbose.Code);
        Assert.Contains("Appended factory node", verbose.Output);
        Assert.Contains("Program completed successfully", verbose.Output);
        Assert.Equal("<configuration />", File.ReadAllText(m.MachineConfig));

        var log = Path.Combine(m.Dir, "cfg.log");
        // -silent prints nothing, yet -logfile still records the save.
        var silent = m.Run("-silent", "-logfile", log, "-level", Level, "-db2path", m.Db2Path);
        Assert.Equal((0, ""), silent);
        Assert.Contains("Saving " + m.MachineConfig, File.ReadAllText(log));
        Assert.Contains("IBM.Data.DB2." + Level, m.Identities());
    }

    [Fact]
    public void Unregister_RemovesOneLevel_ThenAll_AndLeavesOtherRuntimeSettings()
    {
        // The unrelated gcServer, probing and comment nodes must survive both unregister runs
        // below.
        using var m = new FakeMachine("""
            <configuration><runtime><gcServer enabled="true" />
              <assemblyBinding xmlns="urn:schemas-microsoft-com:asm.v1"><probing privatePath="bin" /><!-- kept --></assemblyBinding>
            </runtime></configuration>
            """);
        m.Run("-level", "10.5.0", "-db2path", m.Db2Path);
        m.Run("-level", Level, "-db2path", m.Db2Path);

        Assert.Equal(0, m.Run("-unregister", "-level", Level).Code);
        // Removing one level drops its specific entries and, by this expectation, the generic
        // Informix entry too, while the generic DB2 entry and the other level stay.
        Assert.Equal(new[] { "IBM.Data.DB2", "IBM.Data.DB2.10.5.0", "IBM.Data.Informix.10.5.0" }, m.Identities());
        Assert.DoesNotContain(m.Factories(), f => f.Contains(Level));
        Assert.Contains(m.Factories(), f => f.StartsWith("IBM.Data.DB2.10.5.0|"));

        m.Run("-level", Level, "-db2path", m.Db2Path);
        // "all" is accepted only with -unregister; -register with it is refused below.
        Assert.Equal(0, m.Run("-unregister", "-level", "all").Code);
        Assert.Empty(m.Identities());
        Assert.Empty(m.Factories());
        // Single rather than NotEmpty proves the kept settings were neither dropped nor copied.
        Assert.Single(FakeMachine.Named(m.MachineConfig, "gcServer"));
        Assert.Single(FakeMachine.Named(m.MachineConfig, "probing"));
    }

    [Fact]
    public void MigrateIds_AddsInformixRedirects_UnmigrateIdsTakesThemBack()
    {
        using var m = new FakeMachine();
        Assert.Equal(0, m.Run("-migrateids", "-level", Level, "-db2path", m.Db2Path).Code);
        Assert.Equal(new[] { "bindingRedirect 3.0.0.2 9.0.0.2", "bindingRedirect 2.81.0.0 9.0.0.2", "bindingRedirect 9.0.0.1 9.0.0.2" },
            m.Entry("IBM.Data.Informix"));
        Assert.Contains("IBM.Data.Informix|IBM.Data.Informix.IfxFactory, IBM.Data.Informix, Version=9.0.0.2" + Key, m.Factories());

        Assert.Equal(0, m.Run("-unmigrateids").Code);
        Assert.Equal(new[] { "bindingRedirect 9.0.0.1 9.0.0.2" }, m.Entry("IBM.Data.Informix"));
        Assert.Contains("IBM.Data.Informix|IBM.Data.Informix.IfxFactory, IBM.Data.Informix, Version=3.0.0.2" + Key, m.Factories());
        Assert.DoesNotContain("IBM.Data.Informix|IBM.Data.Informix.IfxFactory, IBM.Data.Informix, Version=9.0.0.2" + Key, m.Factories());
        Assert.Contains("IBM.Data.DB2." + Level, m.Identities());
    }

    [Fact]
    public void MigrateIds_WithoutLevel_LeavesSpecificEntriesOut()
    {
        using var m = new FakeMachine();
        m.Db2PathVariable = m.Db2Path;
        // Without -level only the two generic identities are written.
        Assert.Equal(0, m.Run("-migrateids").Code);
        Assert.Equal(new[] { "IBM.Data.DB2", "IBM.Data.Informix" }, m.Identities());
        Assert.Contains("bindingRedirect 3.0.0.2 9.0.0.2", m.Entry("IBM.Data.Informix"));
    }

    [Fact]
    public void Info_ListsProviderFoldersAndEntries_ChangesNothing()
    {
        using var m = new FakeMachine();
        m.Run("-level", Level, "-db2path", m.Db2Path);
        // The folder name is the version, two underscores and the key token; an empty file is
        // enough for -info to list it.
        var dll = Path.Combine(m.Dir, "Windows", "Assembly", "GAC_MSIL", "IBM.Data.DB2", "9.0.0.2__7c307b91aa13d208", "IBM.Data.DB2.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(dll));
        File.WriteAllText(dll, "");
        var before = File.ReadAllText(m.MachineConfig);

        var info = m.Run("-info");

        Assert.Equal(0, info.Code);
        Assert.Contains(dll, info.Output);
        // -info prints the entries as XML and then the factory section.
        Assert.Contains("<assemblyIdentity name=\"IBM.Data.DB2.11.5.7000\"", info.Output);
        Assert.Contains("Checking Provider Factory Support", info.Output);
        Assert.Contains("invariant=\"IBM.Data.Informix.11.5.7000\"", info.Output);
        Assert.Equal(before, File.ReadAllText(m.MachineConfig));
    }

    [Fact]
    public void ReportServer_RegisterAndUnregister_EditTheFourConfigFiles()
    {
        using var m = new FakeMachine();
        m.Db2PathVariable = m.Db2Path;
        // The instance name maps to the folder MSRS10.MSSQLSERVER and SqlProgramDir gives its
        // root, which together lead to the ReportServer folder built below.
        m.SetValue(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\RS", "MSSQLSERVER", "MSRS10.MSSQLSERVER");
        m.SetValue(@"SOFTWARE\Microsoft\Microsoft SQL Server\MSRS10.MSSQLSERVER\Setup", "SqlProgramDir", Path.Combine(m.Dir, "SQL"));
        var server = Path.Combine(m.Dir, "SQL", "MSRS10.MSSQLSERVER", "Reporting Services", "ReportServer");
        var files = new List<(string Config, string Policy)> { (Path.Combine(server, "rsreportserver.config"), Path.Combine(server, "rssrvpolicy.config")) };
        foreach (var vs in new[] { "8.0", "9.0" })
        {
            // InstallDir ends in '/' and the file names are concatenated onto it directly.
            var installDir = Path.Combine(m.Dir, "VS" + vs) + "/";
            m.SetValue(@"SOFTWARE\Microsoft\VisualStudio\" + vs, "InstallDir", installDir);
            files.Add((installDir + "PrivateAssemblies/RSReportDesigner.config", installDir + "PrivateAssemblies/RSPreviewPolicy.config"));
        }
        foreach (var (config, policy) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            // Each config starts with empty Data and Designer sections and each policy with one
            // PolicyLevel, the places the tool writes into.
            File.WriteAllText(config, "<Configuration><Extensions><Data /><Designer /></Extensions></Configuration>");
            File.WriteAllText(policy, "<configuration><mscorlib><security><policy><PolicyLevel version=\"1\" /></policy></security></mscorlib></configuration>");
        }

        Assert.Equal(0, m.Run("-reportserver_register").Code);
        // Registering twice must still leave exactly two IBM extensions per file.
        Assert.Equal(0, m.Run("-reportserver_register").Code);
        foreach (var (config, policy) in files)
        {
            // Name "IBM" and the DB2Connection type match NAME_REPORTSERVER and
            // CONNECTION_REPORTSERVER; the second is the query designer.
            Assert.Equal(new[] { "IBM.Data.DB2.DB2Connection, IBM.Data.DB2, Version=9.0.0.2" + Key,
                                 "Microsoft.ReportingServices.QueryDesigners.VDTQueryDesigner,Microsoft.ReportingServices.QueryDesigners" },
                FakeMachine.Named(config, "Extension").Where(e => (string)e.Attribute("Name") == "IBM").Select(e => (string)e.Attribute("Type")));
            // The policy grants the generic dll under bin/netf20, not the level-specific one.
            Assert.Equal(m.Db2Path + "/bin/netf20/IBM.Data.DB2.dll",
                (string)FakeMachine.Named(policy, "CodeGroup").Single(g => (string)g.Attribute("Name") == "IBM.Data.DB2").Element("IMembershipCondition").Attribute("Url"));
        }

        Assert.Equal(0, m.Run("-reportserver_unregister").Code);
        foreach (var (config, policy) in files)
        {
            // The skeletons held no extensions or code groups, so after unregistering none may
            // remain.
            Assert.Empty(FakeMachine.Named(config, "Extension"));
            Assert.Empty(FakeMachine.Named(policy, "CodeGroup"));
        }

        // files[2] is the 9.0 designer config; without Data and Designer sections, registration
        // fails with the unknown-error code.
        File.WriteAllText(files[2].Config, "<Configuration><Extensions /></Configuration>");
        var failed = m.Run("-reportserver_register");
        Assert.NotEqual(0, failed.Code);
        Assert.Contains("[EXIT_UNKNOWN_ERROR]", failed.Output);
    }

    [Fact]
    public void UsageAndArgumentErrors_ExitWithTheirCodes()
    {
        using var m = new FakeMachine();
        var usage = m.Run("-?");
        // -11 covers usage and every argument error below: two-part and four-part levels are both
        // refused.
        Assert.Equal(-11, usage.Code);
        Assert.Contains("db2nmpcfg [options]", usage.Output);
        Assert.Equal(-11, m.Run("-bogus").Code);
        Assert.Contains("mandatory argument, -level", m.Run("-register").Output);
        Assert.Equal(-11, m.Run("-register").Code);
        Assert.Contains("not a valid release level", m.Run("-level", "11.5").Output);
        Assert.Equal(-11, m.Run("-level", "11.5.7000.1").Code);
        Assert.Contains("only valid when used with -unregister", m.Run("-register", "-level", "all").Output);
        // -15 when the given install folder does not exist; -13 when there is no -db2path option
        // and no variable to fall back on.
        Assert.Equal(-15, m.Run("-level", Level, "-db2path", Path.Combine(m.Dir, "missing")).Code);
        Assert.Equal(-13, m.Run("-level", Level).Code);
        // None of the failed runs wrote the config.
        Assert.Equal("<configuration />", File.ReadAllText(m.MachineConfig));
    }

    [Fact]
    public void Register_UpdatesExistingEntriesInPlace_AndStopsOnABrokenFile()
    {
        // A pre-existing layout: an assemblyBinding with appliesTo, an unrelated assembly, and a
        // codeBase pointing at an old install path.
        const string existing = """
            <configuration>
              <runtime>
                <assemblyBinding xmlns="urn:schemas-microsoft-com:asm.v1" appliesTo="v2.0.50727">
                  <dependentAssembly>
                    <assemblyIdentity name="Other.Assembly" publicKeyToken="0123456789abcdef" culture="" />
                  </dependentAssembly>
                  <dependentAssembly>
                    <assemblyIdentity name="IBM.Data.DB2" publicKeyToken="7c307b91aa13d208" culture="" />
                    <bindingRedirect oldVersion="9.0.0.1" newVersion="9.0.0.2" />
                  </dependentAssembly>
                  <dependentAssembly>
                    <assemblyIdentity name="IBM.Data.DB2.11.5.7000" publicKeyToken="7c307b91aa13d208" culture="" />
                    <codeBase version="11.5.7000.2" href="/old/sqllib/bin/netf20/specific/IBM.Data.DB2.11.5.7000.dll" />
                  </dependentAssembly>
                </assemblyBinding>
              </runtime>
              <system.data><DbProviderFactories /></system.data>
            </configuration>
            """;
        using var m = new FakeMachine(existing);
        Assert.Equal(0, m.Run("-level", Level, "-db2path", m.Db2Path).Code);

        // Existing sections are reused rather than a second one being added.
        Assert.Single(FakeMachine.Named(m.MachineConfig, "assemblyBinding"));
        Assert.Single(FakeMachine.Named(m.MachineConfig, "system.data"));
        // Other.Assembly and the existing DB2 entries keep their places; the Informix entries are
        // appended after them.
        Assert.Equal(new[] { "Other.Assembly", "IBM.Data.DB2", "IBM.Data.DB2." + Level, "IBM.Data.Informix", "IBM.Data.Informix." + Level }, m.Identities());
        Assert.Equal(new[] { "bindingRedirect 9.0.0.1 9.0.0.2" }, m.Entry("IBM.Data.DB2"));
        // The old href is rewritten to the current install path in place.
        Assert.Equal(new[] { "codeBase 11.5.7000.2 " + SpecificDll(m, "IBM.Data.DB2") }, m.Entry("IBM.Data.DB2." + Level));
        Assert.Equal(3, m.Factories().Length);

        // Truncated XML makes the tool stop with -3 before writing, leaving the broken text
        // untouched.
        File.WriteAllText(m.MachineConfig, "<configuration><runtime>");
        var broken = m.Run("-level", Level, "-db2path", m.Db2Path);
        Assert.Equal(-3, broken.Code);
        Assert.Contains("EXIT_UNABLE_TO_LOAD_MACHINE_CONFIG", broken.Output);
        Assert.Equal("<configuration><runtime>", File.ReadAllText(m.MachineConfig));
    }
}
