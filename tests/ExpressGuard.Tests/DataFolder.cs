using ExpressGuard.Cli;

namespace ExpressGuard.Tests;

/// <summary>A fresh EXPRESSGUARD_DATA folder for one test; the tests that use it run one at a time.</summary>
public sealed class DataFolder : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "eg-test-" + Guid.NewGuid().ToString("N"));

    public DataFolder()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("EXPRESSGUARD_DATA", Path.Combine(Root, "data"));
    }

    public string Dir(string name) { var d = Path.Combine(Root, name); Directory.CreateDirectory(d); return d; }

    public async Task<(int Code, string Output, string Error)> RunAsync(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var code = await CliApp.RunAsync(args, output, error);
        return (code, output.ToString(), error.ToString());
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EXPRESSGUARD_DATA", null);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
