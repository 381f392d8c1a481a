using ExpressGuard.Core.Engine;
using Xunit;

namespace ExpressGuard.Tests;

/// <summary>BackupHistory.Assess, which `history` and the tray app's history dialog rest on, with msdb rows as SQL Server on Windows records them.</summary>
public class BackupHistoryTests
{
    // As the CLI builds it from the local folder D:\Backups: the folder and one trailing backslash.
    private static readonly Func<string, bool> IsOurs = dev => dev.StartsWith(@"D:\Backups\", StringComparison.OrdinalIgnoreCase);
    private static readonly DateTime Start = new(2026, 12, 1, 3, 30, 0, DateTimeKind.Utc);

    private static BackupSetInfo Set(string type, double hours, string device, bool copyOnly = false, bool checksums = true, bool damaged = false) =>
        new("Sales", type, Start.AddHours(hours), 1 << 20, checksums, damaged, copyOnly, device);

    private static string Single(params BackupSetInfo[] newestFirst) => Assert.Single(BackupHistory.Assess(newestFirst, IsOurs));

    [Fact]
    public void Assess_reports_each_finding_only_when_the_history_has_it()
    {
        var ourFull = Set("D", 0, @"D:\Backups\127.0.0.1_14330\Sales\Sales_20261201_033000_FULL.bak");
        var ourLog = Set("L", 2, @"d:\backups\127.0.0.1_14330\Sales\Sales_20261201_053000_LOG.trn");
        var otherCopy = Set("D", 3, @"E:\Other\Sales.bak", copyOnly: true, checksums: false);

        // Clean: an older full by another tool without checksums, and a copy-only log by another tool after ours.
        Assert.Empty(BackupHistory.Assess(new[] { Set("L", 3, @"E:\Other\Sales.trn", copyOnly: true), ourLog, ourFull,
            Set("D", -24, @"E:\Other\Old.bak", checksums: false) }, IsOurs));

        Assert.StartsWith("Only copy-only full backups exist", Single(otherCopy));
        Assert.Contains("is copy-only: a one-off copy, not part of the chain. The last regular full is", Single(otherCopy, ourLog, ourFull));
        Assert.Contains("WITHOUT checksums", Single(ourLog, Set("D", 0, ourFull.Device, checksums: false)));
        Assert.Contains("recorded a damaged log backup", Single(Set("L", 2, ourLog.Device, damaged: true), ourFull));
        // D:\Backups2 is not inside D:\Backups.
        Assert.StartsWith("Another tool made a full backup", Single(Set("D", 3, @"D:\Backups2\Sales.bak"), ourLog, ourFull));
        Assert.StartsWith("Another tool made a log backup", Single(Set("L", 1, @"E:\Other\Sales.trn"), ourFull));
        // A log by another tool that ended more than a minute before ExpressGuard's newest log is not reported.
        Assert.Empty(BackupHistory.Assess(new[] { ourLog, Set("L", 1, @"E:\Other\Sales.trn"), ourFull }, IsOurs));
    }
}
