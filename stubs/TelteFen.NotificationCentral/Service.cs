// Stand-in for TelteFen.NotificationCentral.Local's service and dispatcher (see Model.cs): destination
// administration, publishing events into the queue and delivering what is queued.
using System.Security.Cryptography;
using TelteFen.NotificationCentral.Client;

namespace TelteFen.NotificationCentral.Local;

public sealed class LocalNotificationOptions
{
    public string AppKey { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string StorePath { get; set; } = "";
    public LocalProtectionScope ProtectionScope { get; set; } = LocalProtectionScope.CurrentUser;
    public TimeSpan BatchWindow { get; set; }
    public HostRules HostRules { get; set; } = new();
}

/// <summary>Which addresses a sender may post to.</summary>
public sealed class HostRules
{
    public bool HttpsOnly { get; set; }
    public List<string> BlockedHosts { get; set; } = new();
}

public sealed class LocalNotificationService(JsonFileLocalDestinationStore store, ILocalSender sender, LocalNotificationOptions options)
{
    private StoreData Data => store.Data;

    private StoredDestination Find(Guid id) =>
        Data.Destinations.FirstOrDefault(d => d.Id == id) ?? throw new NotificationCentralException("No such destination.");

    internal static DestinationInfo Info(StoredDestination d) => new(d.Id, d.Name, d.Kind, d.TargetHint, d.Enabled,
        d.EventTypes, d.ConsecutiveFailures, d.LastError, d.DisabledReason, d.LastSuccessUtc, d.LastFailureUtc);

    internal LocalDelivery Delivery(StoredDestination d, EventRequest e) => new(
        (DestinationKind)Enum.Parse(typeof(DestinationKind), d.Kind), store.Protector.Unprotect(d.ProtectedTarget),
        d.ProtectedSigningSecret is null ? null : store.Protector.Unprotect(d.ProtectedSigningSecret), e, options.DisplayName);

    /// <summary>Checks a target for its kind and returns its display hint.</summary>
    private static string Check(DestinationKind kind, string target, SmtpSettings? existing, out string checkedTarget)
    {
        checkedTarget = target.Trim();
        switch (kind)
        {
            case DestinationKind.Smtp:
                if (!SmtpSettings.TryParse(checkedTarget, existing, out var smtp, out var problem)) throw new NotificationCentralException(problem!);
                checkedTarget = smtp!.ToTarget();
                return $"{string.Join(", ", smtp.To)} via {smtp.Host}:{smtp.Port}";
            case DestinationKind.PagerDuty:
                if (checkedTarget.Length != 32 || !checkedTarget.All(char.IsLetterOrDigit))
                    throw new NotificationCentralException("A PagerDuty integration key has 32 letters and digits.");
                return "key ..." + checkedTarget[^4..];
            case DestinationKind.LocalTray:
                return "this computer";
            default:
                if (!Uri.TryCreate(checkedTarget, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
                    throw new NotificationCentralException("The address must be an http or https URL.");
                return uri.Scheme + "://" + uri.Authority + "/...";
        }
    }

    public Task<IReadOnlyList<DestinationInfo>> ListDestinationsAsync(string? tenant = null, string? kind = null, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<DestinationInfo>>(Data.Destinations
            .Where(d => kind is null || d.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase))
            .Select(Info).ToList());

    public Task<CreatedDestination> CreateDestinationAsync(CreateDestinationRequest request, CancellationToken ct = default)
    {
        if (!DestinationKinds.TryParse(request.Kind, out var kind)) throw new NotificationCentralException("Unknown destination kind: " + request.Kind);
        if (string.IsNullOrWhiteSpace(request.Name)) throw new NotificationCentralException("Enter a name.");
        var hint = Check(kind, request.Target, null, out var target);
        string? secret = kind == DestinationKind.GenericWebhook ? Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) : null;
        var d = new StoredDestination
        {
            Tenant = request.Tenant, Name = request.Name.Trim(), Kind = kind.ToString(), TargetHint = hint,
            ProtectedTarget = store.Protector.Protect(target),
            ProtectedSigningSecret = secret is null ? null : store.Protector.Protect(secret),
            EventTypes = request.EventTypes?.ToList() ?? new(), CreatedBy = request.CreatedBy,
        };
        Data.Destinations.Add(d);
        return Task.FromResult(new CreatedDestination(Info(d), secret));
    }

    public Task<DestinationInfo> UpdateDestinationAsync(Guid id, string? tenant, UpdateDestinationRequest request, CancellationToken ct = default)
    {
        var d = Find(id);
        if (!string.IsNullOrWhiteSpace(request.Name)) d.Name = request.Name!.Trim();
        if (!string.IsNullOrWhiteSpace(request.Target))
        {
            var kind = (DestinationKind)Enum.Parse(typeof(DestinationKind), d.Kind);
            SmtpSettings? existing = null;
            if (kind == DestinationKind.Smtp) SmtpSettings.TryParse(store.Protector.Unprotect(d.ProtectedTarget), null, out existing, out _);
            d.TargetHint = Check(kind, request.Target!, existing, out var target);
            d.ProtectedTarget = store.Protector.Protect(target);
        }
        if (request.EventTypes is not null) d.EventTypes = request.EventTypes.ToList();
        if (request.Enabled is { } on)
        {
            d.Enabled = on;
            d.DisabledReason = on ? null : "Turned off.";
            if (on) d.ConsecutiveFailures = 0;
        }
        return Task.FromResult(Info(d));
    }

    public Task<bool> DeleteDestinationAsync(Guid id, string? tenant = null, CancellationToken ct = default)
    {
        Data.Queue.RemoveAll(q => q.DestinationId == id);
        return Task.FromResult(Data.Destinations.RemoveAll(d => d.Id == id) > 0);
    }

    /// <summary>Sends a test message at once; the delivery is logged as a test.</summary>
    public async Task<TestResult> TestDestinationAsync(Guid id, string? tenant = null, CancellationToken ct = default)
    {
        var d = Find(id);
        var e = new EventRequest(d.Tenant, "test", "Test message from " + options.DisplayName, "Info",
            EventText: "This is a test. If you can read it, " + options.DisplayName + " can reach this destination.");
        string? error = null;
        try { await sender.SendAsync(Delivery(d, e), ct).ConfigureAwait(false); d.LastSuccessUtc = DateTimeOffset.UtcNow; }
        catch (Exception ex) when (ex is not OperationCanceledException) { error = ex.Message; }
        var result = new TestResult(error is null ? "Sent" : "Failed", error);
        Data.Deliveries.Add(new DeliveryInfo(d.Id, DateTimeOffset.UtcNow, e.EventType, e.Title, result.Outcome, error, IsTest: true));
        return result;
    }

    public Task<SmtpSettings> GetSmtpSettingsAsync(Guid id, CancellationToken ct = default)
    {
        var d = Find(id);
        if (d.Kind != nameof(DestinationKind.Smtp) || !SmtpSettings.TryParse(store.Protector.Unprotect(d.ProtectedTarget), null, out var s, out _))
            throw new NotificationCentralException("This destination is not a mail server.");
        return Task.FromResult(s! with { Password = null });
    }

    public Task<IReadOnlyList<DeliveryInfo>> ListDeliveriesAsync(Guid id, int take = 50, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<DeliveryInfo>>(Data.Deliveries.Where(x => x.DestinationId == id)
            .OrderByDescending(x => x.AttemptUtc).Take(take).ToList());

    /// <summary>Queues the event for each enabled destination whose event types hold it or are empty.</summary>
    public Task<PublishResult> PublishAsync(EventRequest request, CancellationToken ct = default)
    {
        var id = Guid.NewGuid();
        var matched = 0;
        foreach (var d in Data.Destinations.Where(d => d.Enabled && d.Kind != nameof(DestinationKind.LocalTray)
                     && (d.EventTypes.Count == 0 || d.EventTypes.Contains(request.EventType, StringComparer.OrdinalIgnoreCase))))
        {
            Data.Queue.Add(new QueuedDelivery { DestinationId = d.Id, EventId = id, Event = request });
            matched++;
        }
        return Task.FromResult(new PublishResult(id, matched));
    }
}

public sealed class LocalNotificationDispatcher(LocalNotificationService service, JsonFileLocalDestinationStore store, ILocalSender sender)
{
    /// <summary>Failed deliveries in a row after which a destination is paused.</summary>
    public const int PauseAfterFailures = 5;

    /// <summary>Sends what is queued; returns how many were delivered.</summary>
    public async Task<int> RunOnceAsync(CancellationToken ct = default)
    {
        var sent = 0;
        foreach (var q in store.Data.Queue.ToList())
        {
            var d = store.Data.Destinations.FirstOrDefault(x => x.Id == q.DestinationId);
            if (d is null || !d.Enabled) { store.Data.Queue.Remove(q); continue; }
            string? error = null;
            try { await sender.SendAsync(service.Delivery(d, q.Event), ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { error = ex.Message; }
            var now = DateTimeOffset.UtcNow;
            store.Data.Deliveries.Add(new DeliveryInfo(d.Id, now, q.Event.EventType, q.Event.Title, error is null ? "Sent" : "Failed", error, IsTest: false));
            if (error is null)
            {
                store.Data.Queue.Remove(q);
                d.ConsecutiveFailures = 0; d.LastError = null; d.LastSuccessUtc = now;
                sent++;
                continue;
            }
            q.Attempts++;
            d.ConsecutiveFailures++; d.LastError = error; d.LastFailureUtc = now;
            if (d.ConsecutiveFailures >= PauseAfterFailures)
            {
                d.Enabled = false;
                d.DisabledReason = $"paused after {d.ConsecutiveFailures} failed deliveries ({error})";
                store.Data.Queue.RemoveAll(x => x.DestinationId == d.Id);
            }
        }
        return sent;
    }
}
