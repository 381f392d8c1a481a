using System;
using System.Collections.Generic;
using System.Linq;
using ExpressGuard.Core.Config;

namespace ExpressGuard.Core.Engine;

/// <summary>One backup file as seen by retention planning (unit-testable without disks or a manifest).</summary>
public sealed record RetentionItem(string Name, BackupKind Kind, DateTime TimeUtc, bool Verified);

public static class RetentionPlanner
{
    /// <summary>Prunes items older than both the keep window and the newest verified FULL at or before the window's start,
    /// so that full and the chain after it survive. Nothing is pruned until a verified FULL exists.</summary>
    public static IReadOnlyList<string> Plan(IReadOnlyCollection<RetentionItem> items, DateTime nowUtc, int keepDays)
    {
        // A non-positive keep window disables pruning entirely.
        if (keepDays <= 0 || items.Count == 0) return Array.Empty<string>();
        var verifiedFulls = items.Where(i => i.Kind == BackupKind.Full && i.Verified).OrderBy(i => i.TimeUtc).ToList();
        if (verifiedFulls.Count == 0) return Array.Empty<string>();          // nothing verified-full yet: touch nothing
        var cutoff = nowUtc.AddDays(-keepDays);
        var newestVerified = verifiedFulls[^1];
        // This is the newest verified full at or before the cutoff. If there is none, MinValue
        // makes every item count as protected, so nothing is pruned. Example: keepDays 14 and now
        // day 30 give cutoff day 16. With verified fulls on days 1, 10 and 20, protectFrom is day
        // 10, so only items before day 10 go.
        var protectFrom = verifiedFulls.LastOrDefault(f => f.TimeUtc <= cutoff)?.TimeUtc ?? DateTime.MinValue;
        if (newestVerified.TimeUtc < protectFrom) protectFrom = newestVerified.TimeUtc;
        var prune = new List<string>();
        // Unverified fulls and differentials or logs older than protectFrom are pruned as well.
        foreach (var it in items)
            if (it.TimeUtc >= cutoff) continue;                              // inside the keep window
            else if (it.TimeUtc >= protectFrom) continue;                    // within the protected verified chain
            else prune.Add(it.Name);
        return prune;
    }
}
