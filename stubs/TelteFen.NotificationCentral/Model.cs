// Stand-in for TelteFen.NotificationCentral (+ .Client, .Local), the notification library, which cannot
// be had here. A small working replacement with just the members ExpressGuard calls: this file holds
// the kinds, the SMTP settings and the requests and answers that cross the library's surface.
using System.Text.Json;

namespace TelteFen.NotificationCentral
{
    public enum DestinationKind { Smtp, TeamsWebhook, SlackWebhook, DiscordWebhook, GoogleChatWebhook, PagerDuty, GenericWebhook, LocalTray }

    public static class DestinationKinds
    {
        /// <summary>The CLI's short words, and the kinds' own names.</summary>
        public static bool TryParse(string text, out DestinationKind kind)
        {
            switch ((text ?? "").Trim().ToLowerInvariant())
            {
                case "slack": kind = DestinationKind.SlackWebhook; return true;
                case "teams": kind = DestinationKind.TeamsWebhook; return true;
                case "discord": kind = DestinationKind.DiscordWebhook; return true;
                case "googlechat": kind = DestinationKind.GoogleChatWebhook; return true;
                case "pagerduty": kind = DestinationKind.PagerDuty; return true;
                case "webhook": kind = DestinationKind.GenericWebhook; return true;
                case "smtp": kind = DestinationKind.Smtp; return true;
            }
            return Enum.TryParse(text, true, out kind) && Enum.IsDefined(typeof(DestinationKind), kind);
        }
    }

    public enum SmtpSecurity { None, StartTls, SslOnConnect }

    /// <summary>A mail server destination; its target string is this record as JSON.</summary>
    public sealed record SmtpSettings(string Host, int Port, SmtpSecurity Security, string? UserName, string? Password,
        string FromAddress, string? FromName, IReadOnlyList<string> To)
    {
        public string ToTarget() => JsonSerializer.Serialize(this);

        /// <summary>Reads a target; an empty password keeps the one in <paramref name="existing"/>.</summary>
        public static bool TryParse(string target, SmtpSettings? existing, out SmtpSettings? settings, out string? problem)
        {
            settings = null;
            try { settings = JsonSerializer.Deserialize<SmtpSettings>(target); }
            catch (JsonException) { }
            problem = settings is null ? "The mail settings cannot be read."
                : string.IsNullOrWhiteSpace(settings.Host) ? "Enter the mail server."
                : settings.Port is < 1 or > 65535 ? "The port must be between 1 and 65535."
                : !IsAddress(settings.FromAddress) ? "Enter a valid sender address."
                : settings.To is null || settings.To.Count == 0 ? "Enter at least one recipient."
                : settings.To.FirstOrDefault(a => !IsAddress(a)) is { } bad ? "Not a valid recipient address: " + bad
                : null;
            if (problem is not null) { settings = null; return false; }
            if (string.IsNullOrEmpty(settings!.Password) && existing?.Password is { Length: > 0 } kept
                && string.Equals(settings.UserName, existing.UserName, StringComparison.OrdinalIgnoreCase))
                settings = settings with { Password = kept };
            return true;
        }

        private static bool IsAddress(string? a) => MimeKit.MailboxAddress.TryParse(a ?? "", out var m) && m.Address.Contains('@');
    }

    public sealed record FactLine(string Name, string Value);

    public sealed record EventRequest(string Tenant, string EventType, string Title, string Severity,
        string? EventText = null, IReadOnlyList<FactLine>? Facts = null, string? ClientEventId = null,
        string? MatchKey = null, bool Recovered = false);
}

namespace TelteFen.NotificationCentral.Client
{
    public sealed class NotificationCentralException(string message, Exception? inner = null) : Exception(message, inner);

    public sealed record DestinationInfo(Guid Id, string Name, string Kind, string TargetHint, bool Enabled,
        IReadOnlyList<string> EventTypes, int ConsecutiveFailures, string? LastError, string? DisabledReason,
        DateTimeOffset? LastSuccessUtc, DateTimeOffset? LastFailureUtc);

    public sealed record CreatedDestination(DestinationInfo Destination, string? SigningSecret);

    public sealed record TestResult(string Outcome, string? Error);

    public sealed record DeliveryInfo(Guid DestinationId, DateTimeOffset AttemptUtc, string EventType, string Title,
        string Outcome, string? Error, bool IsTest);

    public sealed record PublishResult(Guid EventId, int Matched);

    public sealed record CreateDestinationRequest(string Tenant, string Name, string Kind, string Target,
        IReadOnlyList<string>? EventTypes = null, string? CreatedBy = null);

    public sealed record UpdateDestinationRequest(string? Name = null, string? Target = null,
        IReadOnlyList<string>? EventTypes = null, bool? Enabled = null);
}
