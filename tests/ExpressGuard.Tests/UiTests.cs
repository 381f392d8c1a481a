using System.Diagnostics;
using System.Windows.Forms;
using ExpressGuard.Core.Config;
using ExpressGuard.Core.Engine;
using ExpressGuard.UI;
using Xunit;

namespace ExpressGuard.Tests;

/// <summary>The tray app's window wiring, on a UI thread of its own (under Xvfb in CI).</summary>
public class UiTests
{
    /// <summary>
    /// One UI thread for every test: Mono's WinForms sends every await's continuation to the thread
    /// that made the first control, so that thread must live as long as the tests.
    /// </summary>
    private static readonly Lazy<Control> Ui = new(() =>
    {
        Control? control = null;
        Exception? failure = null;
        using var ready = new ManualResetEventSlim();
        // The test host lets an exception end a thread silently, so a display that cannot be opened
        // is handed to the tests here rather than leaving them waiting.
        var thread = new Thread(() =>
        {
            try { Application.ThreadException += (_, e) => _loopFailure = e.Exception; control = new Control(); control.CreateControl(); }
            catch (Exception e) { failure = e; }
            finally { ready.Set(); }
            if (failure is null) Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return failure is null ? control! : throw new InvalidOperationException("The UI thread did not start.", failure);
    });

    /// <summary>An exception that reached the UI thread's loop, where WinForms would show a dialog that nobody under Xvfb closes.</summary>
    private static Exception? _loopFailure;

    /// <summary>Creates MainForm on the UI thread, shows it unless it starts in the tray, runs the body there and closes it.</summary>
    private static void OnUiThread(bool tray, Action<MainForm> body)
    {
        Exception? failure = null;
        Ui.Value.Invoke(new Action(() =>
        {
            Program.StartInTray = tray;
            var form = new MainForm();
            try { form.Show(); Application.DoEvents(); body(form); }
            catch (Exception e) { failure = e; }
            finally { Program.StartInTray = false; form.Exit(); form.Dispose(); }
        }));
        failure ??= Interlocked.Exchange(ref _loopFailure, null);
        if (failure is not null) throw new Xunit.Sdk.XunitException(failure.ToString());
    }

    private static void PumpUntil(Func<bool> done, int seconds = 30)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(done(), "timed out: " + string.Join(" | ", Application.OpenForms.Cast<Form>().SelectMany(f => All(f)).OfType<StatusStrip>().SelectMany(x => x.Items.Cast<ToolStripItem>()).Select(i => i.Text)));
    }

    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    private static void Click(Control root, string text) => All(root).OfType<Button>().First(b => b.Text == text).PerformClick();

    /// <summary>Brings a tab to the front, as a click on it does; its buttons only work while shown.</summary>
    private static TabPage Open(MainForm form, string title)
    {
        var tabs = All(form).OfType<TabControl>().First();
        tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(p => p.Text == title);
        Application.DoEvents();
        return tabs.SelectedTab;
    }

    [Fact]
    public void The_window_opens_and_the_notifications_page_saves_the_tray_setting()
    {
        using var f = new DataFolder();
        OnUiThread(false, form =>
        {
            Assert.True(form.Visible);
            Assert.Equal(["Status", "Instances", "Off-site", "Notifications", "Licence"], All(form).OfType<TabControl>().First().TabPages.Cast<TabPage>().Select(p => p.Text));
            Open(form, "Notifications");
            Assert.Contains(All(form.Notifications).OfType<Label>(), l => l.Text.StartsWith("Sending to e-mail") && l.Parent!.Visible);
            form.Notifications.TrayAlerts = false;
            Click(form.Notifications, "Save");
            Assert.False(SettingsStore.Load().Alerts.TrayAlerts);
        });
    }

    [Fact]
    public void An_instance_added_in_the_window_is_backed_up_by_run_now()
    {
        using var f = new DataFolder();
        var address = f.StartSql();
        var local = f.Dir("backups");
        SettingsStore.Save(new AppSettings { Plan = { LocalFolder = local } });
        OnUiThread(false, form =>
        {
            var instances = Open(form, "Instances");
            var boxes = All(instances).OfType<TextBox>().ToList();
            boxes[0].Text = address;
            All(instances).OfType<ComboBox>().First().SelectedIndex = 1;
            boxes[1].Text = DataFolder.Login;
            boxes[2].Text = DataFolder.Password;
            Click(instances, "Add");
            var instance = Assert.Single(SettingsStore.Load().Instances);
            Assert.Equal(SqlAuthMode.SqlLogin, instance.Auth);
            Assert.Equal(DataFolder.Password, CredentialStore.TryGet("sql:" + instance.Id, out _));

            Click(Open(form, "Status"), "Run now");
            PumpUntil(() => StatusStore.Load().Databases.Values.Any(d => d.LastFullOkUtc != null));
            PumpUntil(() => All(form).OfType<ListView>().First().Items.Count == 1);
        });
    }

    [Fact]
    public void Started_in_the_tray_no_window_shows_and_the_poll_loop_runs_what_is_due()
    {
        using var f = new DataFolder();
        f.AddInstanceAsync().GetAwaiter().GetResult();
        f.RunAsync("plan", "set", "--local-folder", f.Dir("backups")).GetAwaiter().GetResult();
        OnUiThread(true, form =>
        {
            PumpUntil(() => StatusStore.Load().Databases.Values.Any(d => d.LastFullOkUtc != null));
            PumpUntil(() => All(form).OfType<ListView>().First().Items.Count == 1);
            Assert.False(form.Visible);
        });
    }
}
