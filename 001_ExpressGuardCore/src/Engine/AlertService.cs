using System.Text.Json;
using ExpressGuard.Core.Config;
using ExpressGuard.Core.Notifications;
using Serilog;

namespace ExpressGuard.Core.Engine;

/// <summary>One entry of the alert feed.</summary>
public sealed class AlertLogEntry
{
    public long Id { get; set; }
    public DateTime TimeUtc { get; set; }
    public string Severity { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
}

/// <summary>
/// Decides WHETHER to raise an alert and WHERE it goes. A repeating problem is announced every <c>RepeatHours</c> at most,
/// a recovery is announced only for a problem that is open, every alert goes to the local feed, and only a paid installation
/// sends it to the channels. A failing channel never stops a backup.
/// </summary>
public sealed class AlertService
{
    private readonly AlertSettings _settings;
    private readonly RunStatus _status;
    private readonly Func<bool> _paid;
    private readonly IReadOnlyList<IAlertChannel> _channels;
    private readonly string _feedPath;
    private readonly Func<DateTime> _now;

    /// <param name="paid">Is this installation paid? Asked when the alert is delivered. Substitute a fake in tests.</param>
    public AlertService(AlertSettings settings, RunStatus status, Func<bool> paid, IReadOnlyList<IAlertChannel> channels, string? feedPath = null, Func<DateTime>? utcNow = null)
    {
        _settings = settings; _status = status; _paid = paid; _channels = channels;
        _feedPath = feedPath ?? Paths.AlertLogFile; _now = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>The production channels.</summary>
    public static IReadOnlyList<IAlertChannel> DefaultChannels(AlertSettings s) =>
        [new NotificationCenterChannel(new NotificationHub(), () => s.DisabledEvents)];

    public async Task RaiseAsync(AlertMessage m, CancellationToken ct = default)
    {
        var now = _now();
        if (m.Severity == AlertSeverity.Problem)
        {
            // An open problem is announced again only once RepeatHours have passed since its last
            // alert; Math.Max makes a zero or negative setting mean one hour. An open key with no
            // timestamp is announced at once.
            var repeating = _status.OpenProblems.Contains(m.Key);
            if (repeating && _status.AlertsSent.TryGetValue(m.Key, out var last) &&
                now - last < TimeSpan.FromHours(Math.Max(1, _settings.RepeatHours)))
                return;
            if (!repeating) _status.OpenProblems.Add(m.Key);
        }
        else if (m.Severity == AlertSeverity.Recovered)
        {
            // A recovery of a problem that is not open is news to nobody.
            if (!_status.OpenProblems.Remove(m.Key)) return;
            // Cleared here because, with NotifyOnRecovery off, the method returns before the
            // timestamp is written, so no stale entry stays behind.
            _status.AlertsSent.Remove(m.Key);
            if (!_settings.NotifyOnRecovery) return;
        }
        _status.AlertsSent[m.Key] = now;
        // The feed is written before the paid check, so every raised alert is logged locally on
        // any installation.
        AppendFeed(m, now);
        if (!_paid()) return;           // an unpaid installation sends nothing to the outside
        // A failing channel is logged and the rest still get the alert; only cancellation escapes.
        foreach (var ch in _channels) { try { await ch.SendAsync(m, ct); } catch (Exception e) when (e is not OperationCanceledException) { Log.Warning("Alert channel {Channel} failed: {Reason}", ch.Name, e.Message); } }
    }

    /// <summary>Raises the recovery of the problem <paramref name="key"/>. Nothing happens when that problem is not open.</summary>
    public Task ResolveAsync(string key, string subject, string body, CancellationToken ct = default) =>
        _status.OpenProblems.Contains(key) ? RaiseAsync(new AlertMessage(key, AlertSeverity.Recovered, subject, body), ct) : Task.CompletedTask;

    private void AppendFeed(AlertMessage m, DateTime now)
    {
        try
        {
            var feed = ReadFeed(_feedPath);
            // Ids keep rising across trims: with entries 5 to 104 kept, the next gets 105. An
            // unreadable feed reads as empty and restarts at 1.
            feed.Add(new AlertLogEntry { Id = feed.Count == 0 ? 1 : feed.Max(e => e.Id) + 1, TimeUtc = now, Severity = m.Severity.ToString(), Subject = m.Subject, Body = m.Body });
            // Only the newest 100 entries stay; the oldest are dropped from the front.
            if (feed.Count > 100) feed.RemoveRange(0, feed.Count - 100);
            Directory.CreateDirectory(Path.GetDirectoryName(_feedPath)!);
            var tmp = _feedPath + ".tmp";       // write then rename: anyone reading the file never catches it half-written
            File.WriteAllText(tmp, JsonSerializer.Serialize(feed));
            File.Move(tmp, _feedPath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        { Log.Warning("Cannot write the alert feed: {Reason}", e.Message); }
    }

    /// <summary>Reads back the persistent alert feed. On errors, an empty list.</summary>
    public static List<AlertLogEntry> ReadFeed(string? path = null)
    {
        path ??= Paths.AlertLogFile;
        try { if (File.Exists(path)) return JsonSerializer.Deserialize<List<AlertLogEntry>>(File.ReadAllText(path)) ?? new List<AlertLogEntry>(); }
        catch (Exception e) when (e is IOException or JsonException) { }
        return new List<AlertLogEntry>();
    }
}
