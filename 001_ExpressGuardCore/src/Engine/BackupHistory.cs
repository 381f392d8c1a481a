using ExpressGuard.Core.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ExpressGuard.Core.Engine;

/// <summary>One summary row of SQL Server's own backup history (msdb).</summary>
public sealed record BackupSetInfo(string Database, string TypeCode, DateTime FinishUtc, long SizeBytes,
    bool HasChecksums, bool IsDamaged, bool IsCopyOnly, string Device)
{
    /// <summary>
    /// Unknown type codes are shown as they are rather than mapped to a name.
    /// </summary>
    public string TypeName => TypeCode switch { "D" => "Full", "I" => "Differential", "L" => "Log", _ => TypeCode };
}

/// <summary>What SQL Server knows about this database's own backups. The caller decides where the messages go.</summary>
public static class BackupHistory
{
    /// <param name="newestFirst">msdb backup sets for the database, newest first.</param>
    /// <param name="isOurs">Whether a backup device belongs to ExpressGuard.</param>
    public static IReadOnlyList<string> Assess(IReadOnlyList<BackupSetInfo> newestFirst, Func<string, bool> isOurs)
    {
        var findings = new List<string>();
        // Where clauses keep source order, so fulls[0] and regularFulls[0] are the newest of each.
        var fulls = newestFirst.Where(b => b.TypeCode == "D").ToList();
        var regularFulls = fulls.Where(b => !b.IsCopyOnly).ToList();

        // COPY_ONLY does not reset the differential base, so differential and log backups ride through it untouched.
        if (fulls.Count > 0 && fulls[0].IsCopyOnly)
            findings.Add(regularFulls.Count == 0
                ? $"Only copy-only full backups exist (newest {Stamp(fulls[0])}). A copy-only backup is a one-off copy and is not part of the chain: differential and log backups have no base to build on."
                : $"The newest full backup ({Stamp(fulls[0])}) is copy-only: a one-off copy, not part of the chain. The last regular full is {Stamp(regularFulls[0])}{Using(regularFulls[0])}.");

        // Backups without checksums still restore, but a later RESTORE VERIFYONLY can only check structure, not page contents.
        if (regularFulls.Count > 0 && !regularFulls[0].HasChecksums)
            findings.Add($"The newest regular full backup ({Stamp(regularFulls[0])}){Using(regularFulls[0])} was written WITHOUT checksums: SQL Server did not verify its pages when it was made, so a later RESTORE VERIFYONLY can only check its structure. Back up WITH CHECKSUM.");

        // SQL Server marks damage on the backup set itself
        foreach (var damaged in newestFirst.Where(b => b.IsDamaged).Take(3))
            findings.Add($"SQL Server recorded a damaged {damaged.TypeName.ToLowerInvariant()} backup ({Stamp(damaged)}){Using(damaged)}. Do not rely on it.");

        // Another full backup that is NOT copy-only replaced ExpressGuard's chain base: everything we write afterwards
        // belongs to that backup, and a restore that starts at ours stops short.
        var ourFull = regularFulls.FirstOrDefault(b => isOurs(b.Device));
        // With no full from our own device there is no chain of ours to compare against, so the
        // foreign-full and foreign-log checks are skipped.
        if (ourFull is not null)
        {
            // The list is newest first, so TakeWhile yields only foreign regular fulls newer than
            // ours, stopping at the first of ours. Take(1) reports just the newest of them.
            foreach (var foreign in regularFulls.TakeWhile(b => b.FinishUtc > ourFull.FinishUtc && !isOurs(b.Device)).Take(1))
                findings.Add($"Another tool made a full backup ({Stamp(foreign)}){Using(foreign)} after ExpressGuard's last full ({Stamp(ourFull)}). It is not copy-only, so ExpressGuard's differentials now build on THAT backup and a restore needs it. Ask the other tool to use copy-only, or stop it.");

            // Log backups form one chain too
            var ourLog = newestFirst.FirstOrDefault(b => b.TypeCode == "L" && isOurs(b.Device));
            // Copy-only logs are excluded because they leave the log chain intact. Logs older than
            // our last full are ignored.
            var foreignLog = newestFirst.FirstOrDefault(b => b.TypeCode == "L" && !b.IsCopyOnly && !isOurs(b.Device) && b.FinishUtc > ourFull.FinishUtc);
            // A foreign log counts if it ended no earlier than one minute before our newest log,
            // or if we have no log at all. A foreign log at 10:00 is still reported when ours
            // ended at 10:00:30.
            if (foreignLog is not null && (ourLog is null || foreignLog.FinishUtc >= ourLog.FinishUtc.AddMinutes(-1)))
                findings.Add($"Another tool made a log backup ({Stamp(foreignLog)}){Using(foreignLog)}. Log backups form one chain: ExpressGuard's log backups now have a gap, and a point-in-time restore needs the other tool's files as well.");
        }

        // Empty input, or a history with nothing wrong, returns an empty list.
        return findings;
    }

    /// <summary>
    /// Times are stored as UTC but shown in the machine's local time.
    /// </summary>
    internal static string Stamp(BackupSetInfo b) => b.FinishUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    /// <summary>
    /// An empty device adds nothing, so the message never shows "()".
    /// </summary>
    internal static string Using(BackupSetInfo b) => b.Device.Length > 0 ? $" ({b.Device})" : "";
}
