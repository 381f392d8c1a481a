using ExpressGuard.Core.Engine;

namespace ExpressGuard.Core.Notifications;

/// <summary>
/// The engine's <see cref="IAlertChannel"/> for Notification Central: an alert becomes an event
/// that is published and sent in process. Which subscribers hear it is decided by their rules,
/// not by ExpressGuard. Events the user has switched off are not raised at all.
/// </summary>
public sealed class NotificationCenterChannel : IAlertChannel
{
    private readonly NotificationHub _hub;
    /// <summary>Event ids that are switched off. Evaluated per call so a change applies without a restart.</summary>
    private readonly Func<IReadOnlyCollection<string>>? _disabledEvents;

    public NotificationCenterChannel(NotificationHub hub, Func<IReadOnlyCollection<string>>? disabledEvents = null)
    {
        _hub = hub;
        _disabledEvents = disabledEvents;
    }

    public string Name => "notifications";

    public Task SendAsync(AlertMessage message, CancellationToken ct)
    {
        var eventId = ExpressGuardEvents.IdForKey(message.Key);
        // The disabled list is read on every alert. A null provider means nothing is switched off.
        // The comparison is case-insensitive.
        if (_disabledEvents?.Invoke().Contains(eventId, StringComparer.OrdinalIgnoreCase) == true)
            return Task.CompletedTask;

        // The event id here only decides suppression. RaiseAsync maps the alert again itself.
        return _hub.RaiseAsync(message, ct);
    }
}
