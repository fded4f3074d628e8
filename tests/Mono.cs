/*
 * Finds the build outputs by walking up to the folder that holds stubs. Starts child processes
 * with redirected output and per-call environment changes, and returns the exit code and all
 * printed text.
 */
using System.Diagnostics;

namespace Tests;

/// <summary>Runs the built programs with mono and the helpers the tests need.</summary>
static class Mono
{
    public static readonly string Root = FindRoot();
    public static readonly string Db2NmpCfg = Path.Combine(Root, "001_IBMDataDB2", "bin", "Debug", "net48", "db2nmpcfg.exe");
    public static readonly string TestConn = Path.Combine(Root, "002_TestConn", "bin", "Debug", "net48", "testconn.exe");

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs from the test binaries' folder until a parent contains stubs. The program paths
        // above hang off that root.
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent;
        return dir.FullName;
    }

    /// <summary>Exit code as the program returned it (-11, not 245) and everything it printed.</summary>
    public static (int Code, string Output) Run(string exe, IDictionary<string, string> env, params string[] args)
        => Start("mono", env, Path.GetDirectoryName(exe), new[] { exe }.Concat(args).ToArray());

    public static (int Code, string Output) Start(string file, IDictionary<string, string> env, string dir, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
        foreach (var a in args) psi.ArgumentList.Add(a);
        if (env != null)
            foreach (var (k, v) in env)
                if (v == null) psi.Environment.Remove(k); else psi.Environment[k] = v;
        using var p = Process.Start(psi);
        // Stderr is drained asynchronously while stdout is read, so a child that fills one pipe
        // can't block waiting on it.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // The cast keeps the low byte as signed, so 255 becomes -1. Stderr text is appended after
        // all of stdout, not interleaved.
        return ((sbyte)(byte)p.ExitCode, output + err.Result);
    }
}
