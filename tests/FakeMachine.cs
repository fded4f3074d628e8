/*
 * Builds a throwaway machine layout for db2nmpcfg under one temporary folder: a file-based
 * registry tree, a framework folder whose machine.config starts from the given markup, and an
 * sqllib folder. Run starts db2nmpcfg under mono pointed at that tree. The XML helpers read back
 * what it wrote to machine.config, and Dispose removes everything.
 */
using System.Security;
using System.Xml.Linq;

namespace Tests;

/// <summary>
/// A registry (MONO_REGISTRY_PATH), framework folder with a machine.config and install folder of
/// db2nmpcfg's own, in a temporary folder.
/// </summary>
sealed class FakeMachine : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("db2nmpcfg").FullName;
    public readonly string Db2Path;
    public readonly string MachineConfig;
    /// <summary>
    /// This is null by default, which makes Mono.Start remove DB2PATH from the child's environment
    /// rather than set it.
    /// </summary>
    public string Db2PathVariable;

    public FakeMachine(string machineConfig = "<configuration />")
    {
        Db2Path = Directory.CreateDirectory(Path.Combine(Dir, "sqllib")).FullName;
        var fw = Path.Combine(Dir, "Framework") + "/";
        MachineConfig = Path.Combine(fw, "v2.0.50727", "CONFIG", "machine.config");
        Directory.CreateDirectory(Path.GetDirectoryName(MachineConfig));
        File.WriteAllText(MachineConfig, machineConfig);
        SetValue(@"SOFTWARE\MICROSOFT\.NETFRAMEWORK", "InstallRoot", fw);
        Key(@"SOFTWARE\MICROSOFT\.NETFRAMEWORK\POLICY\v2.0");
    }

    public string Key(string key)
    {
        // Registry keys map to lower-cased folders, one per backslash segment. For example,
        // SOFTWARE\MICROSOFT\.NETFRAMEWORK becomes
        // registry/LocalMachine/software/microsoft/.netframework under Dir.
        var parts = new[] { Dir, "registry", "LocalMachine" }.Concat(key.ToLowerInvariant().Split('\\'));
        return Directory.CreateDirectory(Path.Combine(parts.ToArray())).FullName;
    }

    /// <summary>
    /// Each call rewrites values.xml, so a key keeps only the last value set on it. The value text
    /// is XML-escaped with SecurityElement.Escape.
    /// </summary>
    public void SetValue(string key, string name, string value) =>
        File.WriteAllText(Path.Combine(Key(key), "values.xml"),
            $"<values><value name=\"{name}\" type=\"string\">{SecurityElement.Escape(value)}</value></values>");

    public (int Code, string Output) Run(params string[] args) => Mono.Run(Mono.Db2NmpCfg, new Dictionary<string, string>
    {
        ["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry"),
        ["MONO_IOMAP"] = "all",
        ["DB2PATH"] = Db2PathVariable,
        ["SYSTEMROOT"] = Path.Combine(Dir, "Windows"),
    }, args);

    /// <summary>
    /// Matches on local name only, so namespaces are ignored and matching elements anywhere in the
    /// document count. For example, Factories reads every add element, not only those under
    /// DbProviderFactories.
    /// </summary>
    public static IEnumerable<XElement> Named(string file, string localName) =>
        XDocument.Load(file).Descendants().Where(e => e.Name.LocalName == localName);

    /// <summary>The assemblyIdentity names in machine.config, in order.</summary>
    public string[] Identities() => Named(MachineConfig, "assemblyIdentity").Select(e => (string)e.Attribute("name")).ToArray();

    /// <summary>The DbProviderFactories entries as "invariant|type".</summary>
    public string[] Factories() => Named(MachineConfig, "add").Select(e => e.Attribute("invariant").Value + "|" + e.Attribute("type").Value).ToArray();

    /// <summary>The dependentAssembly of the named identity, as its children's markup.</summary>
    public string[] Entry(string name) => Named(MachineConfig, "dependentAssembly")
        .Single(d => d.Elements().Any(e => (string)e.Attribute("name") == name))
        .Elements().Skip(1).Select(e => e.Name.LocalName + " " + string.Join(" ", e.Attributes().Select(a => a.Value))).ToArray();

    /// <summary>
    /// Dir holds the registry, framework and sqllib folders, so this one recursive delete removes
    /// them all.
    /// </summary>
    public void Dispose() => Directory.Delete(Dir, true);
}
