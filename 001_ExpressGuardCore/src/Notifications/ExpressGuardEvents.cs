namespace ExpressGuard.Core.Notifications;

/// <summary>One kind of event ExpressGuard raises, as Notification Central and the notifications page show it.</summary>
public sealed record EventDef(string Id, string Name, string Severity, string Description, string SampleTitle, string SampleText);

/// <summary>
/// The catalogue of events that the engine's alerts map to. An alert key starts with the problem's
/// kind ("backup:", "missed:", "offsite:", "restoretest:", "instance:"); IdForKey turns it into the event id.
/// </summary>
public static class ExpressGuardEvents
{
    public static readonly EventDef BackupFailed = new("backup.failed", "Backup failed", "Error",
        "A full, differential or log backup of a database failed.",
        "Backup of Sales on .\\SQLEXPRESS failed", "BACKUP DATABASE failed: the backup folder is not writable.");
    public static readonly EventDef BackupMissed = new("backup.missed", "Backup missed", "Error",
        "No full backup has completed since its scheduled time (plus the grace hours).",
        "Missed backup: Sales on .\\SQLEXPRESS", "No full backup of Sales has completed since the scheduled time (02:00).");
    public static readonly EventDef OffsiteFailed = new("offsite.failed", "Off-site copy failed", "Warning",
        "A backup could not be copied to an off-site destination; the local backup is kept and the copy retried.",
        "Off-site copy to NAS failed", "Sales on .\\SQLEXPRESS: the share cannot be reached. ExpressGuard keeps the local backup and retries.");
    public static readonly EventDef RestoreTestFailed = new("restoretest.failed", "Restore test failed", "Error",
        "The weekly test restore or its consistency check (DBCC CHECKDB) failed.",
        "Restore test of Sales failed", "DBCC CHECKDB reported errors in the restored copy.");
    public static readonly EventDef InstanceUnreachable = new("instance.unreachable", "SQL Server unreachable", "Error",
        "ExpressGuard cannot connect to a SQL Server instance.",
        "Cannot connect to SQL Server .\\SQLEXPRESS", "A network-related or instance-specific error occurred while establishing a connection.");

    public static IReadOnlyList<EventDef> All { get; } = [BackupFailed, BackupMissed, OffsiteFailed, RestoreTestFailed, InstanceUnreachable];

    /// <summary>The event with this id (ignoring case), or null.</summary>
    public static EventDef? Find(string? id) => All.FirstOrDefault(e => e.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The event id for an alert key; a key of no known kind counts as a failed backup.</summary>
    public static string IdForKey(string alertKey) => (alertKey ?? "").Split(':')[0].ToLowerInvariant() switch
    {
        "missed" => BackupMissed.Id,
        "offsite" => OffsiteFailed.Id,
        "restoretest" => RestoreTestFailed.Id,
        "instance" => InstanceUnreachable.Id,
        _ => BackupFailed.Id,
    };
}
