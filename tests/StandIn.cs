namespace Tests;

/// <summary>
/// Databases on the stand-in server that stubs/server/start.sh started (localhost, STANDIN_PORT or
/// 50000, user db2inst1), each made by setup.sql with the server type it is to report.
/// </summary>
static class StandIn
{
    public static readonly string Port = Environment.GetEnvironmentVariable("STANDIN_PORT") ?? "50000";
    static readonly HashSet<string> made = new();

    public static string ConnStr(string db, string password = "db2inst1", string port = null) =>
        $"Database={db}; Server=localhost:{port ?? Port}; User ID=db2inst1; Password={password}";

    /// <summary>A new database of that server type, made once a run; bound unless asked not to.</summary>
    public static string Database(string name, string serverType, bool bind = true)
    {
        lock (made)
        {
            if (made.Add(name))
            {
                Psql("postgres", "-c", $"DROP DATABASE IF EXISTS {name} WITH (FORCE)", "-c", $"CREATE DATABASE {name}");
                Psql(name, "-v", "servertype=" + serverType, "-f", Path.Combine(Mono.Root, "stubs", "server", "setup.sql"));
                if (bind)
                    Assert.Equal(1, TestConn("-bind", name, "@db2ubind.lst", "localhost", Port, "db2inst1", "db2inst1").Code);
            }
        }
        return name;
    }

    public static void Psql(string db, params string[] args)
    {
        var run = Mono.Start("psql", new Dictionary<string, string> { ["PGPASSWORD"] = "db2inst1" }, Mono.Root,
            new[] { "-X", "-q", "-v", "ON_ERROR_STOP=1", "-h", "localhost", "-p", Port, "-U", "db2inst1", "-d", db }.Concat(args).ToArray());
        Assert.True(run.Code == 0, run.Output);
    }

    /// <summary>testconn started from stubs/bnd, where the sample bind list lies.</summary>
    public static (int Code, string Output) TestConn(params string[] args) => TestConnWith(null, args);

    public static (int Code, string Output) TestConnWith(IDictionary<string, string> env, params string[] args) =>
        Mono.Start("mono", env, Path.Combine(Mono.Root, "stubs", "bnd"), new[] { Mono.TestConn }.Concat(args).ToArray());
}
