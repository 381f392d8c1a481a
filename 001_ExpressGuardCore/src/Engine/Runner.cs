using ExpressGuard.Core.Config;
using ExpressGuard.Core.Destinations;
using ExpressGuard.Core.Licensing;
using ExpressGuard.Core.Notifications;
using Serilog;
using Serilog.Sinks.AutoTicket;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ExpressGuard.Core.Engine;

public static class Runner
{
    public const string LockName = @"Global\ExpressGuard_Run";

    /// <summary>Acquire the single-run mutex; null if another instance holds it.</summary>
    public static IDisposable? TryLock()
    {
        // The ACL lets any authenticated user wait on and release the lock, so a scheduled task
        // and a dashboard running under different accounts still exclude each other.
        var security = new MutexSecurity();
        security.AddAccessRule(new MutexAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            MutexRights.Synchronize | MutexRights.Modify,
            AccessControlType.Allow));
        Mutex m;
        // Creation fails with access denied when another account made the mutex under a stricter
        // ACL; that counts as "held" rather than an error.
        try { m = MutexAcl.Create(false, LockName, out _, security); }
        catch (UnauthorizedAccessException) { return null; }
        var releaser = new Releaser(m);
        return releaser.Held ? releaser : null;
    }

    /// <summary>
    /// A mutex belongs to the thread that took it, is taken again at once by that same thread, and
    /// only that thread can release it, while a run resumes after its awaits on other threads. So
    /// the mutex is taken, held and released on a thread of its own, one per lock.
    /// </summary>
    private sealed class Releaser : IDisposable
    {
        private readonly ManualResetEventSlim _release = new();
        private readonly Thread _owner;
        public bool Held { get; private set; }

        public Releaser(Mutex m)
        {
            var settled = new ManualResetEventSlim();
            _owner = new Thread(() =>
            {
                // A zero timeout means a busy lock returns null at once instead of queuing a second
                // run behind the first.
                try { Held = m.WaitOne(0); }
                catch (AbandonedMutexException) { Held = true; }
                settled.Set();
                if (Held) { _release.Wait(); m.ReleaseMutex(); }
                m.Dispose();
            }) { IsBackground = true, Name = "ExpressGuard run lock" };
            _owner.Start();
            settled.Wait();
        }

        public void Dispose()
        {
            _release.Set();
            _owner.Join();
            _release.Dispose();
        }
    }

    /// <summary>
    /// Build the engine with its alert channels. Shared by the task run, Run now and the test
    /// buttons so the dispatch surface is wired once.
    /// </summary>
    public static BackupEngine CreateEngine(AppSettings settings, RunStatus status,
                                            Action<string>? progress = null)
    {
        var channels = AlertService.DefaultChannels(settings.Alerts);
        var alerts = new AlertService(settings.Alerts, status, () => AppLicense.IsPaidEdition, channels);
        var engine = new BackupEngine(settings, status, new SqlHostFactory(), new DestinationFactory(),
                                      alerts, new EngineOptions { IsPaid = () => AppLicense.IsPaidEdition });
        if (progress != null) engine.Progress += progress;
        return engine;
    }

    /// <summary>Run whatever is due. Returns null when another instance holds the mutex.</summary>
    public static async Task<IReadOnlyList<(string Name, JobKind Job, JobResult Result)>?> RunDueAsync(
        Action<string>? progress = null, CancellationToken ct = default)
    {
        using var _lock = TryLock();
        if (_lock is null) return null;

        Paths.EnsureAll();
        var settings = SettingsStore.Load();
        var status = StatusStore.Load();

        // Settings changed since the last tick (someone hand-edited settings.json while the
        // dashboard was up)? Forget the slot bookkeeping so a changed plan applies at once
        // rather than being shadowed by record-keeping that was written against the old plan.
        try
        {
            // Compared against the stored stamp, any change to the file's write time, even a
            // rewrite with identical content, clears every database's slot attempts.
            DateTime? mtime = File.Exists(Paths.SettingsFile)
                ? File.GetLastWriteTimeUtc(Paths.SettingsFile) : null;
            if (mtime != null && status.SettingsSeenUtc != mtime.Value)
            {
                foreach (var db in status.Databases.Values) db.Slots.Clear();
                status.SettingsSeenUtc = mtime.Value;
            }
        }
        catch (IOException) { /* checked again on the next run */ }

        if (settings.Instances.Count == 0)
        {
            // The heartbeat is written even with no instances, so monitoring can tell "idle" apart
            // from "not running".
            status.HeartbeatUtc = DateTime.UtcNow;   // scheduled and running, just nothing configured
            StatusStore.Save(status);
            return [];
        }

        try
        {
            // Notifications that failed on an earlier run are retried ahead of new work. Paid feature.
            if (AppLicense.IsPaidEdition)
            {
                // Only cancellation escapes here; any other failure is logged and backups still
                // proceed.
                try { await new NotificationHub().FlushAsync(ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { Log.Warning("Notification retry failed: {Reason}", ex.Message); }
            }

            var engine = CreateEngine(settings, status, progress);
            var results = await engine.RunDueAsync(ct);
            status.LastRunSummary = results.Count == 0
                ? "Nothing was due."
                : $"{results.Count(r => r.Result.Ok)} of {results.Count} jobs succeeded.";
            return results;
        }
        finally { StatusStore.Save(status); }
    }

    public static async Task<IReadOnlyList<(string Name, JobKind Job, JobResult Result)>?> RunNowAsync(
        string? instanceId, string? database, JobKind kind, Action<string>? progress = null,
        CancellationToken ct = default)
    {
        using var _lock = TryLock();
        if (_lock is null) return null;

        Paths.EnsureAll();
        var settings = SettingsStore.Load();
        var status = StatusStore.Load();
        var engine = CreateEngine(settings, status, progress);
        var results = new List<(string, JobKind, JobResult)>();

        try
        {
            // A null id selects every instance; otherwise it matches either the configured id or
            // the server name, case-insensitively.
            foreach (var inst in settings.Instances
                         .Where(i => instanceId is null || i.Id == instanceId ||
                                     i.Server.Equals(instanceId, StringComparison.OrdinalIgnoreCase)))
            {
                ISqlHost? host = null;
                IReadOnlyList<DatabaseInfo> all;
                try
                {
                    host = new SqlHostFactory().Create(inst);
                    all = await host.ListDatabasesAsync(ct);
                }
                catch (SqlHostException ex) { if (host != null) await host.DisposeAsync(); results.Add((inst.Server, kind, JobResult.Failed(ex.Message))); continue; }

                await using (host)
                {
                    foreach (var db in engine.SelectDatabases(inst, all)
                                 .Where(d => database is null ||
                                             d.Name.Equals(database, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Manual runs go straight to the job and skip the due check, so they run
                        // even when nothing is scheduled.
                        results.Add((db.Name, kind, await engine.RunJobAsync(inst, host, db, kind, ct)));
                    }
                }
            }
            return results;
        }
        finally { StatusStore.Save(status); }
    }
}
