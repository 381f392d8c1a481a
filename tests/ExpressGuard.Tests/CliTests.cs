using ExpressGuard.Cli;
using Xunit;

namespace ExpressGuard.Tests;

public class CliTests
{
    [Fact]
    public async Task Status_on_a_new_data_folder()
    {
        using var env = new DataFolder();
        var (code, output, _) = await env.RunAsync("status");
        Assert.Equal(0, code);
        Assert.Contains("No SQL Server instance is set up yet", output);
    }
}
