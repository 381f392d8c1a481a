using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExpressGuard.Core.Config;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ExpressGuard.Core.Engine;

/// <summary>Cross-destination state for one backup.</summary>
public sealed class BackupEntry
{
    public string File { get; set; } = "";
    [JsonConverter(typeof(JsonStringEnumConverter))] public BackupKind Kind { get; set; }
    public DateTime TimeUtc { get; set; }
    public long SizeBytes { get; set; }
    public bool Verified { get; set; }
    /// <summary>
    /// This maps a destination key to the time the copy was made there.
    /// </summary>
    public Dictionary<string, DateTime> Copies { get; set; } = new();
}

/// <summary>Per-instance, per-database manifest persisted as JSON with atomic write-then-move.</summary>
public sealed class Manifest
{
    public string InstanceId { get; set; } = "";
    public string Database { get; set; } = "";

    /// <summary>
    /// Both parts are sanitized, so distinct names that sanitize alike share one file.
    /// </summary>
    public static string PathFor(string instanceId, string database, string? dir = null) =>
        Path.Combine(dir ?? Paths.ManifestDir, FileNames.Sanitize(instanceId) + "_" + FileNames.Sanitize(database) + ".json");

    /// <summary>Loads a manifest from disk; a corrupted or unreadable manifest recovers to a fresh one after quarantining the damaged file.</summary>
    public static Manifest Load(string instanceId, string database, string? dir = null)
    {
        var path = PathFor(instanceId, database, dir);
        // A file containing JSON "null" also yields a fresh manifest.
        try { if (File.Exists(path)) return JsonSerializer.Deserialize<Manifest>(File.ReadAllText(path), Options) ?? New(instanceId, database); }
        catch (Exception ex) when (ex is JsonException or IOException) { try { File.Move(path, path + ".damaged", true); } catch (IOException) { } }
        return New(instanceId, database);
    }

    private static Manifest New(string i, string d) => new() { InstanceId = i, Database = d };

    /// <summary>Writes the manifest via a .tmp file replaced in place (atomic on a single volume).</summary>
    public void Save(string? dir = null)
    {
        var path = PathFor(InstanceId, Database, dir);
        // Create the directory first, since the first save may find it missing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
        // Writing to the .tmp file first means a crash mid-write leaves the previous manifest in
        // place.
        File.Move(tmp, path, true);
    }

    /// <summary>Most recent verified backup of the given kind.</summary>
    public BackupEntry? LastVerified(BackupKind kind) =>
        Entries.Where(e => e.Kind == kind && e.Verified).OrderByDescending(e => e.TimeUtc).FirstOrDefault();

    public List<BackupEntry> Entries { get; set; } = new();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
}
