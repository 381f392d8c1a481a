using ExpressGuard.Core.Config;

namespace ExpressGuard.Core.Engine;

/// <summary>Time rules, kept pure so they test without SQL or the clock.</summary>
public static class Scheduler
{
    public const int MaxAttempts = 3;             // per slot
    public const int RetryMinutes = 15;

    /// <summary>The jobs that are currently due for a database. Local time in, local slots.</summary>
    public static IReadOnlyList<JobKind> Due(BackupPlan plan, DbStatus? s, bool fullRecovery,
                                       bool paidEdition, DateTime nowLocal)
    {
        var runs = new List<JobKind>();
        var nowUtc = nowLocal.ToUniversalTime();
        s ??= new DbStatus();

        // A due full returns alone; diffs and logs wait until a later run, when they can chain off
        // the new full.
        if (FullDue(plan, s, nowLocal, nowUtc)) { runs.Add(JobKind.Full); return runs; }

        // A recovery point needs a full to chain off. Without one, running diffs would
        // just fail every time; the full slot retries instead.
        if (s.LastFullOkUtc is null) return runs;

        // Diffs retry every 15 minutes within a window, three attempts at most.
        if (plan.DiffEveryHours > 0 && PeriodicDue(s, "Diff",
                Latest(s.LastDiffOkUtc, s.LastFullOkUtc),
                TimeSpan.FromHours(plan.DiffEveryHours), TimeSpan.FromMinutes(RetryMinutes), nowUtc))
            runs.Add(JobKind.Diff);

        if (fullRecovery && plan.LogEveryMinutes > 0 && PeriodicDue(s, "Log",
                Latest(s.LastLogOkUtc, s.LastFullOkUtc),
                TimeSpan.FromMinutes(plan.LogEveryMinutes),
                TimeSpan.FromMinutes(Math.Min(RetryMinutes, plan.LogEveryMinutes)), nowUtc))
            runs.Add(JobKind.Log);

        if (paidEdition && TestDue(plan, s, nowLocal, nowUtc)) runs.Add(JobKind.RestoreTest);

        return runs;
    }

    // ---- full backups: daily at a wall-clock time ----

    private static DateTime? Latest(params DateTime?[] t)
    {
        DateTime? latest = null;
        foreach (var d in t) if (d != null && (latest == null || d > latest)) latest = d;
        return latest;
    }

    /// <summary>HH:MM or H:MM; anything else does not parse.</summary>
    public static bool TryParseTime(string? text, out TimeSpan t) =>
        TimeSpan.TryParseExact((text ?? "").Trim(), ["hh\\:mm", "h\\:mm"],
                               System.Globalization.CultureInfo.InvariantCulture, out t)
        && t < TimeSpan.FromDays(1);

    /// <summary>The latest full-backup slot (local time) not after now: today's at the
    /// configured time if it has passed, otherwise yesterday's.</summary>
    public static DateTime LastFullSlot(BackupPlan plan, DateTime nowLocal)
    {
        // An unparseable time falls back to 02:00.
        if (!TryParseTime(plan.FullAt, out var at)) at = TimeSpan.FromHours(2);
        var today = nowLocal.Date.Add(at);
        return today <= nowLocal ? today : today.AddDays(-1);
    }

    private static bool FullDue(BackupPlan plan, DbStatus s, DateTime nowLocal, DateTime nowUtc)
    {
        string slot;
        if (s.LastFullOkUtc is null) slot = "initial";
        else if (s.LastFullOkUtc.Value.ToLocalTime() >= LastFullSlot(plan, nowLocal)) return false;
        else slot = LastFullSlot(plan, nowLocal).ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        return Throttle(s, "Full", slot, TimeSpan.FromMinutes(RetryMinutes), nowUtc);
    }

    // ---- diff and log: periodic off the last success, no backlog ----

    private static bool PeriodicDue(DbStatus s, string slotName, DateTime? lastOkUtc,
                                    TimeSpan interval, TimeSpan retry, DateTime nowUtc)
    {
        if (lastOkUtc is null) return false;               // needs the full that precedes it
        var due = nowUtc - lastOkUtc.Value;
        if (due < interval) return false;
        // The slot is the interval boundary most recently passed, so an outage yields one
        // catch-up window rather than a backlog.
        var windows = due.Ticks / interval.Ticks;
        var slotKey = lastOkUtc.Value.AddTicks(windows * interval.Ticks)
                               .ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        return Throttle(s, slotName, slotKey, retry, nowUtc);
    }

    // ---- restore-test: weekly, after that week's full backup ----

    /// <summary>The latest restore-test slot (local time) not after now, or null when the
    /// schedule is turned off.</summary>
    public static DateTime? LastTestSlot(BackupPlan plan, DateTime nowLocal)
    {
        if (plan.RestoreTestDay is not { } dow) return null;
        // An unparseable time falls back to 04:00.
        if (!TryParseTime(plan.RestoreTestAt, out var at)) at = TimeSpan.FromHours(4);
        var day = nowLocal.Date;
        while (day.DayOfWeek != dow) day = day.AddDays(-1);
        var slot = day.Add(at);
        // A slot later today still counts as upcoming, so the week before is the latest slot that
        // has passed.
        return slot > nowLocal ? slot.AddDays(-7) : slot;
    }

    private static bool TestDue(BackupPlan plan, DbStatus s, DateTime nowLocal, DateTime nowUtc)
    {
        if (LastTestSlot(plan, nowLocal) is not { } slot) return false;
        if (s.LastFullOkUtc is null) return false;           // nothing to restore from yet
        if (s.LastRestoreTestUtc is { } done && done.ToLocalTime() >= slot) return false;
        return Throttle(s, "RestoreTest", slot.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                        TimeSpan.FromMinutes(60), nowUtc);
    }

    private static bool Throttle(DbStatus s, string name, string slotKey, TimeSpan retry, DateTime nowUtc)
    {
        // A slot with no record, or a new slot key, is due at once, because attempts count per
        // slot.
        if (!s.Slots.TryGetValue(name, out var slot) || slot.SlotKey != slotKey) return true;
        // After three attempts the slot is given up until the key changes.
        if (slot.Attempts >= MaxAttempts) return false;
        return nowUtc - slot.LastAttemptUtc >= retry;
    }

    /// <summary>
    /// Record that a new attempt starts. A new slot resets the count to zero and restamps
    /// the slot key before the attempt is counted, so a fresh slot always gets its
    /// three attempts rather than inheriting a stale count.
    /// </summary>
    public static void RecordAttempt(BackupPlan plan, DbStatus s, JobKind job, DateTime nowLocal)
    {
        var nowUtc = nowLocal.ToUniversalTime();
        var (name, slotKey) = job switch
        {
            JobKind.Full => ("Full", s.LastFullOkUtc is null
                ? "initial" : LastFullSlot(plan, nowLocal).ToString("o", System.Globalization.CultureInfo.InvariantCulture)),
            JobKind.Diff => ("Diff", PeriodKey(Latest(s.LastDiffOkUtc, s.LastFullOkUtc),
                TimeSpan.FromHours(Math.Max(1, plan.DiffEveryHours)), nowUtc)),
            JobKind.Log => ("Log", PeriodKey(Latest(s.LastLogOkUtc, s.LastFullOkUtc),
                TimeSpan.FromMinutes(Math.Max(1, plan.LogEveryMinutes)), nowUtc)),
            _ => ("RestoreTest", LastTestSlot(plan, nowLocal).GetValueOrDefault(nowLocal).ToString("o", System.Globalization.CultureInfo.InvariantCulture)),
        };
        if (!s.Slots.TryGetValue(name, out var slot) || slot.SlotKey != slotKey)
            s.Slots[name] = slot = new SlotState { SlotKey = slotKey };
        slot.Attempts++;
        slot.LastAttemptUtc = nowUtc;
    }

    private static string PeriodKey(DateTime? lastOkUtc, TimeSpan interval, DateTime nowUtc)
    {
        // "none" is used only before any full exists, when diffs and logs are never due anyway.
        if (lastOkUtc is null) return "none";
        var windows = (nowUtc - lastOkUtc.Value).Ticks / interval.Ticks;
        return lastOkUtc.Value.AddTicks(windows * interval.Ticks)
                        .ToString("o", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Whether the last completed full is more than the grace window behind the
    /// current slot. Drives the "schedule looks broken" alert.</summary>
    public static bool FullMissed(BackupPlan plan, DbStatus s, DateTime nowLocal)
    {
        var slot = LastFullSlot(plan, nowLocal);
        if (s?.LastFullOkUtc?.ToLocalTime() is { } done && done >= slot) return false;
        // Before any full ever succeeded this reports false, so a new database does not raise the
        // broken-schedule alert.
        return s?.LastFullOkUtc is not null
            && nowLocal >= slot.AddHours(Math.Max(0, plan.MissedGraceHours));
    }
}
