using ExpressGuard.Core.Config;
using ExpressGuard.Core.Engine;
using Xunit;

namespace ExpressGuard.Tests;

/// <summary>The SQL jobs through CliApp against the SQL Server stand-in, as a user runs them (free edition).</summary>
public class SqlJobTests
{
    [Fact]
    public async Task Check_and_history_reach_the_server()
    {
        using var f = new DataFolder();
        await f.AddInstanceAsync();
        var (code, output, _) = await f.RunAsync("check");
        Assert.Equal(0, code);
        Assert.Contains("Express Edition", output);
        Assert.Contains("2 user database(s): Accounts (full), Hr (simple)", output);

        (code, output, _) = await f.RunAsync("history");
        Assert.Equal(0, code);
        Assert.Contains("Accounts  (full recovery)" + Environment.NewLine + "  SQL Server has no backup recorded", output);
        Assert.Contains("Hr  (simple recovery)" + Environment.NewLine + "  SQL Server has no backup recorded", output);
        // An unknown database name exits 2.
        Assert.Equal(2, (await f.RunAsync("history", "--database", "Nope")).Code);
    }

    [Fact]
    public async Task Browsing_for_servers_finds_none_on_the_network_here_rather_than_failing()
    {
        // No servers found on the network is an empty result, not an exception.
        Assert.Empty(await SqlDiscovery.FindNetworkAsync());
    }

    [Fact]
    public async Task A_wrong_password_fails_the_check_with_the_login_error()
    {
        using var f = new DataFolder();
        var id = await f.AddInstanceAsync();
        // Overwrites the stored password for this instance, so the next check logs in with the
        // wrong one and exits 3.
        CredentialStore.Set("sql:" + id, "not the password");
        var (code, output, _) = await f.RunAsync("check");
        Assert.Equal(3, code);
        Assert.Contains("FAILED 127.0.0.1,", output);
        Assert.Contains("Login failed for user 'sa'", output);
    }

    [Fact]
    public async Task Backup_full_diff_log_are_listed_and_shown_in_status()
    {
        using var f = new DataFolder();
        var id = await f.AddInstanceAsync();
        var local = f.Dir("backups");
        await f.RunAsync("plan", "set", "--local-folder", local);

        var (code, output, _) = await f.RunAsync("backup");
        Assert.Equal(0, code);
        Assert.Contains("ok     Accounts: Accounts_", output);
        Assert.Contains("does not compress backups", output);
        // Backups are filed under the local folder, then the instance's FolderName, then the
        // database name.
        var folder = Path.Combine(local, SettingsStore.Load().Instances[0].FolderName, "Accounts");
        Assert.Single(Directory.GetFiles(folder, "*_FULL.bak"));
        Assert.Contains("Full", (await f.RunAsync("list-backups")).Output);
        Assert.Matches(@"ok\s+Accounts\s+full \d\d-\d\d \d\d:\d\d", (await f.RunAsync("status")).Output);

        Assert.Equal(0, (await f.RunAsync("backup", "--kind", "diff")).Code);
        Assert.Equal(0, (await f.RunAsync("backup", "--kind", "log", "--database", "Accounts")).Code);
        var list = (await f.RunAsync("list-backups", "--database", "Accounts")).Output;
        Assert.Contains("Diff", list);
        Assert.Contains("Log", list);
        // Three listed lines are marked verified: the full, the differential and the log.
        Assert.Equal(3, list.Split('\n').Count(l => l.Contains("verified  ")));
        // An unknown kind exits 2.
        Assert.Equal(2, (await f.RunAsync("backup", "--kind", "weekly")).Code);
        Assert.Contains("Full", (await f.RunAsync("history", "--database", "Accounts")).Output);
    }

    [Fact]
    public async Task Log_of_a_simple_database_and_a_differential_without_a_full_are_skipped()
    {
        using var f = new DataFolder();
        await f.AddInstanceAsync();
        var hr = await f.AddInstanceAsync("--databases", "Hr");
        await f.RunAsync("plan", "set", "--local-folder", f.Dir("backups"));
        // A differential with no full to build on, and later a log backup of a SIMPLE database,
        // are both skips with exit 0, not failures.
        var (code, output, _) = await f.RunAsync("backup", "--instance", hr, "--kind", "diff");
        Assert.Equal(0, code);
        Assert.Contains("skip   Hr: No full backup of Hr to build on yet.", output);
        (code, output, _) = await f.RunAsync("backup", "--instance", hr, "--kind", "log");
        Assert.Equal(0, code);
        Assert.Contains("skip   Hr: Hr uses the SIMPLE recovery model", output);
    }

    [Fact]
    public async Task Run_due_runs_the_first_full_then_has_nothing_due()
    {
        using var f = new DataFolder();
        await f.AddInstanceAsync();
        await f.RunAsync("plan", "set", "--local-folder", f.Dir("backups"));
        var (code, output, _) = await f.RunAsync("run-due");
        Assert.Equal(0, code);
        Assert.Contains("ok     Accounts Full", output);
        (code, output, _) = await f.RunAsync("run-due");
        // Once the first full is done, run-due prints nothing, exits 0 and records "Nothing was
        // due."
        Assert.Equal((0, ""), (code, output));
        Assert.Equal("Nothing was due.", StatusStore.Load().LastRunSummary);

        // In one process, as the tray app's loop runs: a run on the thread that holds the lock is
        // refused, and a lock let go on another thread than the one that took it frees the next run.
        var held = Runner.TryLock();
        // While this thread holds the lock, RunDueAsync returns null. After the handle is disposed
        // on another thread, a run returns a result.
        Assert.Null(await Runner.RunDueAsync());
        await Task.Run(() => held!.Dispose());
        Assert.NotNull(await Task.Run(() => Runner.RunDueAsync()));
    }

    [Fact]
    public async Task A_failed_backup_is_a_problem_with_an_alert()
    {
        using var f = new DataFolder();
        await f.AddInstanceAsync();
        // A regular file blocks the backup folder path, so the backup exits 3. Status then reports
        // PROBLEM with the last error, and the feed holds an alert.
        var blocker = Path.Combine(f.Root, "file");
        File.WriteAllText(blocker, "x");
        await f.RunAsync("plan", "set", "--local-folder", Path.Combine(blocker, "backups"));
        var (code, output, _) = await f.RunAsync("backup");
        Assert.Equal(3, code);
        Assert.Contains("FAILED Accounts: Full backup of Accounts", output);
        (code, output, _) = await f.RunAsync("status");
        Assert.Equal(3, code);
        Assert.Contains("PROBLEM Accounts", output);
        Assert.Contains("last error: Cannot create the backup folder", output);
        Assert.Contains(AlertService.ReadFeed(), a => a.Subject.StartsWith("Full backup of Accounts"));
    }

    [Fact]
    public async Task A_stopped_server_fails_the_backup_and_run_due_raises_the_instance_alert()
    {
        using var f = new DataFolder();
        var id = await f.AddInstanceAsync();
        await f.RunAsync("plan", "set", "--local-folder", f.Dir("backups"));
        f.StopSql();
        var (code, output, _) = await f.RunAsync("backup");
        Assert.Equal(3, code);
        Assert.Contains("Cannot connect to SQL Server", output);
        Assert.Equal(0, (await f.RunAsync("run-due")).Code);
        (code, output, _) = await f.RunAsync("status");
        Assert.Equal(3, code);
        Assert.Contains("open problem: instance:" + id, output);
    }
}
