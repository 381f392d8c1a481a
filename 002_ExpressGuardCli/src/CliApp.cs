/*
 * Parses the expressguard-cli arguments and turns each command into calls on the settings, status
 * and credential stores, the backup runner, SQL hosts, destinations, the notification hub and
 * licensing, writing results to the writers it is given. RunAsync picks a handler by the first
 * word, ignoring case, and passes it the remaining words. Handlers use Options to split --name
 * value pairs from positional words, and Env to read secrets from named environment variables
 * rather than from the arguments. Commands that change configuration load the settings, change
 * them and save them back, keeping secrets in the credential store under sql: or dest: plus the
 * item's Id, or under encryption. Handlers return 0 on success and 2 through Fail for bad usage or
 * a refused action; run-due, backup, restore-test, status, check, history and destination test
 * return 3 when they find a failure or warning.
 */
using ExpressGuard.Core.Config;
using ExpressGuard.Core.Destinations;
using ExpressGuard.Core.Engine;

namespace ExpressGuard.Cli;

/// <summary>Everything the CLI can do, for people who do not want the tray app or want to script it: back up now, check that every destination still works,
/// point ExpressGuard at a new SQL Server instance or off-site destination, change the plan, decrypt an off-site copy after a disaster.</summary>
public static class CliApp
{
    /// <summary>
    /// Printed as it stands for help or when no command is given. The closing quotes sit at column
    /// zero, so the raw literal keeps every leading space and the column layout shown here.
    /// </summary>
    public const string Usage = """
ExpressGuard command line

  expressguard-cli run-due                          what the scheduled task runs each minute: whatever is due
  expressguard-cli backup [--instance <id|server>] [--database <name>] [--kind full|diff|log]
  expressguard-cli restore-test [--instance <id|server>] [--database <name>]
  expressguard-cli status                           per database: last backups, off-site copy, restore test; exit 3 on a problem
  expressguard-cli check                            connects to every instance and tests every destination
  expressguard-cli list-backups [--database <name>]
  expressguard-cli history [--instance <id|server>] [--database <name>] [--count <n>]   what SQL Server itself recorded in msdb, whoever made the backup: type, time, size, checksums, damaged, copy-only, file; exit 3 on a warning
  expressguard-cli instance add --server <.\SQLEXPRESS> [--sql-login <user> --password-env <VAR>] [--databases a,b] [--no-system]
  expressguard-cli instance list | remove <id> | grant-system [<id>]   (lets the scheduled task, which runs as SYSTEM, back up: SYSTEM becomes sysadmin)
  expressguard-cli destination add --kind folder|sftp|s3|azure --name <label> [--location <path|dir|prefix>] [--host <h> --port <n> --user <u>]
                                  [--bucket <bucket|container>] [--region <r>] [--endpoint <url>] [--secret-env <VAR>] [--keep-days <n>]
  expressguard-cli destination list | test <id> [--accept-host-key] | remove <id>
  expressguard-cli plan show | set [--local-folder <p>] [--full-at HH:mm] [--diff-hours <n>] [--log-minutes <n>] [--keep-days <n>]
                                  [--compression on|off] [--verify on|off] [--restore-test-day sunday|off] [--restore-test-at HH:mm] [--restore-test-folder <p>]
  expressguard-cli encryption on --passphrase-env <VAR> | off
  expressguard-cli alerts list | remove <name|id> | test <name|id> | sample [<event>]      (licensed: alerts go to YOUR Slack, Teams, Discord, Google Chat, PagerDuty, webhook or SMTP server)
  expressguard-cli alerts add slack|teams|discord|googlechat|pagerduty|webhook --name <label> --target-env <VAR>      (VAR holds the webhook URL / PagerDuty key)
  expressguard-cli alerts add smtp --name <label> --host <h> [--port <n>] [--security starttls|ssl|none] [--user <u> --password-env <VAR>] --from <a> --to <a,b>
  expressguard-cli alerts tray on|off | recovery on|off
  expressguard-cli decrypt <file.egz> <output.bak> --passphrase-env <VAR>
  expressguard-cli license status | trial <email> | activate <key> <email> | import <license file>

ExpressGuard needs administrator rights to change settings. Local backups are plain SQL Server .bak files you can restore with RESTORE DATABASE.
""";

    /// <summary>
    /// Returns the process exit code instead of exiting, and writes normal results to output and
    /// failures to error, so the caller decides how the process ends.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error, CancellationToken ct = default)
    {
        // With no arguments the usage is printed but 2 is returned, so a bare call counts as a
        // usage error; an explicit -h, --help or help returns 0.
        if (args.Length == 0 || args[0] is "-h" or "--help" or "help") { await output.WriteLineAsync(Usage); return args.Length == 0 ? 2 : 0; }

        // Only UnauthorizedAccessException is turned into a message and exit code 2 here; any
        // other exception a handler lets through leaves RunAsync.
        try
        {
            // Licensing is set up before any handler runs, because several handlers check
            // IsPaidEdition or print the status text; the help path above skips this step.
            Core.Licensing.AppLicense.Initialize();
            // The command word is matched ignoring case, and args[1..] hands each handler only the
            // words after it, so BACKUP --kind log reaches BackupAsync as [--kind, log].
            switch (args[0].ToLowerInvariant())
            {
                case "run-due": return await RunDueAsync(output, ct);
                case "backup": return await BackupAsync(args[1..], output, error, ct);
                case "restore-test": return await RestoreTestAsync(args[1..], output, error, ct);
                case "status": return Status(output);
                case "check": return await CheckAsync(output, ct);
                case "list-backups": return ListBackups(args[1..], output);
                case "instance": return Instance(args[1..], output, error);
                case "history": return await HistoryAsync(args[1..], output, error, ct);
                case "destination": return await DestinationAsync(args[1..], output, error, ct);
                case "plan": return Plan(args[1..], output, error);
                case "encryption": return Encryption(args[1..], output, error);
                case "decrypt": return Decrypt(args[1..], output, error, ct);
                case "alerts": return await AlertsAsync(args[1..], output, error, ct);
                case "license": return await LicenseAsync(args[1..], output, error);
                default: return Fail(error, $"Unknown command '{args[0]}'. Run expressguard-cli help.");
            }
        }
        catch (UnauthorizedAccessException ex) { return Fail(error, $"Access denied ({ex.Message}). Run as administrator."); }
    }

    /// <summary>
    /// Shared failure path: writes the message to the error writer and returns 2. Env writes its
    /// own message, and some callers then return 2 directly to avoid a second line.
    /// </summary>
    private static int Fail(TextWriter error, string message) { error.WriteLine(message); return 2; }

    /// <summary>
    /// A word starting with -- names an option and takes the next word as its value, unless that
    /// word also starts with --; otherwise the value is the string "true". Example: [a.egz, b.bak,
    /// --passphrase-env, PW, --verify] gives positional [a.egz, b.bak] and options {passphrase-env:
    /// PW, verify: true}. Keys compare ignoring case, and a repeated option keeps its last value.
    /// </summary>
    private static Dictionary<string, string?> Options(IEnumerable<string> args, out List<string> positional)
    {
        Dictionary<string, string?> options = new(StringComparer.OrdinalIgnoreCase);
        positional = [];
        var list = args.ToList();
        for (var i = 0; i < list.Count; i++)
        {
            // Single-dash words such as -3 do not start with --, so they are positional or, after
            // an option name, taken as its value, as in --diff-hours -3.
            if (!list[i].StartsWith("--", StringComparison.Ordinal)) { positional.Add(list[i]); continue; }
            var name = list[i][2..];
            // ++i consumes the value word so the loop does not also see it as a positional word.
            options[name] = i + 1 < list.Count && !list[i + 1].StartsWith("--", StringComparison.Ordinal) ? list[++i] : "true";
        }
        return options;
    }

    /// <summary>
    /// The option holds the name of an environment variable, not the secret itself. An absent
    /// option returns null with bad false, which lets callers treat the secret as optional; a named
    /// variable that is unset or empty writes its own message and sets bad, and callers then return
    /// 2.
    /// </summary>
    private static string? Env(Dictionary<string, string?> o, string key, TextWriter error, out bool bad)
    {
        bad = false;
        if (!o.TryGetValue(key, out var name)) return null;
        var value = Environment.GetEnvironmentVariable(name ?? "");
        if (string.IsNullOrEmpty(value)) { error.WriteLine($"The environment variable {name} is empty or not set."); bad = true; }
        return value;
    }

    /// <summary>
    /// Only on or true, ignoring case, or 1 count as on; off, yes or any other word is off. A bare
    /// flag such as --verify arrives from Options as "true" and so switches on.
    /// </summary>
    private static bool On(string v) => v.Equals("on", StringComparison.OrdinalIgnoreCase) || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1";

    // ---- commands ----

    private static async Task<int> RunDueAsync(TextWriter output, CancellationToken ct)
    {
        // Passes no progress callback, so only the summary lines below are printed for the
        // scheduled run.
        var results = await Runner.RunDueAsync(progress: null, ct: ct);
        if (results is null) return 0; // another run is in progress: nothing to report
        foreach (var (name, kind, r) in results) await output.WriteLineAsync($"{(r.Ok ? "ok    " : "FAILED")} {name} {kind}: {r.Message}");
        // Exit 3 if any single job failed, even when the others succeeded.
        return results.Any(r => !r.Result.Ok) ? 3 : 0;
    }

    private static async Task<int> BackupAsync(string[] args, TextWriter output, TextWriter error, CancellationToken ct)
    {
        var options = Options(args, out _);
        // The kind defaults to full when --kind is absent. An unknown word, or a bare --kind whose
        // value is "true", maps to null and is rejected below; the cast on the first arm makes the
        // switch type JobKind? so null is a legal arm.
        var kind = options.TryGetValue("kind", out var k)
            ? k!.ToLowerInvariant() switch { "full" => (JobKind?)JobKind.Full, "diff" => JobKind.Diff, "log" => JobKind.Log, _ => null }
            : JobKind.Full;
        if (kind is null) return Fail(error, "--kind must be full, diff or log.");

        // GetValueOrDefault gives null for an absent --instance or --database, and these are
        // passed to the runner as they are; progress messages go to output.WriteLine.
        var results = await Runner.RunNowAsync(options.GetValueOrDefault("instance"), options.GetValueOrDefault("database"), kind.Value, progress: output.WriteLine, ct: ct);
        if (results is null) return Fail(error, "Another ExpressGuard run is in progress. Try again in a minute.");
        // An empty result list is not an error: the message is printed and the exit code stays 0.
        if (results.Count == 0) await output.WriteLineAsync("Nothing to back up (no instance or database matched).");
        // Skipped is looked at only for successful results, so a failed result shows FAILED
        // whatever its Skipped flag.
        foreach (var (name, _, r) in results) await output.WriteLineAsync($"{(r.Ok ? r.Skipped ? "skip  " : "ok    " : "FAILED")} {name}: {r.Message}");
        return results.Any(r => !r.Result.Ok) ? 3 : 0;
    }

    private static async Task<int> RestoreTestAsync(string[] args, TextWriter output, TextWriter error, CancellationToken ct)
    {
        var options = Options(args, out _);
        // The license check comes before the runner is called, so an unlicensed call never starts
        // a run and returns 2.
        if (!Core.Licensing.AppLicense.IsPaidEdition) return Fail(error, "The restore test needs a license or the free trial.");
        var results = await Runner.RunNowAsync(options.GetValueOrDefault("instance"), options.GetValueOrDefault("database"), JobKind.RestoreTest, progress: output.WriteLine, ct: ct);
        if (results is null) return Fail(error, "Another ExpressGuard run is in progress. Try again in a minute.");
        // Unlike BackupAsync there is no message for an empty result list: nothing is printed and
        // 0 is returned.
        foreach (var (name, _, r) in results) await output.WriteLineAsync($"{(r.Ok ? r.Skipped ? "skip  " : "ok    " : "FAILED")} {name}: {r.Message}");
        return results.Any(r => !r.Result.Ok) ? 3 : 0;
    }

    private static int Status(TextWriter output)
    {
        // Settings are used only for the no-instance hint at the end; every per-database line
        // comes from the saved status.
        var settings = SettingsStore.Load();
        var status = StatusStore.Load();
        output.WriteLine(Core.Licensing.AppLicense.StatusText());
        // HeartbeatUtc stays null until a run has been recorded, and the message then points at
        // the scheduled task.
        output.WriteLine($"Last run: {(status.HeartbeatUtc.HasValue ? status.HeartbeatUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "never (is the scheduled task installed?)")}");
        var problem = false;
        // Databases are listed by instance id, then by database name.
        foreach (var d in status.Databases.Values.OrderBy(d => d.InstanceId).ThenBy(d => d.Database))
        {
            // A database counts as a problem when its last result is failed, its restore test
            // explicitly failed, or an off-site error is recorded. RestoreTestOk null means there
            // is no restore test result yet, which is shown as - and is not a problem.
            var bad = d.LastResult == "failed" || d.RestoreTestOk == false || d.LastOffsiteError.Length > 0;
            problem |= bad;
            // Stamp is a local function declared below the loop; C# allows calling it here, and it
            // prints - for a null time.
            output.WriteLine($"{(bad ? "PROBLEM" : "ok     ")} {d.Database,-24} full {Stamp(d.LastFullOkUtc)}  diff {Stamp(d.LastDiffOkUtc)}  log {Stamp(d.LastLogOkUtc)}  off-site {Stamp(d.OffsiteCompleteUtc)}  restore-test {(d.RestoreTestOk is null ? "-" : d.RestoreTestOk.Value ? "pass " + Stamp(d.LastRestoreTestUtc) : "FAIL")}");
            // LastError is printed only while LastResult is failed; a non-empty LastError
            // alongside any other result stays hidden.
            if (d.LastError.Length > 0 && d.LastResult == "failed") output.WriteLine($"        last error: {d.LastError}");
            if (d.LastOffsiteError.Length > 0) output.WriteLine($"        off-site: {d.LastOffsiteError}");
        }
        string Stamp(DateTime? t) => t?.ToLocalTime().ToString("MM-dd HH:mm") ?? "-";
        foreach (var p in status.OpenProblems) output.WriteLine($"open problem: {p}");
        // Open problems also force exit 3 even when every database line is ok.
        problem |= status.OpenProblems.Count > 0;
        // Having no instance configured is only a hint and does not change the exit code.
        if (settings.Instances.Count == 0)
            output.WriteLine("No SQL Server instance is set up yet. Add one with: expressguard-cli instance add --server .\\SQLEXPRESS");
        return problem ? 3 : 0;
    }

    private static async Task<int> CheckAsync(TextWriter output, CancellationToken ct)
    {
        var settings = SettingsStore.Load();
        var problem = false;

        // Each instance is checked on its own: a SqlHostException marks a problem and the loop
        // goes on, while any other exception type leaves the method.
        foreach (var inst in settings.Instances)
        {
            try
            {
                // await using disposes the host asynchronously when this block ends, including
                // when ServerInfoAsync or ListDatabasesAsync throws.
                await using ISqlHost host = new SqlHostFactory().Create(inst);
                var version = await host.ServerInfoAsync(ct);
                var dbs = await host.ListDatabasesAsync(ct);
                output.WriteLine($"ok     {inst.Server}: {version}");
                // Only user databases are counted and listed, each followed by its recovery model
                // in lower case.
                output.WriteLine($"       {dbs.Count(d => !d.IsSystem)} user database(s): {string.Join(", ", dbs.Where(d => !d.IsSystem).Select(d => $"{d.Name} ({d.RecoveryModel.ToLowerInvariant()})"))}");
            }
            catch (SqlHostException ex) { problem = true; output.WriteLine($"FAILED {inst.Server}: {ex.Message}"); }
        }

        try
        {
            // Proves that the current account can write to the local folder by creating the folder
            // if needed, then writing and deleting a marker file; IO and access errors are
            // reported as a problem rather than thrown.
            Directory.CreateDirectory(settings.Plan.LocalFolder);
            var test = Path.Combine(settings.Plan.LocalFolder, ".expressguard-write-test");
            File.WriteAllText(test, "x"); File.Delete(test);
            output.WriteLine($"ok     local folder {settings.Plan.LocalFolder} is writable by this account (SQL Server's own account needs write access too: the first backup shows it)");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { problem = true; output.WriteLine($"FAILED local folder {settings.Plan.LocalFolder}: {ex.Message}"); }

        foreach (var dest in settings.Destinations)
        {
            try
            {
                // Each destination is built, tested and disposed in turn; only
                // DestinationException is caught, so one failing destination does not stop the
                // test of the others.
                using var d = new DestinationFactory().Create(dest);
                await d.TestAsync(ct);
                output.WriteLine($"ok     destination {dest.DisplayName} ({dest.Kind})");
            }
            catch (DestinationException ex) { problem = true; output.WriteLine($"FAILED destination {dest.DisplayName}: {ex.Message}"); }
        }
        // Exit 3 if any instance, the local folder or any destination failed.
        return problem ? 3 : 0;
    }

    private static int ListBackups(string[] args, TextWriter output)
    {
        var options = Options(args, out _);
        var settings = SettingsStore.Load();
        foreach (var inst in settings.Instances)
        {
            // When the manifest directory does not exist, the empty collection expression skips
            // the instance without an exception.
            foreach (var file in Directory.Exists(Paths.ManifestDir)
                ? Directory.EnumerateFiles(Paths.ManifestDir, FileNames.Sanitize(inst.Id) + "_*.json")
                : [])
            {
                // Each manifest is read whole; a file that deserializes to null is skipped.
                var m = System.Text.Json.JsonSerializer.Deserialize<Manifest>(File.ReadAllText(file));
                if (m is null) continue;
                // The database filter compares ignoring case and is applied to the whole manifest
                // before any of its entries are listed.
                if (options.TryGetValue("database", out var db) && !m.Database.Equals(db, StringComparison.OrdinalIgnoreCase)) continue;
                // Entries print oldest first. Sizes are in MiB: 1048576 is 1024 × 1024, so an
                // entry of 5,242,880 bytes prints as 5.0 MB. The off-site column joins the keys of
                // Copies with commas, or shows - when there are none.
                foreach (var e in m.Entries.OrderBy(e => e.TimeUtc))
                    output.WriteLine($"{e.TimeUtc.ToLocalTime():yyyy-MM-dd HH:mm}  {m.Database,-20} {e.Kind,-5} {e.SizeBytes / 1048576.0,9:N1} MB  {(e.Verified ? "verified  " : "UNVERIFIED")}  off-site: {(e.Copies.Count == 0 ? "-" : string.Join(",", e.Copies.Keys))}  {e.File}");
            }
        }
        // Always 0: unverified entries are shown but do not change the exit code.
        return 0;
    }

    private static int Instance(string[] args, TextWriter output, TextWriter error)
    {
        // Settings are loaded only once a subcommand word is known to exist, and Options sees only
        // the words after it, so for remove <id> the id is the first positional word.
        if (args.Length == 0) return Fail(error, "Use: instance add | list | remove");
        var settings = SettingsStore.Load();
        var options = Options(args[1..], out var pos);
        switch (args[0].ToLowerInvariant())
        {
            case "list":
                // Shows either the explicit database list or all user databases, depending on
                // AllUserDatabases.
                foreach (var i in settings.Instances)
                    output.WriteLine($"{i.Id}  {i.Server}  {i.Auth}{(i.AllUserDatabases ? "  all user databases" : "  " + string.Join(",", i.Databases))}");
                return 0;
            case "add":
            {
                // A bare --server arrives from Options as "true" and is treated as missing.
                if (!options.TryGetValue("server", out var server) || server == "true") return Fail(error, "--server is required, for example --server .\\SQLEXPRESS");
                // System databases are included unless --no-system is present; only the presence
                // of that key matters, not its value.
                var instance = new InstanceConfig { Server = server, IncludeSystemDatabases = !options.ContainsKey("no-system") };
                if (options.ContainsKey("sql-login"))
                {
                    instance.Auth = SqlAuthMode.SqlLogin;
                    instance.User = options["sql-login"];
                    // For a SQL login the password must come through --password-env; it is stored
                    // under sql: plus the new instance's Id, the same key that remove deletes.
                    var pwd = Env(options, "password-env", error, out var bad);
                    if (bad || pwd is null) return Fail(error, "--password-env <VAR> is required with --sql-login.");
                    CredentialStore.Set("sql:" + instance.Id, pwd);
                }
                if (options.TryGetValue("databases", out var dbs) && dbs != "true")
                {
                    instance.AllUserDatabases = false;
                    // Splits on commas, trims and drops empty names, so a,,b gives [a, b]; giving
                    // a list also turns off AllUserDatabases.
                    instance.Databases = dbs.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                }
                settings.Instances.Add(instance);
                // Settings are saved only after every check above has passed, so a refused add
                // leaves the saved instance list unchanged.
                SettingsStore.Save(settings);
                output.WriteLine($"Added instance {instance.Id}: {instance.Server}");
                return 0;
            }
            case "grant-system": // lets the scheduled task (which runs as SYSTEM) connect: SYSTEM becomes a sysadmin login.
            {
                // With no id the first configured instance is used; otherwise the word must equal
                // an Id exactly, or equal the server name ignoring case.
                var instance = settings.Instances.FirstOrDefault(i => pos.Count == 0 || i.Id == pos[0] || i.Server.Equals(pos[0], StringComparison.OrdinalIgnoreCase));
                if (instance is null) return Fail(error, "No such instance. Add it first.");
                try
                {
                    // A fresh config with Windows auth is built so that the connection uses the
                    // current Windows account even when the stored instance uses a SQL login.
                    var host = new SqlHost(new InstanceConfig { Server = instance.Server, Auth = SqlAuthMode.Windows }); // the current account, not SYSTEM: it must be a sysadmin
                    // The async calls are waited on synchronously because Instance is a
                    // synchronous handler; the finally block disposes the host whether the grant
                    // succeeds or throws.
                    try { host.GrantSystemAccountAsync().GetAwaiter().GetResult(); } finally { host.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
                    output.WriteLine($"NT AUTHORITY\\SYSTEM can now back up {instance.Server} (it is a sysadmin there). The scheduled task runs as SYSTEM.");
                    return 0;
                }
                catch (SqlHostException ex) { return Fail(error, "Could not grant access: " + ex.Message + " Run this as a Windows account that is a SQL Server administrator, or use a SQL login (instance add --sql-login)."); }
            }
            case "remove":
                if (pos.Count == 0) return Fail(error, "Use: instance remove <id>");
                // Removal is by exact Id. Settings are saved even when nothing matched; the stored
                // SQL password is removed only when an instance was removed, and a miss returns 2.
                var removed = settings.Instances.RemoveAll(i => i.Id == pos[0]);
                SettingsStore.Save(settings);
                if (removed > 0) CredentialStore.Remove("sql:" + pos[0]);
                output.WriteLine(removed > 0 ? "Removed (existing backup files are left in place)." : "No such instance.");
                return removed > 0 ? 0 : 2;
            default: return Fail(error, "Use: instance add | list | remove");
        }
    }

    private static async Task<int> DestinationAsync(string[] args, TextWriter output, TextWriter error, CancellationToken ct)
    {
        if (args.Length == 0) return Fail(error, "Use: destination add | list | test | remove");
        var settings = SettingsStore.Load();
        var options = Options(args[1..], out var pos);
        switch (args[0].ToLowerInvariant())
        {
            case "list":
                // The bucket is appended only when one is set; Location and Host print as stored,
                // even when empty.
                foreach (var d in settings.Destinations)
                    output.WriteLine($"{d.Id}  {d.DisplayName}  {d.Kind}  {(d.Enabled ? "on" : "off")}  {d.Location}  {d.Host}{(d.Bucket.Length > 0 ? " bucket " + d.Bucket : "")}");
                return 0;
            case "add":
            {
                // The word azure is rewritten to the enum name AzureBlob, and other kinds parse
                // against DestinationKind ignoring case; a missing --kind fails the first test.
                if (!options.TryGetValue("kind", out var kindText) || !Enum.TryParse(kindText == "azure" ? "AzureBlob" : kindText, true, out DestinationKind kind))
                    return Fail(error, "--kind must be folder, sftp, s3 or azure.");
                // Absent string options become empty strings so the length checks below work; the
                // name falls back to the kind name and the region to us-east-1.
                var dest = new DestinationConfig
                {
                    Kind = kind,
                    Name = options.GetValueOrDefault("name") ?? kind.ToString(),
                    Location = options.GetValueOrDefault("location") ?? "",
                    Host = options.GetValueOrDefault("host") ?? "",
                    User = options.GetValueOrDefault("user") ?? "",
                    Bucket = options.GetValueOrDefault("bucket") ?? "",
                    Region = options.GetValueOrDefault("region") ?? "us-east-1",
                    ServiceUrl = options.GetValueOrDefault("endpoint") ?? "",
                };
                // Port and keep-days are applied only when they parse as integers; any other value
                // is ignored without a message, and the property keeps whatever DestinationConfig
                // set.
                if (options.TryGetValue("port", out var port) && int.TryParse(port, out var p)) dest.Port = p;
                if (options.TryGetValue("keep-days", out var kd) && int.TryParse(kd, out var days)) dest.KeepDays = days;
                var secret = Env(options, "secret-env", error, out var bad);
                // Env has already written the reason, so this returns 2 without a second message.
                if (bad) return 2;
                // Every kind except folder needs a secret, and the checks below enforce each
                // kind's required fields. All of them run before the secret is stored, so a
                // rejected add leaves no credential behind.
                if (kind != DestinationKind.Folder && secret is null) return Fail(error, "--secret-env <VAR> is required (password, secret key, or Azure connection string / SAS URL).");
                if (kind == DestinationKind.Sftp && (dest.Host.Length == 0 || dest.User.Length == 0)) return Fail(error, "SFTP needs --host and --user.");
                if (kind == DestinationKind.S3 && (dest.Bucket.Length == 0 || dest.User.Length == 0)) return Fail(error, "S3 needs --bucket and --user (the access key id).");
                if (kind == DestinationKind.Folder && dest.Location.Length == 0) return Fail(error, "A folder destination needs --location.");
                // The secret is keyed by dest: plus the new Id, the key that remove deletes.
                if (secret is not null) CredentialStore.Set("dest:" + dest.Id, secret);
                settings.Destinations.Add(dest);
                SettingsStore.Save(settings);
                output.WriteLine($"Added destination {dest.Id}: {dest.DisplayName}. Test it with: expressguard-cli destination test {dest.Id}");
                return 0;
            }
            case "test":
            {
                if (pos.Count == 0) return Fail(error, "Use: destination test <id> [--accept-host-key]");
                var d = settings.Destinations.FirstOrDefault(d => d.Id == pos[0]);
                if (d is null) return Fail(error, "No such destination.");
                try
                {
                    using var dest = new DestinationFactory().Create(d);
                    // Accepting any host key is off unless --accept-host-key is given; it applies
                    // only to SFTP and only to this one test.
                    if (dest is SftpDestination sftp) sftp.AcceptAnyHostKey = options.ContainsKey("accept-host-key");
                    // A failed test is printed to output rather than to error, and returns 3 like
                    // the other check commands.
                    await dest.TestAsync(ct);
                    // Keep the server's key the first time we ever connected, so a later one is recognised as changed.
                    if (dest is SftpDestination s && d.HostKeySha256.Length == 0 && s.LearnedHostKey is { Length: > 0 } key)
                    {
                        // The key is saved only when no fingerprint was stored before and the
                        // connection learned one, so an existing fingerprint is never overwritten
                        // here.
                        d.HostKeySha256 = key; SettingsStore.Save(settings);
                        output.WriteLine("Accepted the SFTP host key " + key);
                    }
                    output.WriteLine("ok: " + d.DisplayName);
                    return 0;
                }
                catch (DestinationException ex) { output.WriteLine("FAILED: " + ex.Message); return 3; }
            }
            case "remove":
            {
                if (pos.Count == 0) return Fail(error, "Use: destination remove <id>");
                // Same as instance remove: exact Id match, settings saved either way, the
                // credential removed only on a hit, and 2 when nothing matched.
                var removed = settings.Destinations.RemoveAll(d => d.Id == pos[0]);
                SettingsStore.Save(settings);
                if (removed > 0) CredentialStore.Remove("dest:" + pos[0]);
                output.WriteLine(removed > 0 ? "Removed (files already copied there are left in place)." : "No such destination.");
                return removed > 0 ? 0 : 2;
            }
            default: return Fail(error, "Use: destination add | list | test | remove");
        }
    }

    private static int Plan(string[] args, TextWriter output, TextWriter error)
    {
        var settings = SettingsStore.Load();
        var plan = settings.Plan;
        // With no subcommand, or with show, the plan is printed; a null RestoreTestDay shows as
        // off.
        if (args.Length == 0 || args[0].Equals("show", StringComparison.OrdinalIgnoreCase))
        {
            output.WriteLine($"local folder {plan.LocalFolder}; full at {plan.FullAt}; differential every {plan.DiffEveryHours} h; log every {plan.LogEveryMinutes} min; keep {plan.KeepLocalDays} days; compression {(plan.Compression ? "on" : "off")}; verify {(plan.Verify ? "on" : "off")}; restore test {(plan.RestoreTestDay?.ToString() ?? "off")} {plan.RestoreTestAt}; off-site encryption {(settings.EncryptOffsite ? "on" : "off")}");
            return 0;
        }
        // Each option changes the loaded plan in memory; the first invalid or unknown option
        // returns before SettingsStore.Save, so nothing from that call is saved.
        if (!args[0].Equals("set", StringComparison.OrdinalIgnoreCase)) return Fail(error, "Use: plan show | plan set ...");
        foreach (var (key, value) in Options(args[1..], out _))
        {
            switch (key.ToLowerInvariant())
            {
                // The ! is sound because Options never stores null; a bare flag gives the text
                // "true".
                case "local-folder": plan.LocalFolder = value!; break;
                case "full-at":
                    if (!Scheduler.TryParseTime(value!, out _)) return Fail(error, "--full-at must be HH:mm");
                    plan.FullAt = value!; break;
                // Negative counts are raised to 0: -3 is taken as a value because it starts with a
                // single dash, so --diff-hours -3 stores 0.
                case "diff-hours": plan.DiffEveryHours = Math.Max(0, int.Parse(value!)); break;
                case "log-minutes": plan.LogEveryMinutes = Math.Max(0, int.Parse(value!)); break;
                case "keep-days": plan.KeepLocalDays = Math.Max(0, int.Parse(value!)); break;
                // Uses On, so --compression off turns compression off and a bare --compression
                // turns it on.
                case "compression": plan.Compression = On(value!); break;
                case "verify": plan.Verify = On(value!); break;
                case "restore-test-day":
                    // off clears the day; any other word must be a DayOfWeek name, matched
                    // ignoring case, so sunday becomes DayOfWeek.Sunday.
                    plan.RestoreTestDay = value!.Equals("off", StringComparison.OrdinalIgnoreCase) ? null : Enum.Parse<DayOfWeek>(value!, true); break;
                case "restore-test-at":
                    // Times are checked with the scheduler's own parser and then stored as the
                    // text that was given.
                    if (!Scheduler.TryParseTime(value!, out _)) return Fail(error, "--restore-test-at must be HH:mm");
                    plan.RestoreTestAt = value!; break;
                case "restore-test-folder": plan.RestoreTestFolder = value!; break;
                default: return Fail(error, $"Unknown option --{key}");
            }
        }
        SettingsStore.Save(settings);
        output.WriteLine("Saved.");
        return 0;
    }

    private static int Encryption(string[] args, TextWriter output, TextWriter error)
    {
        var settings = SettingsStore.Load();
        // Any first word other than off is treated as turning encryption on, so only the
        // passphrase option is checked on that path.
        if (args.Length == 0) return Fail(error, "Use: encryption on --passphrase-env <VAR> | encryption off");
        if (args[0].Equals("off", StringComparison.OrdinalIgnoreCase))
        {
            // Turning encryption off does not remove the passphrase from the credential store.
            settings.EncryptOffsite = false; SettingsStore.Save(settings);
            output.WriteLine("Off-site copies will no longer be encrypted. (Copies already uploaded stay encrypted.)");
            return 0;
        }
        var pass = Env(Options(args[1..], out _), "passphrase-env", error, out var bad);
        if (bad || pass is null) return Fail(error, "--passphrase-env <VAR> is required.");
        // A passphrase shorter than 8 characters is refused before anything is stored.
        if (pass.Length < 8) return Fail(error, "Use a passphrase of at least 8 characters. Store it somewhere safe: without it the off-site copies cannot be opened.");
        // The passphrase is stored under the key encryption before the flag is set and the
        // settings are saved.
        CredentialStore.Set("encryption", pass);
        settings.EncryptOffsite = true;
        SettingsStore.Save(settings);
        output.WriteLine("Off-site copies will be encrypted (AES-256-GCM). KEEP THE PASSPHRASE SAFE: ExpressGuard cannot recover it.");
        return 0;
    }

    private static async Task<int> HistoryAsync(string[] args, TextWriter output, TextWriter error, CancellationToken ct)
    {
        var options = Options(args, out _);
        var settings = SettingsStore.Load();

        // Defaults to 15 backup sets per database; --count must be a whole number of at least 1
        // and is capped at 200, so --count 500 asks for 200.
        var count = 15;
        if (options.TryGetValue("count", out var c))
        {
            if (!int.TryParse(c, out var n) || n < 1) return Fail(error, "--count must be a positive number.");
            count = Math.Clamp(n, 1, 200);
        }
        // --instance matches an Id or a server name, ignoring case; without it every configured
        // instance is queried, and a filter that matches nothing is an error.
        var instances = settings.Instances
            .Where(i => !options.TryGetValue("instance", out var want) || Match(i, want!)).ToList();
        if (instances.Count == 0) return Fail(error, "No such SQL Server instance is set up. See: instance list");

        // The backup folder, so a copy made outside ExpressGuard can be told apart from one made inside it.
        var local = settings.Plan.LocalFolder?.Trim() ?? "";
        // Trailing backslashes are trimmed and exactly one is added, so D:\Backups and D:\Backups\
        // both become D:\Backups\; the separator stops D:\Backups2\x.bak from matching. An empty
        // folder leaves ours null, and then no device counts as ours.
        var ours = local.Length == 0 ? null : local.TrimEnd('\\') + "\\";
        // warned decides exit 3; foundDb records whether any database passed the filters.
        var warned = false;
        var foundDb = false;

        foreach (var inst in instances)
        {
            // A connection or query failure on one instance is printed, counts as a warning, and
            // the next instance is still tried.
            try
            {
                await using ISqlHost host = new SqlHostFactory().Create(inst);
                // Only online user databases are shown; --database narrows them by name, ignoring
                // case.
                var dbs = (await host.ListDatabasesAsync(ct)).Where(d => !d.IsSystem && d.IsOnline
                    && (!options.TryGetValue("database", out var want) || d.Name.Equals(want, StringComparison.OrdinalIgnoreCase)));
                foreach (var db in dbs)
                {
                    foundDb = true;
                    var sets = await host.BackupHistoryAsync(db.Name, take: count, ct);
                    output.WriteLine($"{inst.Server}  {db.Name}  ({db.RecoveryModel.ToLowerInvariant()} recovery)");
                    // A database with no recorded backup is printed but does not count as a
                    // warning.
                    if (sets.Count == 0) { output.WriteLine("  SQL Server has no backup recorded for this database."); continue; }
                    output.WriteLine("  Finished (local)   Type          Size       Checksums  Damaged  Copy-only  File");
                    foreach (var s in sets)
                        output.WriteLine($"  {s.FinishUtc.ToLocalTime():yyyy-MM-dd HH:mm}   {s.TypeName,-12}  {s.SizeBytes / 1048576.0,7:N1} MB  {(s.HasChecksums ? "yes" : "NO"),-9}  {(s.IsDamaged ? "YES" : "no"),-7}  {(s.IsCopyOnly ? "yes" : "no"),-9}  {s.Device}");

                    // An unchecksummed, damaged, copy-only or external backup is worth a look.
                    foreach (var w in BackupHistory.Assess(sets, dev => ours is not null && dev.StartsWith(ours, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Each message that Assess yields is printed and makes the exit code 3;
                        // the predicate tells it which devices lie under the local backup folder.
                        warned = true;
                        output.WriteLine("  WARNING: " + w);
                    }
                    output.WriteLine();
                }
            }
            catch (SqlHostException ex) { warned = true; output.WriteLine($"FAILED {inst.Server}: {ex.Message}"); }
        }
        // A named database that matched nothing is a usage error only when nothing else went
        // wrong; if an instance failed, its FAILED line stands and 3 is returned instead.
        if (!foundDb && !warned && options.TryGetValue("database", out var dbName))
            return Fail(error, "No such online user database: " + dbName);
        return warned ? 3 : 0;
    }

    /// <summary>
    /// Both the Id and the server name compare ignoring case here.
    /// </summary>
    private static bool Match(InstanceConfig i, string want) => i.Id.Equals(want, StringComparison.OrdinalIgnoreCase) || i.Server.Equals(want, StringComparison.OrdinalIgnoreCase);

    private static int Decrypt(string[] args, TextWriter output, TextWriter error, CancellationToken ct)
    {
        var options = Options(args, out var pos);
        // Exactly two positional words are required, the input and the output; options may appear
        // anywhere, since Options consumes the variable name after --passphrase-env.
        if (pos.Count != 2) return Fail(error, "Use: decrypt <file.egz> <output.bak> --passphrase-env <VAR>");
        var pass = Env(options, "passphrase-env", error, out var bad);
        if (bad || pass is null) return Fail(error, "--passphrase-env <VAR> is required.");
        // Invalid data, IO and cryptographic errors all end as exit 2 with their message.
        try { BackupCrypto.Decrypt(pos[0], pos[1], pass, ct); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or System.Security.Cryptography.CryptographicException) { return Fail(error, "Cannot decrypt: " + ex.Message); }
        output.WriteLine("Decrypted to " + pos[1] + ". Restore it with RESTORE DATABASE ... FROM DISK.");
        return 0;
    }

    private static async Task<int> AlertsAsync(string[] args, TextWriter output, TextWriter error, CancellationToken ct)
    {
        if (args.Length == 0) return Fail(error, "Use: alerts list | add | remove | test | sample | tray | recovery");
        // One hub serves every subcommand.
        var hub = new Core.Notifications.NotificationHub();
        var options = Options(args[1..], out var pos);
        // The exception types caught below become exit 2 with their message, plus an administrator
        // hint for access errors; any other exception propagates to RunAsync.
        try
        {
            switch (args[0].ToLowerInvariant())
            {
                case "list":
                {
                    var all = await hub.ListAsync(ct);
                    if (all.Count == 0) output.WriteLine("No notification destinations. Add one with: alerts add ...");
                    // Ids print in N format, 32 hex digits without hyphens; test and remove accept
                    // that form or the hyphenated one.
                    foreach (var d in all)
                        output.WriteLine($"{d.Id:N}  {d.Kind,-10} {d.Name}  {d.TargetHint}  {(d.Enabled ? (d.ConsecutiveFailures > 0 ? "FAILING: " + d.LastError : "working") : "OFF: " + d.DisabledReason)}");
                    return 0;
                }
                case "add":
                {
                    // Only adding needs the paid edition; list, test, remove, sample, tray and
                    // recovery do not check it.
                    if (!Core.Licensing.AppLicense.IsPaidEdition) return Fail(error, "Notification destinations need a license or the free trial (the tray message works without). See: license status");
                    // Exactly one positional word, the kind, and a --name option are required.
                    if (pos.Count != 1 || !options.TryGetValue("name", out var name)) return Fail(error, "Use: alerts add <kind> --name <label> ...");
                    string target; TelteFen.NotificationCentral.DestinationKind kind;
                    if (pos[0].Equals("smtp", StringComparison.OrdinalIgnoreCase))
                    {
                        kind = TelteFen.NotificationCentral.DestinationKind.Smtp;
                        // The SMTP password is optional: with no --password-env, pass stays null,
                        // but a named variable that is empty still stops here with 2.
                        var pass = Env(options, "password-env", error, out var bad); if (bad) return 2;
                        // starttls is the default, and any unrecognised word also falls back to
                        // it.
                        var security = (options.GetValueOrDefault("security") ?? "starttls").ToLowerInvariant() switch
                        {
                            "ssl" => TelteFen.NotificationCentral.SmtpSecurity.SslOnConnect,
                            "none" => TelteFen.NotificationCentral.SmtpSecurity.None,
                            _ => TelteFen.NotificationCentral.SmtpSecurity.StartTls,
                        };
                        // Recipients split on commas or semicolons with blanks dropped, so
                        // a@x;b@y, gives two addresses.
                        var to = (options.GetValueOrDefault("to") ?? "").Split(',', ';').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                        // When --port is missing or not a number, the port follows the security
                        // mode: 465 for SSL on connect, 587 otherwise. ToTarget turns the settings
                        // into the target string that is stored.
                        target = new TelteFen.NotificationCentral.SmtpSettings(
                            options.GetValueOrDefault("host") ?? "", int.TryParse(options.GetValueOrDefault("port"), out var p) ? p : security == TelteFen.NotificationCentral.SmtpSecurity.SslOnConnect ? 465 : 587,
                            security, options.GetValueOrDefault("user"), pass, options.GetValueOrDefault("from") ?? "", null, to).ToTarget();
                    }
                    else
                    {
                        // LocalTray and Smtp are refused on this path; Smtp because it has its own
                        // branch above.
                        if (!TelteFen.NotificationCentral.DestinationKinds.TryParse(pos[0], out kind) || kind == TelteFen.NotificationCentral.DestinationKind.LocalTray || kind == TelteFen.NotificationCentral.DestinationKind.Smtp)
                            return Fail(error, "Unknown kind. Use slack, teams, discord, googlechat, pagerduty, webhook or smtp.");
                        var env = Env(options, "target-env", error, out var bad); if (bad || env is null) return Fail(error, "--target-env <VAR> is required (the variable holds the URL or key).");
                        target = env;
                    }
                    // The destination is created first and then tested; add returns 0 whatever the
                    // test outcome, which is only printed.
                    var created = await hub.CreateAsync(kind, name, target, ct: ct);
                    output.WriteLine($"Added {created.Destination.Name} ({created.Destination.Id:N}). Testing...");
                    var test = await hub.TestAsync(created.Destination.Id, ct);
                    output.WriteLine(test.Outcome.Equals("Sent", StringComparison.OrdinalIgnoreCase) ? "Test delivered." : $"Test result: {test.Outcome}" + (test.Error is null ? "" : $" - {test.Error}"));
                    return 0;
                }
                case "test":
                case "remove":
                {
                    if (pos.Count != 1) return Fail(error, $"Use: alerts {args[0]} <name|id>");
                    var all = await hub.ListAsync(ct);
                    // Hyphens are removed from the word so a hyphenated Guid matches the N form;
                    // otherwise a name matches ignoring case, and the first match wins if names
                    // repeat.
                    var d = all.FirstOrDefault(x => x.Id.ToString("N").Equals(pos[0].Replace("-", ""), StringComparison.OrdinalIgnoreCase) || x.Name.Equals(pos[0], StringComparison.OrdinalIgnoreCase));
                    if (d is null) return Fail(error, "No such destination. See: alerts list");
                    if (args[0].Equals("remove", StringComparison.OrdinalIgnoreCase))
                    {
                        await hub.DeleteAsync(d.Id, ct);
                        output.WriteLine("Removed.");
                    }
                    else { var r = await hub.TestAsync(d.Id, ct); output.WriteLine($"Test result: {r.Outcome}" + (r.Error is null ? "" : $" - {r.Error}")); }
                    return 0;
                }
                case "sample":
                {
                    // Only a single word is looked up; with no word or with several, BackupFailed
                    // is sent. An unknown word lists every event id and returns 2.
                    var ev = pos.Count == 1 ? Core.Notifications.ExpressGuardEvents.Find(pos[0]) : Core.Notifications.ExpressGuardEvents.BackupFailed;
                    if (ev is null) return Fail(error, "Events: " + string.Join(", ", Core.Notifications.ExpressGuardEvents.All.Select(e => e.Id)));
                    var sent = await hub.SendSampleAsync(ev, ct);
                    output.WriteLine($"Sample '{ev.Id}' sent to {sent} destination(s).");
                    return 0;
                }
                case "tray" or "recovery":
                {
                    if (pos.Count != 1) return Fail(error, $"Use: alerts {args[0]} on|off");
                    var settings = SettingsStore.Load();
                    // tray sets TrayAlerts and recovery sets NotifyOnRecovery, each parsed with
                    // On.
                    if (args[0].Equals("tray", StringComparison.OrdinalIgnoreCase)) settings.Alerts.TrayAlerts = On(pos[0]);
                    else settings.Alerts.NotifyOnRecovery = On(pos[0]);
                    SettingsStore.Save(settings); output.WriteLine("Saved."); return 0;
                }
                default: return Fail(error, "Use: alerts list | add | remove | test | sample | tray | recovery");
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or TelteFen.NotificationCentral.Client.NotificationCentralException or UnauthorizedAccessException)
        { return Fail(error, ex.Message + (ex is UnauthorizedAccessException ? " Run as administrator." : "")); }
    }

    private static async Task<int> LicenseAsync(string[] args, TextWriter output, TextWriter error)
    {
        // The when guards require an exact word count, so trial without an email, or activate with
        // only a key, falls through to the usage message.
        switch (args.FirstOrDefault()?.ToLowerInvariant())
        {
            case "status":
                output.WriteLine(Core.Licensing.AppLicense.StatusText());
                await output.WriteLineAsync(Core.Licensing.AppLicense.IsPaidEdition ? "Paid features are on." : "Free edition: one database, local folder only (no off-site copy, restore test or mail/webhook alerts).");
                return 0;
            case "trial" when args.Length == 2:
                // Progress messages go to output.WriteLine; a failed result shows its Message and
                // returns 2.
                var trial = await Core.Licensing.AppLicense.StartTrialAsync(args[1], output.WriteLine);
                if (!trial.Ok) return Fail(error, trial.Message);
                output.WriteLine(Core.Licensing.AppLicense.StatusText());
                return 0;
            case "import" when args.Length == 2:
                var imported = await Core.Licensing.AppLicense.ImportLicenseFileAsync(args[1]);
                if (!imported.Ok) return Fail(error, imported.Message);
                output.WriteLine(Core.Licensing.AppLicense.StatusText());
                return 0;
            case "activate" when args.Length == 3:
                var act = await Core.Licensing.AppLicense.ActivateAsync(args[1], args[2], output.WriteLine);
                if (!act.Ok) return Fail(error, act.Message);
                output.WriteLine(Core.Licensing.AppLicense.StatusText());
                return 0;
            default: return Fail(error, "Use: license status | trial <email> | activate <key> <email> | import <file>");
        }
    }
}
