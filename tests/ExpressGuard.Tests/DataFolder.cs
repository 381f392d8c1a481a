using ExpressGuard.Cli;
using SqlServerStandIn;

namespace ExpressGuard.Tests;

/// <summary>A fresh EXPRESSGUARD_DATA folder for one test (the tests run one at a time).</summary>
public sealed class DataFolder : IDisposable
{
    public const string Login = "sa", Password = "Test-pw-1";
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "eg-test-" + Guid.NewGuid().ToString("N"));
    private SqlServerStandIn.SqlServerStandIn? _sql;

    public DataFolder()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("EXPRESSGUARD_DATA", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("EG_TEST_PW", Password);
    }

    public string Data => Path.Combine(Root, "data");
    public string Dir(string name) { var d = Path.Combine(Root, name); Directory.CreateDirectory(d); return d; }

    /// <summary>Starts the SQL Server stand-in in process with Accounts (FULL) and Hr (SIMPLE); returns its address.</summary>
    public string StartSql(params string[] databases)
    {
        _sql = new SqlServerStandIn.SqlServerStandIn(new SqlEngine(Dir("sql"), databases.Length > 0 ? databases : ["Accounts", "Hr:SIMPLE"]), Login, Password);
        _sql.Start();
        return "127.0.0.1," + _sql.Port;
    }

    public SqlEngine Sql => _sql!.Engine;
    public void StopSql() => _sql?.Dispose();

    /// <summary>Starts the stand-in and adds it as an instance through the CLI; returns the instance id.</summary>
    public async Task<string> AddInstanceAsync(params string[] extra)
    {
        var address = _sql is null ? StartSql() : "127.0.0.1," + _sql.Port;
        var (code, output, error) = await RunAsync(["instance", "add", "--server", address, "--sql-login", Login, "--password-env", "EG_TEST_PW", .. extra]);
        if (code != 0) throw new InvalidOperationException(error);
        return output.Split(' ', ':')[2];
    }

    /// <summary>
    /// Runs one command as expressguard-cli's Main does, on a thread of its own that waits for it and
    /// then ends, as the process does.
    /// </summary>
    public Task<(int Code, string Output, string Error)> RunAsync(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var code = 0;
        var thread = new Thread(() => code = CliApp.RunAsync(args, output, error).GetAwaiter().GetResult());
        thread.Start();
        thread.Join();
        return Task.FromResult((code, output.ToString(), error.ToString()));
    }

    public void Dispose()
    {
        StopSql();
        Environment.SetEnvironmentVariable("EXPRESSGUARD_DATA", null);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
