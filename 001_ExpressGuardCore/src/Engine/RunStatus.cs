using System.Text.Json;
using System.Text.Json.Serialization;
using ExpressGuard.Core.Config;

namespace ExpressGuard.Core.Engine;

/// <summary>
/// The state one guard run leaves for the next: the heartbeat time, when each
/// database was last seen, which alerts went out and since when, and which
/// problems are still open. Unlike <see cref="AppSettings"/> nothing here is
/// configuration; a server restart that forgot the open problems would send a
/// second "all clear".
/// </summary>
public sealed class RunStatus
{
    /// <summary>
    /// Keys are "instance|database" as built by Key; the case-insensitive comparer means a database
    /// renamed only in case keeps its status.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]   // loading fills this dictionary, keeping its comparer
    public Dictionary<string, DbStatus> Databases { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Heartbeat of the guard itself; the watchdog reads it.</summary>
    public DateTime? HeartbeatUtc { get; set; }
    /// <summary>
    /// Time the guard last saw the settings.
    /// </summary>
    public DateTime? SettingsSeenUtc { get; set; }

    /// <summary>When each alert was sent, keyed by alert id.</summary>
    public Dictionary<string, DateTime> AlertsSent { get; set; } = new();

    /// <summary>Problems that are still open.</summary>
    public List<string> OpenProblems { get; set; } = new();

    /// <summary>Databases already reported as having no compression.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public HashSet<string> NoCompression { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Human-readable line about the last completed run, shown in the app.</summary>
    public string LastRunSummary { get; set; } = "";

    /// <summary>
    /// The separator is a plain "|", so an instance id that itself contains "|" could produce the
    /// same key as another pair.
    /// </summary>
    public static string Key(string instanceId, string database) => instanceId + "|" + database;

    /// <summary>
    /// Returns the existing entry or creates and stores a new one, so callers can write to the
    /// result without a separate add step.
    /// </summary>
    public DbStatus For(string instanceId, string database)
    {
        var key = Key(instanceId, database);
        // The assignment expression yields the new DbStatus, so the entry is both stored and
        // returned in one step.
        return Databases.TryGetValue(key, out var s) ? s : Databases[key] =
            new DbStatus { InstanceId = instanceId, Database = database };
    }
}

/// <summary>
/// The status file next to the config. The last-run time, the alerts sent and
/// which problems are open sit here so a run can be repeated without losing
/// what the previous one decided. Loading tolerates a missing or corrupt file
/// (first run): an empty state simply means "nothing sent yet".
/// </summary>
public static class StatusStore
{
    /// <summary>
    /// Indented so the status file stays readable when opened by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// A missing file, unreadable file or bad JSON all yield an empty RunStatus; a file holding
    /// "null" does too.
    /// </summary>
    public static RunStatus Load(string? path = null)
    {
        path ??= Paths.StatusFile;
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<RunStatus>(File.ReadAllText(path), Options) ?? new();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
        }

        // Reached on first run and after a swallowed read or parse error.
        return new RunStatus();
    }

    /// <summary>
    /// Writes to a ".tmp" sibling and then moves it over the target, so a crash mid-write leaves
    /// the previous status file whole.
    /// </summary>
    public static void Save(RunStatus status, string? path = null)
    {
        path ??= Paths.StatusFile;
        // GetDirectoryName is null only for a root path, which the status file is not expected to
        // be.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(status, Options));
        File.Move(tmp, path, overwrite: true);
    }
}
