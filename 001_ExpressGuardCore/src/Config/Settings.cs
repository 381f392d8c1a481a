/*
 * Defines the settings model saved as one JSON file: SQL instances, backup destinations, the
 * backup plan and alert options, gathered under AppSettings. SettingsStore reads and writes it
 * with shared serializer options. Load falls back to defaults when the file is missing, holds JSON
 * null or cannot be parsed or read. A damaged file is first renamed to ".damaged". Save writes a
 * temporary file and then moves it over the target.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ExpressGuard.Core.Config;

public enum SqlAuthMode { Windows, SqlLogin }

public sealed class InstanceConfig
{
    /// <summary>
    /// The default is the first 8 characters of a dash-free new GUID, so "3f2a9c1b…" becomes
    /// "3f2a9c1b". A value present in the JSON replaces it on load.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Server { get; set; } = @".\SQLEXPRESS";
    /// <summary>
    /// The mode is stored by name ("Windows" or "SqlLogin") rather than as a number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SqlAuthMode Auth { get; set; } = SqlAuthMode.Windows;
    public string User { get; set; } = "";
    public bool AllUserDatabases { get; set; } = true;
    public List<string> Databases { get; set; } = new();
    public List<string> Exclude { get; set; } = new();
    public bool IncludeSystemDatabases { get; set; } = true;

    /// <summary>
    /// This is derived from Server on every read and never stored, so changing Server changes the
    /// folder name.
    /// </summary>
    [JsonIgnore]
    public string FolderName => Engine.FileNames.Sanitize(Server);

    public override string ToString() => Server;
}

public enum DestinationKind { Folder, Sftp, S3, AzureBlob }

public sealed class DestinationConfig
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// The kind is written by name, for example "Sftp", because of the converter.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DestinationKind Kind { get; set; }

    /// <summary>
    /// There is no initializer, so this is 0 when the JSON leaves it out.
    /// </summary>
    public int KeepDays { get; set; }

    public string Location { get; set; } = "";

    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string User { get; set; } = "";

    public string Bucket { get; set; } = "";
    public string Region { get; set; } = "us-east-1";
    public string ServiceUrl { get; set; } = "";

    public string HostKeySha256 { get; set; } = "";

    /// <summary>
    /// Falls back to the kind's name when Name is null, empty or whitespace, so an unnamed S3
    /// destination shows as "S3".
    /// </summary>
    [JsonIgnore]
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Name) ? Kind.ToString() : Name;
}

public sealed class BackupPlan
{
    public string LocalFolder { get; set; } = @"C:\ExpressGuardBackups";
    public string FullExtension { get; set; } = ".bak";
    public string DiffExtension { get; set; } = ".dif";
    public string LogExtension { get; set; } = ".trn";

    public string FullAt { get; set; } = "02:00";
    public int DiffEveryHours { get; set; } = 6;
    public int LogEveryMinutes { get; set; } = 15;

    public int KeepLocalDays { get; set; } = 14;

    public bool Compression { get; set; } = true;
    public bool Verify { get; set; } = true;

    /// <summary>
    /// This is nullable and written by day name; a JSON null stays null instead of taking the
    /// Sunday default.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DayOfWeek? RestoreTestDay { get; set; } = DayOfWeek.Sunday;
    public string RestoreTestAt { get; set; } = "04:00";
    public string RestoreTestFolder { get; set; } = "";

    /// <summary>Hours a scheduled job may start late before it counts as missed.</summary>
    public int MissedGraceHours { get; set; } = 4;

    /// <summary>
    /// Each kind is paired with its own fallback extension for NormalizeExtension. Full, and any
    /// value not matched, uses FullExtension.
    /// </summary>
    public string ExtensionFor(Engine.BackupKind kind) => kind switch
    {
        Engine.BackupKind.Diff => Engine.FileNames.NormalizeExtension(DiffExtension, ".dif"),
        Engine.BackupKind.Log => Engine.FileNames.NormalizeExtension(LogExtension, ".trn"),
        _ => Engine.FileNames.NormalizeExtension(FullExtension, ".bak"),
    };
}

public sealed class AlertSettings
{
    /// <summary>Whether alerts are shown in the tray.</summary>
    public bool TrayAlerts { get; set; } = true;

    /// <summary>Alert event types the operator has switched off.</summary>
    public List<string> DisabledEvents { get; set; } = new();

    /// <summary>Whether a notification is shown when the state recovers.</summary>
    public bool NotifyOnRecovery { get; set; } = true;

    /// <summary>How many hours an unchanged alert waits before it repeats.</summary>
    public int RepeatHours { get; set; } = 6;
}

public sealed class AppSettings
{
    public List<InstanceConfig> Instances { get; set; } = new();
    public List<DestinationConfig> Destinations { get; set; } = new();
    public BackupPlan Plan { get; set; } = new();
    public AlertSettings Alerts { get; set; } = new();
    public bool EncryptOffsite { get; set; }
}

public static class SettingsStore
{
    /// <summary>
    /// Load and Save share these options, so the indented layout and property names match in both
    /// directions.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
    };

    public static AppSettings Load(string? path = null)
    {
        // A null path resolves to Paths.SettingsFile, which follows EXPRESSGUARD_DATA when it is
        // set.
        path ??= Paths.SettingsFile;
        try
        {
            // A missing file gives defaults without creating one on disk.
            if (!File.Exists(path))
                return new AppSettings();
            // The JSON literal null deserializes to null, which is also replaced by defaults.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // Keep the damaged file for diagnosis, then start fresh.
            try { File.Move(path, path + ".damaged", overwrite: true); } catch (IOException) { }
            // Only JSON and IO failures reach this point; other exceptions, such as denied access,
            // propagate to the caller.
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings, string? path = null)
    {
        path ??= Paths.SettingsFile;
        // This lets the first save succeed on a machine where the data folder does not yet exist.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        // If this write fails, the existing settings file is untouched and a partial .tmp file may
        // remain.
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, Options));
        // Replacing the target in one move avoids leaving it half-written.
        File.Move(temp, path, overwrite: true);
    }
}
