/*
 * Alert destinations are tested end to end: they are created through NotificationHub, then listed,
 * tested, sampled and removed through CLI commands that read the same store. Each test has its own
 * DataFolder, so the store and settings start empty. Deliveries go to a WebhookListener or
 * SmtpListener, and the test waits up to Wait for each one. Further tests check the webhook's HMAC
 * signature, the pause after repeated failures, and AlertService routing a failed backup, which is
 * skipped when its event is disabled.
 */
using ExpressGuard.Core.Config;
using ExpressGuard.Core.Engine;
using ExpressGuard.Core.Notifications;
using TelteFen.NotificationCentral;
using DestinationKind = TelteFen.NotificationCentral.DestinationKind;
using Xunit;

namespace ExpressGuard.Tests;

/// <summary>Alert destinations through NotificationHub and the CLI's alerts commands, sent to listeners on 127.0.0.1.</summary>
public class NotificationTests
{
    /// <summary>
    /// Upper bound for each TryTake on a listener queue. A delivery that arrives sooner returns at
    /// once.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Alerts_commands_on_a_new_data_folder()
    {
        using var f = new DataFolder();
        Assert.Contains("No notification destinations", (await f.RunAsync("alerts", "list")).Output);
        Environment.SetEnvironmentVariable("EG_TEST_HOOK", "http://127.0.0.1:9/");
        // The CLI exits 2 for this webhook add. The tray and recovery switches that follow still
        // exit 0 and are read back from SettingsStore.
        Assert.Equal(2, (await f.RunAsync("alerts", "add", "webhook", "--name", "hook", "--target-env", "EG_TEST_HOOK")).Code);
        Assert.Equal(0, (await f.RunAsync("alerts", "tray", "off")).Code);
        Assert.Equal(0, (await f.RunAsync("alerts", "recovery", "off")).Code);
        var alerts = SettingsStore.Load().Alerts;
        Assert.False(alerts.TrayAlerts);
        Assert.False(alerts.NotifyOnRecovery);
        // An unknown event name exits 2, and the error lists the known names, beginning with
        // backup.failed and backup.missed.
        var (code, _, error) = await f.RunAsync("alerts", "sample", "no.such");
        Assert.Equal(2, code);
        Assert.Contains("backup.failed, backup.missed", error);
    }

    [Fact]
    public async Task A_webhook_is_listed_tested_sampled_signed_and_removed()
    {
        using var f = new DataFolder();
        using var hook = new WebhookListener();
        var created = await new NotificationHub().CreateAsync(DestinationKind.GenericWebhook, "hook", hook.Url);
        Assert.False(string.IsNullOrEmpty(created.SigningSecret));
        // The notifications file must not hold the webhook URL in plain text, though the listing
        // below still shows it.
        Assert.DoesNotContain(hook.Url, File.ReadAllText(Paths.NotificationsFile));

        Assert.Contains("GenericWebhook hook  http://127.0.0.1:", (await f.RunAsync("alerts", "list")).Output);
        Assert.Equal("Test result: Sent" + Environment.NewLine, (await f.RunAsync("alerts", "test", "hook")).Output);
        Assert.True(hook.Received.TryTake(out var test, Wait));
        Assert.Contains("\"eventType\":\"test\"", test.Body);
        // The expected header is recomputed as HMAC-SHA256 over the UTF-8 body, keyed with the
        // returned secret, written as lowercase hex with no dashes and prefixed "sha256=".
        using (var hmac = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(created.SigningSecret!)))
            Assert.Equal("sha256=" + BitConverter.ToString(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(test.Body))).Replace("-", "").ToLowerInvariant(), test.Signature);

        Assert.Contains("sent to 1 destination(s)", (await f.RunAsync("alerts", "sample", "backup.failed")).Output);
        Assert.True(hook.Received.TryTake(out var sample, Wait));
        Assert.Contains("[Sample] Backup of Sales", sample.Body);

        // A cancelled call that finds the store's lock busy stops waiting, and changes nothing.
        Task deleting;
        // This thread owns the mutex while DeleteAsync starts with an already-cancelled token. The
        // mutex is released before the await, so the CLI remove that follows is not blocked and
        // finds the destination still there.
        using (var busy = new Mutex(false, NotificationHub.LockName))
        {
            busy.WaitOne();
            deleting = new NotificationHub().DeleteAsync(created.Destination.Id, new CancellationToken(true));
            busy.ReleaseMutex();
        }
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => deleting);
        Assert.Equal(0, (await f.RunAsync("alerts", "remove", created.Destination.Id.ToString())).Code);
        Assert.Empty(await new NotificationHub().ListAsync());
    }

    [Fact]
    public async Task Mail_goes_to_the_smtp_server()
    {
        using var f = new DataFolder();
        using var smtp = new SmtpListener();
        // No TLS and null credentials, matching SmtpListener, which offers neither. The one
        // recipient is what the list line and the To header show.
        var target = new SmtpSettings("127.0.0.1", smtp.Port, SmtpSecurity.None, null, null, "guard@example.test", null, ["ops@example.test"]).ToTarget();
        await new NotificationHub().CreateAsync(DestinationKind.Smtp, "mail", target);
        Assert.Contains("Smtp       mail  ops@example.test via 127.0.0.1:", (await f.RunAsync("alerts", "list")).Output);
        Assert.Equal("Test result: Sent" + Environment.NewLine, (await f.RunAsync("alerts", "test", "mail")).Output);
        Assert.True(smtp.Messages.TryTake(out var message, Wait));
        Assert.Contains("Subject: [ExpressGuard] Test message from ExpressGuard", message);
        Assert.Contains("To: ops@example.test", message);
    }

    [Fact]
    public async Task A_refusing_listener_fails_the_test_and_repeated_failures_pause_the_destination()
    {
        using var f = new DataFolder();
        using var hook = new WebhookListener { Status = 500 };
        var hub = new NotificationHub();
        await hub.CreateAsync(DestinationKind.SlackWebhook, "slack", hook.Url);
        var output = (await f.RunAsync("alerts", "test", "slack")).Output;
        // With the listener answering 500, the test command reports Failed and gives the status
        // code.
        Assert.Contains("Test result: Failed - The server answered 500", output);

        // Five failing sample sends. After them the destination is disabled with a reason, and a
        // further sample reaches zero destinations.
        for (var i = 0; i < 5; i++) await hub.SendSampleAsync(ExpressGuardEvents.BackupFailed);
        var d = (await hub.ListAsync()).Single();
        Assert.False(d.Enabled);
        Assert.Contains("paused after 5 failed deliveries", d.DisabledReason);
        Assert.Contains("OFF: paused", (await f.RunAsync("alerts", "list")).Output);
        Assert.Equal(0, await hub.SendSampleAsync(ExpressGuardEvents.BackupFailed));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_failed_backup_alert_reaches_the_destination_unless_its_event_is_off(bool switchedOff)
    {
        using var f = new DataFolder();
        using var hook = new WebhookListener();
        await new NotificationHub().CreateAsync(DestinationKind.GenericWebhook, "hook", hook.Url);
        var settings = new AppSettings();
        if (switchedOff) settings.Alerts.DisabledEvents.Add("backup.failed");
        // The channels come from DefaultChannels of the same alert settings, so disabling
        // backup.failed there must stop delivery. When it is switched off, the test waits only one
        // second before concluding nothing came. Either way, the feed gets exactly one entry.
        var alerts = new AlertService(settings.Alerts, new RunStatus(), () => true, AlertService.DefaultChannels(settings.Alerts));
        await alerts.RaiseAsync(new AlertMessage("backup:1a2b:Sales", AlertSeverity.Problem, "Full backup of Sales failed", "The disk is full."));
        Assert.Equal(!switchedOff, hook.Received.TryTake(out var got, switchedOff ? TimeSpan.FromSeconds(1) : Wait));
        if (!switchedOff) Assert.Contains("\"eventType\":\"backup.failed\"", got.Body);
        Assert.Single(AlertService.ReadFeed());
    }
}
