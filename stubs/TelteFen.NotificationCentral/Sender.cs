// Stand-in for TelteFen.NotificationCentral.Local's senders (see Model.cs): mail through MailKit, the
// chat services, PagerDuty and the signed generic webhook through HttpClient.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace TelteFen.NotificationCentral.Local;

/// <summary>One message for one destination, with its target and signing secret in the clear.</summary>
public sealed record LocalDelivery(DestinationKind Kind, string Target, string? SigningSecret, EventRequest Event, string AppName);

public interface ILocalSender
{
    /// <summary>Delivers the message; throws with the reason when it does not arrive.</summary>
    Task SendAsync(LocalDelivery delivery, CancellationToken ct);
}

public interface ISmtpTransport
{
    Task SendAsync(SmtpSettings settings, MimeMessage message, CancellationToken ct);
}

public sealed class MailKitSmtpTransport : ISmtpTransport
{
    public async Task SendAsync(SmtpSettings settings, MimeMessage message, CancellationToken ct)
    {
        using var client = new SmtpClient();
        var security = settings.Security switch
        {
            SmtpSecurity.SslOnConnect => SecureSocketOptions.SslOnConnect,
            SmtpSecurity.None => SecureSocketOptions.None,
            _ => SecureSocketOptions.StartTls,
        };
        await client.ConnectAsync(settings.Host, settings.Port, security, ct).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(settings.UserName))
            await client.AuthenticateAsync(settings.UserName, settings.Password ?? "", ct).ConfigureAwait(false);
        await client.SendAsync(message, ct).ConfigureAwait(false);
        await client.DisconnectAsync(true, ct).ConfigureAwait(false);
    }
}

public sealed class LocalSender : ILocalSender
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly Func<HostRules> _rules;
    private readonly ISmtpTransport _smtp;

    private LocalSender(Func<HostRules> rules, ISmtpTransport smtp) { _rules = rules; _smtp = smtp; }

    /// <summary>A sender that checks every web address against the host rules before it posts.</summary>
    public static ILocalSender CreateGuarded(Func<HostRules> rules, ISmtpTransport smtp) => new LocalSender(rules, smtp);

    /// <summary>Where PagerDuty events go (Events API v2).</summary>
    private const string PagerDutyEventsUrl = "https://events.pagerduty.com/v2/enqueue";

    public async Task SendAsync(LocalDelivery d, CancellationToken ct)
    {
        var e = d.Event;
        var text = e.EventText ?? "";
        var facts = string.Join("\n", (e.Facts ?? []).Select(f => f.Name + ": " + f.Value));
        var full = (text + (facts.Length > 0 ? "\n\n" + facts : "")).Trim();
        switch (d.Kind)
        {
            case DestinationKind.Smtp:
                if (!SmtpSettings.TryParse(d.Target, null, out var smtp, out var problem)) throw new InvalidOperationException(problem);
                var mail = new MimeMessage { Subject = $"[{d.AppName}] {e.Title}", Body = new TextPart("plain") { Text = full } };
                mail.From.Add(new MailboxAddress(smtp!.FromName ?? d.AppName, smtp.FromAddress));
                foreach (var to in smtp.To) mail.To.Add(MailboxAddress.Parse(to));
                await _smtp.SendAsync(smtp, mail, ct).ConfigureAwait(false);
                return;
            case DestinationKind.SlackWebhook:
            case DestinationKind.GoogleChatWebhook:
                await PostAsync(d.Target, new { text = $"*{e.Title}*\n{full}" }, null, ct).ConfigureAwait(false);
                return;
            case DestinationKind.DiscordWebhook:
                await PostAsync(d.Target, new { content = $"**{e.Title}**\n{full}" }, null, ct).ConfigureAwait(false);
                return;
            case DestinationKind.TeamsWebhook:
                await PostAsync(d.Target, new
                {
                    type = "message",
                    attachments = new[] { new { contentType = "application/vnd.microsoft.card.adaptive", content = new
                    {
                        type = "AdaptiveCard", version = "1.4",
                        body = new object[] { new { type = "TextBlock", text = e.Title, weight = "Bolder", wrap = true }, new { type = "TextBlock", text = full, wrap = true } },
                    } } },
                }, null, ct).ConfigureAwait(false);
                return;
            case DestinationKind.PagerDuty:
                await PostAsync(PagerDutyEventsUrl, new
                {
                    routing_key = d.Target,
                    event_action = e.Recovered ? "resolve" : "trigger",
                    dedup_key = e.MatchKey ?? e.ClientEventId ?? Guid.NewGuid().ToString("N"),
                    payload = new { summary = e.Title, source = d.AppName, severity = e.Severity.ToLowerInvariant() switch { "error" or "critical" => "error", "warning" => "warning", _ => "info" }, custom_details = full },
                }, null, ct).ConfigureAwait(false);
                return;
            case DestinationKind.GenericWebhook:
                await PostAsync(d.Target, new
                {
                    app = d.AppName, eventType = e.EventType, title = e.Title, severity = e.Severity, text = e.EventText,
                    facts = e.Facts, recovered = e.Recovered, matchKey = e.MatchKey, clientEventId = e.ClientEventId,
                    sentUtc = DateTimeOffset.UtcNow,
                }, d.SigningSecret, ct).ConfigureAwait(false);
                return;
            default:
                throw new InvalidOperationException("This kind of destination is not sent to.");
        }
    }

    private async Task PostAsync(string url, object body, string? signingSecret, CancellationToken ct)
    {
        var uri = new Uri(url);
        var rules = _rules() ?? new HostRules();
        if (uri.Scheme is not ("http" or "https") || (rules.HttpsOnly && uri.Scheme != "https"))
            throw new InvalidOperationException("The address " + uri.Scheme + "://" + uri.Authority + " is not allowed.");
        if (rules.BlockedHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("Sending to " + uri.Host + " is blocked.");
        var json = JsonSerializer.Serialize(body);
        using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        if (signingSecret is not null)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(signingSecret));
            request.Headers.Add("X-Signature-256", "sha256=" + BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-", "").ToLowerInvariant());
        }
        HttpResponseMessage response;
        // The framework's message alone does not say why; the inner one does (refused, not found...).
        try { response = await Http.SendAsync(request, ct).ConfigureAwait(false); }
        catch (HttpRequestException e) when (e.InnerException is { } inner) { throw new HttpRequestException(e.Message + " " + inner.Message, inner); }
        using var _ = response;
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"The server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
    }
}
