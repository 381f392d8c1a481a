// Stand-in for SQL Server (Express Edition) on loopback; see Tds.cs and SqlEngine.cs.
namespace SqlServerStandIn;

internal static class Program
{
    private const string Usage = "Use: sqlserver-standin --port <n> --data <folder> --login <user> (--password <pw> | --password-env <VAR>) [--database <name>[:SIMPLE|:BULK_LOGGED]]...";

    private static int Main(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var databases = new List<string>();
        for (int i = 0; i + 1 < args.Length; i += 2)
            if (args[i] == "--database") databases.Add(args[i + 1]); else options[args[i].TrimStart('-')] = args[i + 1];
        var password = options.TryGetValue("password", out var p) ? p
            : options.TryGetValue("password-env", out var v) ? Environment.GetEnvironmentVariable(v) : null;
        if (!options.TryGetValue("port", out var port) || !options.TryGetValue("data", out var data)
            || !options.TryGetValue("login", out var login) || string.IsNullOrEmpty(password))
        { Console.Error.WriteLine(Usage); return 2; }

        using var server = new SqlServerStandIn(new SqlEngine(data, databases), login, password!, int.Parse(port));
        server.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port} (login {login}); data in {Path.GetFullPath(data)}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
