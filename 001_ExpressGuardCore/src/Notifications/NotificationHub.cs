using Serilog;
using TelteFen.NotificationCentral;
using TelteFen.NotificationCentral.Client;
using TelteFen.NotificationCentral.Local;

namespace ExpressGuard.Core.Notifications;

/// <summary>
/// The engine-side face of Notification Central (Local mode): the alert engine raises an
/// event here, and this opens the local store, publishes the event and delivers it in process.
/// Every call holds a cross-process lock, so the tray app (which uses the same store for
/// config and tests) and the engine never write the store file at once.
/// </summary>
public sealed class NotificationHub
{
    /// <summary>Shared with the tray app and Notification Central proper.</summary>
    public const string AppKey = "expressguard";
    /// <summary>Named per-machine so the tray app, a scheduled task, and a re-install all land on one lock.</summary>
    public const string LockName = @"Global\ExpressGuard_Notifications";

    /// <summary>
    /// The store path is fixed per instance, so every call of this hub locks and opens the same
    /// file.
    /// </summary>
    private readonly string _storePath;
    private readonly ISmtpTransport? _smtp; // null => real MailKit transport
    private readonly ILocalSender? _sender; // null => a guarded real one, built per call

    /// <param name="smtp">Test seam: a fake SMTP transport. Ignored when <paramref name="sender"/> is given.</param>
    /// <param name="sender">Test seam: a ready-made sender. Replaces the whole SMTP/webhook layer.</param>
    public NotificationHub(string? storePath = null, ISmtpTransport? smtp = null, ILocalSender? sender = null)
    {
        _storePath = storePath ?? ExpressGuard.Core.Config.Paths.NotificationsFile;
        _smtp = smtp;
        _sender = sender;
    }

    /// <summary>True once the store file exists.</summary>
    public bool HasStore => File.Exists(_storePath);

    /// <summary>
    /// The options are rebuilt on every call. HostRules is read through a lambda at send time, so
    /// the guarded sender sees the options of the call it was built in.
    /// </summary>
    private static LocalNotificationOptions Options(string storePath) => new()
    {
        AppKey = AppKey,
        DisplayName = "ExpressGuard",
        StorePath = storePath,
        ProtectionScope = LocalProtectionScope.LocalMachine, // service -> GUI user, same machine
        BatchWindow = TimeSpan.Zero,                         // the dispatcher flushes on demand
    };

    /// <summary>Open the store (flushing on the way out), under the cross-process lock.</summary>
    private async Task<T> WithAsync<T>(
        Func<LocalNotificationService, LocalNotificationDispatcher, Task<T>> body, CancellationToken ct)
    {
        // The lock is taken before the folder is created or the store is opened, so two processes
        // never create or load the file at the same moment.
        using (await AcquireAsync(ct).ConfigureAwait(false))
        {
            EnsureStoreFolder(_storePath);
            var options = Options(_storePath);
            // The store is opened, used and disposed inside one lock hold. No store instance
            // outlives the lock, so nothing is cached between calls.
            using var store = new JsonFileLocalDestinationStore(_storePath,
                new DpapiSecretProtector(LocalProtectionScope.LocalMachine, AppKey));
            // An injected sender wins over the SMTP seam. The fake transport only matters when no
            // sender is given.
            ILocalSender sender = _sender
                ?? LocalSender.CreateGuarded(() => options.HostRules, _smtp ?? new MailKitSmtpTransport());
            var service = new LocalNotificationService(store, sender, options);
            var dispatcher = new LocalNotificationDispatcher(service, store, sender);
            // The flush runs even when the body throws, so whatever was already written to the
            // store is persisted before the lock is released.
            try { return await body(service, dispatcher).ConfigureAwait(false); }
            finally { await store.FlushAsync().ConfigureAwait(false); }
        }
    }

    /// <summary>
    /// Cross-process, not a C# lock: the tray app and the engine are different processes.
    ///
    /// A Mutex is owned by the thread that acquired it and must be released on that thread. So the
    /// mutex lives on a thread of its own for the life of the operation: we acquire it there, wait
    /// until the caller is done, and it's released on that same thread.
    /// </summary>
    private static async Task<IDisposable> AcquireAsync(CancellationToken ct)
    {
        // Continuations run asynchronously. Without that, the caller's continuation could run on
        // the mutex thread and block it before it reaches release.Wait.
        var acquired = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new ManualResetEventSlim(false);

        var thread = new Thread(() =>
        {
            Mutex mutex;
            try
            {
                // SYNCHRONIZE (so we can wait) + MODIFY_STATE (so we can release).
                var security = new System.Security.AccessControl.MutexSecurity();
                security.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(
                    new System.Security.Principal.SecurityIdentifier(
                        System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null),
                    System.Security.AccessControl.MutexRights.Modify | System.Security.AccessControl.MutexRights.Synchronize,
                    System.Security.AccessControl.AccessControlType.Allow));
                // Created unowned. The initiallyOwned flag would skip WaitOne, so the timeout and
                // abandoned-mutex handling would never apply.
                mutex = System.Threading.MutexAcl.Create(false, LockName, out _, security);
            }
            catch (UnauthorizedAccessException)
            {
                // Only an access-denied failure is turned into a message. Any other exception from
                // the ACL or create step escapes on this thread and leaves the caller's await
                // pending.
                acquired.TrySetException(new InvalidOperationException(
                    "Notifications are being changed by another account. Try again in a moment, or run ExpressGuard as administrator."));
                return;
            }

            bool got;
            // The wait is bounded at 60 seconds so a stuck holder makes the caller time out rather
            // than hang forever.
            try { got = mutex.WaitOne(TimeSpan.FromSeconds(60)); }
            catch (AbandonedMutexException) { got = true; } // a process died while holding it; the mutex is ours now
            // The result is set only after the wait settles, so "true" means this thread owns the
            // mutex.
            acquired.TrySetResult(got);
            if (!got) { mutex.Dispose(); return; }

            // The thread parks here, holding the mutex, until the caller's Releaser or a failed
            // await signals release.
            release.Wait();
            // If the owner thread never acquired it, ReleaseMutex throws ApplicationException.
            // That is caught so Dispose still runs.
            try { mutex.ReleaseMutex(); } catch (ApplicationException) { /* not owned any more; nothing to release */ }
            mutex.Dispose();
        })
        { IsBackground = true, Name = "ExpressGuard notifications lock" };
        // The thread is a background thread, so a parked lock thread never keeps the process alive
        // on shutdown.
        thread.Start();

        bool got;
        // Cancellation only abandons the wait. The catch signals release so that, once the mutex
        // is gained, the thread lets it go at once instead of holding it with no owner.
        try { got = await acquired.Task.WaitAsync(ct).ConfigureAwait(false); }
        catch { release.Set(); throw; }
        // On timeout the thread has already disposed the mutex and returned. Setting release here
        // is harmless.
        if (!got)
        {
            release.Set();
            throw new TimeoutException("Notifications are busy (another ExpressGuard process holds them). Try again.");
        }
        // The caller owns the Releaser. Disposing it is the only normal path that frees the mutex.
        return new Releaser(release, thread);
    }

    private sealed class Releaser(ManualResetEventSlim release, Thread thread) : IDisposable
    {
        public void Dispose()
        {
            release.Set();                           // it's done with the mutex
            // The join is bounded at 5 seconds. If it times out, the event is disposed while the
            // thread may still be finishing; the thread has already passed Wait by then.
            thread.Join(TimeSpan.FromSeconds(5));    // the one place this class may wait on a thread
            release.Dispose();
        }
    }

    /// <summary>
    /// Creates the folder and locks it down to Administrators and SYSTEM, because the engine may be
    /// the first caller on a service install and the parent folder's default ACL would otherwise apply.
    /// </summary>
    private static void EnsureStoreFolder(string file)
    {
        var directory = Path.GetDirectoryName(file)!;
        // An existing folder is left as it is. The ACL is applied only when this call creates it.
        if (Directory.Exists(directory)) return;
        var info = Directory.CreateDirectory(directory);
        try
        {
            var security = new System.Security.AccessControl.DirectorySecurity();
            // Protection is on and inherited rules are not copied, so only the two rules below
            // apply to the folder.
            security.SetAccessRuleProtection(true, false);
            foreach (var who in new[]
                     {
                         System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,
                         System.Security.Principal.WellKnownSidType.LocalSystemSid,
                     })
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(who, null),
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit
                        | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
            // If the ACL cannot be set, the folder stays with its inherited ACL and the call
            // carries on. It only logs a warning.
            info.SetAccessControl(security);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        { Log.Warning("Could not restrict {Dir}: {Reason}", directory, ex.Message); }
    }

    /// <summary>Maps an engine alert to a Notification Central event; a recovery is reported as Success.</summary>
    public static EventRequest ToEvent(Engine.AlertMessage m, string? machine = null)
    {
        var recovered = m.Severity == Engine.AlertSeverity.Recovered;
        // An unknown key gives a null def. The event then falls back to id "backup.failed" and
        // severity "Error".
        var def = ExpressGuardEvents.Find(ExpressGuardEvents.IdForKey(m.Key));
        return new EventRequest(
            "local",
            def?.Id ?? "backup.failed",
            m.Subject,
            recovered ? "Success" : (m.Severity == Engine.AlertSeverity.Info ? "Info" : (def?.Severity ?? "Error")),
            EventText: m.Body,
            Facts: [new FactLine("Computer", machine ?? Environment.MachineName)],
            ClientEventId: Guid.NewGuid().ToString("N"),
            MatchKey: m.Key,
            Recovered: recovered);
    }

    /// <summary>Into the store, and sent now rather than whenever the tray app's loop next runs.</summary>
    public async Task RaiseAsync(Engine.AlertMessage m, CancellationToken ct = default)
    {
        // No store means no destinations are set up yet, so the alert is dropped rather than a
        // store being created by the engine.
        if (!HasStore) return;
        await WithAsync(async (service, dispatcher) =>
        {
            await service.PublishAsync(ToEvent(m), ct).ConfigureAwait(false);
            // Dispatched in the same lock hold as the publish, so the event goes out now rather
            // than on the tray app's next loop.
            await dispatcher.RunOnceAsync(ct).ConfigureAwait(false);
            return 0;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>The same "send it now" at the end of an engine tick, so what was raised during the tick goes out with it rather than waiting for the tray app's loop.</summary>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        if (!HasStore) return;
        await WithAsync(async (_, dispatcher) => await dispatcher.RunOnceAsync(ct).ConfigureAwait(false), ct).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------
    // Administration surface: thin pass-throughs to the local service's
    // destination operations, each under the same lock.
    // ------------------------------------------------------------------

    /// <summary>All destinations. Returns an empty list while no store exists.</summary>
    public Task<IReadOnlyList<DestinationInfo>> ListAsync(CancellationToken ct = default) =>
        HasStore ? WithAsync((s, _) => s.ListDestinationsAsync(null, null, ct), ct)
               : Task.FromResult<IReadOnlyList<DestinationInfo>>([]);

    /// <summary>
    /// There is no HasStore check here, unlike the read paths. Creating the first destination is
    /// what brings the store into being.
    /// </summary>
    public Task<CreatedDestination> CreateAsync(DestinationKind kind, string name, string target,
        IReadOnlyList<string>?  eventTypes = null, CancellationToken ct = default) =>
        WithAsync((s, _) => s.CreateDestinationAsync(new CreateDestinationRequest(
            "local", name, kind.ToString(), target, eventTypes,
            CreatedBy: Environment.UserName), ct), ct);

    public Task<DestinationInfo> UpdateAsync(Guid id, UpdateDestinationRequest request, CancellationToken ct = default) =>
        WithAsync((s, _) => s.UpdateDestinationAsync(id, null, request, ct), ct);

    public Task<bool> DeleteAsync(Guid id, CancellationToken ct = default) =>
        WithAsync((s, _) => s.DeleteDestinationAsync(id, null, ct), ct);

    public Task<TestResult> TestAsync(Guid id, CancellationToken ct = default) =>
        WithAsync((s, _) => s.TestDestinationAsync(id, null, ct), ct);

    public Task<SmtpSettings> GetSmtpAsync(Guid id, CancellationToken ct = default) =>
        WithAsync((s, _) => s.GetSmtpSettingsAsync(id, ct), ct);

    /// <summary>Newest delivery attempts across all destinations, tagged with the channel's name.</summary>
    public async Task<IReadOnlyList<(string DestinationName, DeliveryInfo Delivery)>> RecentDeliveriesAsync(
        int take = 50, CancellationToken ct = default)
    {
        if (!HasStore) return [];
        return await WithAsync(async (s, _) =>
        {
            var all = new List<(string DestinationName, DeliveryInfo Delivery)>();
            // Each destination contributes up to take items. With 4 destinations and take = 50, up
            // to 200 are gathered, then cut to the newest 50.
            foreach (var d in await s.ListDestinationsAsync(ct: ct).ConfigureAwait(false))
                foreach (var item in await s.ListDeliveriesAsync(d.Id, take: take, ct: ct).ConfigureAwait(false))
                    all.Add((d.Name, item));
            return all.OrderByDescending(x => x.Delivery.AttemptUtc).Take(take).ToList();
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Publishes a sample of <paramref name="def"/> into the store, delivers it, and reports how many rules matched.</summary>
    public Task<int> SendSampleAsync(EventDef def, CancellationToken ct = default)
    {
        // There is no HasStore check here, so a sample opens the store even before any destination
        // exists.
        return WithAsync(async (service, dispatcher) =>
        {
            var accepted = await service.PublishAsync(new EventRequest(
                "local", def.Id, "[Sample] " + def.SampleTitle, def.Severity,
                EventText: def.SampleText,
                Facts: [new FactLine("Computer", Environment.MachineName)],
                ClientEventId: Guid.NewGuid().ToString("N")), ct).ConfigureAwait(false);
            await dispatcher.RunOnceAsync(ct).ConfigureAwait(false);
            return accepted.Matched;
        }, ct);
    }
}
