/*
 * Builds the tray app's window over the settings, status, alert-feed and licence stores. The
 * instance and destination actions load SettingsStore afresh, change it, save it and call
 * RefreshAll, which redraws both lists, the licence text and the status grid. A WinForms timer
 * drives PollAsync: it runs what is due through Runner, revalidates the licence and turns feed
 * alerts newer than _lastFeedId into tray balloons. The _busy flag keeps Run now and a poll from
 * overlapping within this window. SQL passwords and destination secrets go to CredentialStore
 * under "sql:" and "dest:" plus the item's Id, and are removed with the item.
 */
using System.Security.Principal;
using ExpressGuard.Core.Config;
using ExpressGuard.Core.Destinations;
using ExpressGuard.Core.Engine;
using ExpressGuard.Core.Licensing;

namespace ExpressGuard.UI;

/// <summary>
/// The tray app's main window: the status of each database and Run now, the instances, the off-site
/// destinations, the notifications page and the licence. A tray icon and a poll loop keep running
/// what is due while the window is closed to the tray.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Gap between polls after the first one; PollAsync applies it on every tick.
    /// </summary>
    private static readonly TimeSpan PollEvery = TimeSpan.FromMinutes(1);

    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly ToolStripStatusLabel _statusText = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ListView _databases = List(("Database", 160), ("Instance", 140), ("Full", 95), ("Differential", 95), ("Log", 95), ("Off-site", 95), ("Restore test", 120), ("Last result", 360));
    private readonly Label _summary = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
    private readonly ListView _instances = List(("Id", 80), ("Server", 220), ("Login", 90), ("Databases", 300));
    private readonly TextBox _server = new() { Width = 220, Text = @".\SQLEXPRESS" };
    /// <summary>
    /// Item order matters: AddInstance treats index 1 as a SQL login and any other index as Windows
    /// authentication.
    /// </summary>
    private readonly ComboBox _auth = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150, Items = { "Windows login", "SQL login" } };
    private readonly TextBox _login = new() { Width = 110 };
    private readonly TextBox _password = new() { Width = 110, UseSystemPasswordChar = true };
    private readonly ListView _destinations = List(("Name", 160), ("Kind", 90), ("On", 40), ("Where", 420));
    private readonly Label _license = new() { AutoSize = true, MaximumSize = new Size(820, 0), Font = new Font(SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont, FontStyle.Bold) };
    private readonly TextBox _email = new() { Width = 260 };
    private readonly TextBox _key = new() { Width = 260 };
    private readonly NotifyIcon _tray = new() { Icon = SystemIcons.Shield, Text = "ExpressGuard" };
    private readonly ToolStripMenuItem _trayStatus = new() { Enabled = false };
    private readonly ToolStripMenuItem _trayExpiry = new() { Enabled = false, Visible = false };
    /// <summary>
    /// Starts at one second so the first poll comes soon after the window is made; that first
    /// PollAsync switches it to PollEvery.
    /// </summary>
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 1000 };
    /// <summary>
    /// _exiting lets FormClosing really close the form instead of hiding it. _busy is set while Run
    /// now or a poll is working, so another one started meanwhile returns at once.
    /// </summary>
    private bool _exiting, _busy;
    /// <summary>
    /// Highest alert id already in the feed at start-up, or 0 for an empty feed, so alerts raised
    /// before the app started are not shown again as balloons.
    /// </summary>
    private long _lastFeedId = AlertService.ReadFeed().Select(a => a.Id).DefaultIfEmpty(0).Max();

    internal NotificationsPanel Notifications { get; }
    internal TabPage LicensePage { get; } = new("Licence");

    public MainForm()
    {
        Text = "ExpressGuard " + AppInfo.Version;
        ClientSize = new Size(1000, 620);
        StartPosition = FormStartPosition.CenterScreen;
        // Loaded here only to seed the notifications panel; every later step loads the settings
        // again.
        var settings = SettingsStore.Load();

        // The panel gets callbacks instead of this form: whether the paid edition is on, whether
        // the process runs as administrator, a jump to the licence tab, the save action, a sample
        // tray balloon and the status-line writer.
        Notifications = new NotificationsPanel(() => AppLicense.IsPaidEdition, IsElevated, () => _tabs.SelectedTab = LicensePage,
            SaveAlerts, () => _tray.ShowBalloonTip(5000, "ExpressGuard", "This is how a failed or missed backup is shown.", ToolTipIcon.Info), Say)
        {
            Dock = DockStyle.Fill,
            TrayAlerts = settings.Alerts.TrayAlerts,
            NotifyOnRecovery = settings.Alerts.NotifyOnRecovery,
            DisabledEvents = settings.Alerts.DisabledEvents,
        };

        // Refresh passes true, which also connects to every instance to count the databases the
        // free edition leaves out; the automatic refreshes pass false and only read the stored
        // status.
        _tabs.TabPages.Add(Page("Status", _databases, _summary, Bar(("Run now", async () => await RunNowAsync()), ("Refresh", async () => await RefreshStatusAsync(true)))));
        _auth.SelectedIndex = 0;
        // The login and password boxes are read only when "SQL login" is chosen.
        _tabs.TabPages.Add(Page("Instances", _instances, Bar(("Browse...", Browse), ("Add", AddInstance), ("Remove", RemoveInstance), ("Backup history...", ShowHistory)),
            new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Controls = { Caption("Server"), _server, _auth, Caption("Login"), _login, Caption("Password"), _password } }));
        // Edit with nothing selected passes null, so it acts like Add.
        _tabs.TabPages.Add(Page("Off-site", _destinations, Bar(("Add...", () => EditDestination(null)), ("Edit...", () => EditDestination(SelectedDestination())),
            ("Test", async () => await TestDestinationAsync()), ("Remove", RemoveDestination))));
        var notifications = new TabPage("Notifications");
        notifications.Controls.Add(Notifications);
        _tabs.TabPages.Add(notifications);
        _tabs.TabPages.Add(LicensePage);
        // Start trial and Activate both pass the trimmed e-mail and key through LicenseStepAsync,
        // which reports the result and refreshes the licence texts.
        LicensePage.Controls.Add(new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12),
            Controls =
            {
                _license,
                new FlowLayoutPanel { AutoSize = true, Controls = { Caption("E-mail"), _email, Button("Start trial", async () => await LicenseStepAsync(() => AppLicense.StartTrialAsync(_email.Text.Trim(), Say))) } },
                new FlowLayoutPanel { AutoSize = true, Controls = { Caption("Licence key"), _key, Button("Activate", async () => await LicenseStepAsync(() => AppLicense.ActivateAsync(_key.Text.Trim(), _email.Text.Trim(), Say))),
                    Button("Import licence file...", async () => await ImportLicenseAsync()) } },
                new Label { AutoSize = true, MaximumSize = new Size(820, 0), Text = AppInfo.Disclosure, Margin = new Padding(0, 16, 0, 0) },
                new Label { AutoSize = true, Text = "Version " + AppInfo.Version },
            },
        });
        Controls.Add(_tabs);
        // Added after the fill-docked tabs so the strip is laid out first at the bottom and the
        // tabs fill what is left.
        Controls.Add(new StatusStrip { Items = { _statusText } });

        // The first two items are disabled text lines that OnLicenseChanged fills with the licence
        // state and any expiry warning.
        _tray.ContextMenuStrip = new ContextMenuStrip();
        _tray.ContextMenuStrip.Items.AddRange(new ToolStripItem[]
        {
            _trayStatus, _trayExpiry, new ToolStripSeparator(),
            new ToolStripMenuItem("Open ExpressGuard", null, (_, _) => ShowWindow()),
            new ToolStripMenuItem("Run now", null, async (_, _) => await RunNowAsync()),
            new ToolStripMenuItem("Exit", null, (_, _) => Exit()),
        });
        _tray.DoubleClick += (_, _) => ShowWindow();
        _tray.Visible = true;

        // OnLicenseChanged re-posts itself to the UI thread when the event is raised from another
        // thread.
        AppLicense.LicenseChanged += OnLicenseChanged;
        _poll.Tick += async (_, _) => await PollAsync();
        _poll.Start();
        // Closing the window keeps ExpressGuard in the tray; Exit in the tray menu ends it.
        FormClosing += (_, e) => { if (!_exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        // Runs only on a real close: stops polling, takes the icon out of the tray and detaches
        // from the static licence event so it no longer calls into the closed form.
        FormClosed += (_, _) => { _poll.Stop(); _tray.Visible = false; AppLicense.LicenseChanged -= OnLicenseChanged; };
        // Started with --tray the window goes to the tray as soon as it is made, until opened from there.
        if (Program.StartInTray) { ShowInTaskbar = false; WindowState = FormWindowState.Minimized; Load += (_, _) => BeginInvoke(new Action(Hide)); }
        // Fills the lists and licence text and starts a status refresh without contacting the
        // servers.
        RefreshAll();
    }

    /// <summary>Ends the app (closing the window only hides it).</summary>
    internal void Exit() { _exiting = true; Close(); }

    /// <summary>
    /// Undoes the --tray start: brings back the taskbar button and restores a minimised window.
    /// </summary>
    private void ShowWindow() { ShowInTaskbar = true; Show(); WindowState = FormWindowState.Normal; Activate(); }

    // ---- building blocks

    private static ListView List(params (string Title, int Width)[] columns)
    {
        // Single selection, so the Selected helpers below take the one selected row.
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
        foreach (var (title, width) in columns) list.Columns.Add(title, width);
        return list;
    }

    private static Label Caption(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(8, 7, 2, 0) };

    private static Button Button(string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => click();
        return button;
    }

    private static FlowLayoutPanel Bar(params (string Text, Action Click)[] buttons)
    {
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
        foreach (var (text, click) in buttons) bar.Controls.Add(Button(text, click));
        return bar;
    }

    /// <summary>A tab page; the first control fills it, the others stack above it in order.</summary>
    private static TabPage Page(string title, params Control[] controls)
    {
        var page = new TabPage(title);
        foreach (var c in controls) page.Controls.Add(c);
        return page;
    }

    /// <summary>
    /// Status callbacks from Runner and the licence code can arrive after the form is closed;
    /// writing to the disposed label is then skipped.
    /// </summary>
    private void Say(string text) { if (!IsDisposed) _statusText.Text = text; }

    /// <summary>
    /// True only when the process runs as a member of the local Administrators role; if the
    /// identity cannot be checked it counts as not elevated.
    /// </summary>
    private static bool IsElevated()
    {
        try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        catch (Exception e) when (e is System.Security.SecurityException or PlatformNotSupportedException) { return false; }
    }

    /// <summary>
    /// Each row's Tag holds its config object, which SelectedInstance and SelectedDestination read
    /// back.
    /// </summary>
    private void RefreshAll()
    {
        var settings = SettingsStore.Load();
        _instances.Items.Clear();
        foreach (var i in settings.Instances)
            _instances.Items.Add(new ListViewItem([i.Id, i.Server, i.Auth == SqlAuthMode.SqlLogin ? i.User : "Windows", i.AllUserDatabases ? "all user databases" : string.Join(", ", i.Databases)]) { Tag = i });
        _destinations.Items.Clear();
        foreach (var d in settings.Destinations)
            _destinations.Items.Add(new ListViewItem([d.DisplayName, d.Kind.ToString(), d.Enabled ? "yes" : "no", d.Kind == DestinationKind.Sftp ? d.Host + ":" + d.Location : d.Bucket.Length > 0 ? d.Bucket : d.Location]) { Tag = d });
        OnLicenseChanged();
        _ = RefreshStatusAsync(false);
    }

    private void OnLicenseChanged()
    {
        if (InvokeRequired) { BeginInvoke(new Action(OnLicenseChanged)); return; }
        // The expiry warning, when there is one, goes on a second line.
        _license.Text = AppLicense.StatusText() + (AppLicense.ExpiryWarning() is { } w ? Environment.NewLine + w : "");
        _trayStatus.Text = AppLicense.StatusText();
        _trayExpiry.Text = AppLicense.ExpiryWarning() ?? "";
        _trayExpiry.Visible = _trayExpiry.Text.Length > 0;
        Notifications.ApplyEdition();
    }

    // ---- status, Run now and the poll loop

    /// <summary>Shows each database's status; with <paramref name="countLeftOut"/> it also asks the servers how many databases the free edition leaves out.</summary>
    private async Task RefreshStatusAsync(bool countLeftOut)
    {
        // The status grid comes from the stored status, not from the servers; an instance id
        // missing from the settings is shown as the id itself.
        var status = StatusStore.Load();
        // Local time as month-day and hour, or "-" when that step has never succeeded.
        string Stamp(DateTime? t) => t?.ToLocalTime().ToString("MM-dd HH:mm") ?? "-";
        var servers = SettingsStore.Load().Instances.ToDictionary(i => i.Id, i => i.Server);
        _databases.Items.Clear();
        foreach (var d in status.Databases.Values.OrderBy(d => d.InstanceId).ThenBy(d => d.Database))
            _databases.Items.Add(new ListViewItem([d.Database, servers.TryGetValue(d.InstanceId, out var s) ? s : d.InstanceId, Stamp(d.LastFullOkUtc), Stamp(d.LastDiffOkUtc), Stamp(d.LastLogOkUtc),
                Stamp(d.OffsiteCompleteUtc), d.RestoreTestOk is null ? "-" : d.RestoreTestOk.Value ? "pass " + Stamp(d.LastRestoreTestUtc) : "FAIL",
                d.LastResult == "failed" ? "FAILED: " + d.LastError : d.LastResult])
            { Tag = d, ForeColor = d.LastResult == "failed" || d.RestoreTestOk == false ? Color.Firebrick : _databases.ForeColor });
        _summary.Text = "Last run: " + (status.HeartbeatUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "never") + ". " + status.LastRunSummary;
        // Counting contacts every instance, so it happens only when asked and only in the free
        // edition.
        if (!countLeftOut || AppLicense.IsPaidEdition) return;
        var userDatabases = 0;
        foreach (var inst in SettingsStore.Load().Instances)
        {
            // Counts online user databases; an instance that cannot be reached is reported on the
            // status line and left out of the total.
            try { await using var host = new SqlHostFactory().Create(inst); userDatabases += (await host.ListDatabasesAsync(default)).Count(d => !d.IsSystem && d.IsOnline); }
            catch (SqlHostException e) { Say(inst.Server + ": " + e.Message); }
        }
        // Shown only when the count is positive; 1 gives "1 database is", 3 gives "3 databases
        // are".
        if (BackupEngine.FreeEditionLeftOut(userDatabases) is > 0 and var left)
            _summary.Text += $" Free edition: {left} database{(left == 1 ? " is" : "s are")} not backed up. A licence or the trial backs up all of them.";
    }

    private async Task RunNowAsync()
    {
        // A second press while busy is ignored without a message.
        if (_busy) return;
        _busy = true;
        Say("Running...");
        try
        {
            // Three outcomes: null means another run holds the run lock, an empty list means
            // nothing is configured, otherwise a count such as "2 of 3 backups succeeded."
            // followed by each failure's name and message.
            var results = await Runner.RunNowAsync(null, null, JobKind.Full, Say);
            Say(results is null ? "Another ExpressGuard run is in progress. Try again in a minute."
                : results.Count == 0 ? "Nothing to back up (no instance or database)."
                : $"{results.Count(r => r.Result.Ok)} of {results.Count} backups succeeded." + string.Concat(results.Where(r => !r.Result.Ok).Select(r => " " + r.Name + ": " + r.Result.Message)));
        }
        finally { _busy = false; }
        // Runs after _busy is cleared, with counting, so the grid shows the run's results.
        await RefreshStatusAsync(true);
    }

    /// <summary>Runs what is due (the run lock keeps it apart from the scheduled task), revalidates the licence and shows new alerts in the tray.</summary>
    private async Task PollAsync()
    {
        _poll.Interval = (int)PollEvery.TotalMilliseconds;
        // A tick that finds a run in progress does nothing; the next tick is a minute later.
        if (_busy) return;
        _busy = true;
        try
        {
            await Runner.RunDueAsync(Say);
            await AppLicense.RevalidateIfDueAsync();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException) { Say(e.Message); }
        finally { _busy = false; }
        // Read even when the run failed. Every new alert advances _lastFeedId, even with tray
        // alerts off, so turning them on later does not replay old ones; if ids 4, 5 and 6 are
        // new, _lastFeedId becomes 6 and only the last of them in feed order is shown.
        var fresh = AlertService.ReadFeed().Where(a => a.Id > _lastFeedId).ToList();
        if (fresh.Count > 0)
        {
            _lastFeedId = fresh.Max(a => a.Id);
            if (SettingsStore.Load().Alerts.TrayAlerts)
                _tray.ShowBalloonTip(10000, fresh[^1].Subject, fresh[^1].Body, fresh[^1].Severity == nameof(AlertSeverity.Problem) ? ToolTipIcon.Error : ToolTipIcon.Info);
        }
        await RefreshStatusAsync(false);
    }

    // ---- instances

    private void Browse()
    {
        using var picker = new ServerPickerDialog();
        // Cancelling, or a picker with no server chosen, keeps what is typed.
        if (picker.ShowDialog(this) == DialogResult.OK && picker.SelectedServer.Length > 0) _server.Text = picker.SelectedServer;
    }

    private void AddInstance()
    {
        var instance = new InstanceConfig { Server = _server.Text.Trim() };
        if (instance.Server.Length == 0) { Say("Enter the server, for example .\\SQLEXPRESS."); return; }
        if (_auth.SelectedIndex == 1)
        {
            // The login is trimmed but the password is taken exactly as typed.
            if (_login.Text.Trim().Length == 0 || _password.Text.Length == 0) { Say("Enter the SQL login and its password."); return; }
            instance.Auth = SqlAuthMode.SqlLogin;
            instance.User = _login.Text.Trim();
            // As the CLI does: the password goes to the credential store, not into the settings.
            CredentialStore.Set("sql:" + instance.Id, _password.Text);
        }
        var settings = SettingsStore.Load();
        settings.Instances.Add(instance);
        SettingsStore.Save(settings);
        // The password box is emptied once the instance is saved.
        _password.Clear();
        Say("Added instance " + instance.Server + ".");
        RefreshAll();
    }

    private InstanceConfig? SelectedInstance() => _instances.SelectedItems.Cast<ListViewItem>().Select(i => (InstanceConfig)i.Tag).FirstOrDefault();

    private void RemoveInstance()
    {
        if (SelectedInstance() is not { } instance) { Say("Select an instance first."); return; }
        var settings = SettingsStore.Load();
        settings.Instances.RemoveAll(i => i.Id == instance.Id);
        SettingsStore.Save(settings);
        // Removes any stored SQL password for this instance.
        CredentialStore.Remove("sql:" + instance.Id);
        Say("Removed " + instance.Server + " (existing backup files are left in place).");
        RefreshAll();
    }

    private void ShowHistory()
    {
        // Without a selection it opens the first configured instance.
        var instance = SelectedInstance() ?? SettingsStore.Load().Instances.FirstOrDefault();
        if (instance is null) { Say("Add an instance first."); return; }
        // Preselects the first database of that instance in the status grid, which is sorted by
        // name, or none when the grid has no row for it.
        var database = _databases.Items.Cast<ListViewItem>().Select(i => (DbStatus)i.Tag).FirstOrDefault(d => d.InstanceId == instance.Id)?.Database ?? "";
        using var dialog = new BackupHistoryDialog(instance, SettingsStore.Load().Plan.LocalFolder, database);
        dialog.ShowDialog(this);
    }

    // ---- off-site destinations

    private DestinationConfig? SelectedDestination() => _destinations.SelectedItems.Cast<ListViewItem>().Select(i => (DestinationConfig)i.Tag).FirstOrDefault();

    private void EditDestination(DestinationConfig? existing)
    {
        using var dialog = new DestinationDialog(existing);
        // Cancel leaves the settings and credentials unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        SaveDestination(dialog.Result, dialog.Secret);
    }

    /// <summary>Puts the destination into the settings (replacing one with its id) and its secret into the credential store.</summary>
    internal void SaveDestination(DestinationConfig destination, string secret)
    {
        var settings = SettingsStore.Load();
        // Same Id replaces the existing entry in place; a new Id is appended.
        var at = settings.Destinations.FindIndex(d => d.Id == destination.Id);
        if (at >= 0) settings.Destinations[at] = destination; else settings.Destinations.Add(destination);
        // An empty secret keeps whatever secret is already stored, so an edit need not retype it.
        if (secret.Length > 0) CredentialStore.Set("dest:" + destination.Id, secret);
        SettingsStore.Save(settings);
        Say("Saved " + destination.DisplayName + ". Press Test to check it.");
        RefreshAll();
    }

    internal async Task TestDestinationAsync()
    {
        if (SelectedDestination() is not { } selected) { Say("Select a destination first."); return; }
        var settings = SettingsStore.Load();
        // Works on the freshly loaded settings so that a learned host key can be written into them
        // and saved.
        var d = settings.Destinations.First(x => x.Id == selected.Id);
        Say("Testing " + d.DisplayName + "...");
        try
        {
            using var dest = new DestinationFactory().Create(d);
            // Pressing Test is how the operator accepts an SFTP server's key the first time.
            if (dest is SftpDestination sftp) sftp.AcceptAnyHostKey = d.HostKeySha256.Length == 0;
            await dest.TestAsync(default);
            var accepted = "";
            // A key is saved only when none was stored and the destination reported one after a
            // passing test.
            if (dest is SftpDestination s && d.HostKeySha256.Length == 0 && s.LearnedHostKey is { Length: > 0 } key)
            {
                d.HostKeySha256 = key;
                SettingsStore.Save(settings);
                accepted = " Accepted the SFTP host key " + key + ".";
            }
            Say("ok: " + d.DisplayName + " works." + accepted);
        }
        catch (DestinationException e) { Say("FAILED: " + e.Message); }
    }

    private void RemoveDestination()
    {
        if (SelectedDestination() is not { } d) { Say("Select a destination first."); return; }
        var settings = SettingsStore.Load();
        settings.Destinations.RemoveAll(x => x.Id == d.Id);
        SettingsStore.Save(settings);
        CredentialStore.Remove("dest:" + d.Id);
        Say("Removed " + d.DisplayName + " (files already copied there are left in place).");
        RefreshAll();
    }

    // ---- notifications and licence

    private void SaveAlerts()
    {
        // Copies only the three alert fields into freshly loaded settings, leaving the rest as
        // stored.
        var settings = SettingsStore.Load();
        settings.Alerts.TrayAlerts = Notifications.TrayAlerts;
        settings.Alerts.NotifyOnRecovery = Notifications.NotifyOnRecovery;
        settings.Alerts.DisabledEvents = Notifications.DisabledEvents;
        SettingsStore.Save(settings);
        Say("Saved.");
    }

    private async Task LicenseStepAsync(Func<Task<(bool Ok, string Message)>> step)
    {
        var (ok, message) = await step();
        Say(message);
        // Every result goes to the status line; a failure is also shown in a message box.
        if (!ok) MessageBox.Show(this, message, "ExpressGuard", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Refreshes the licence texts whether or not the step succeeded.
        OnLicenseChanged();
    }

    private async Task ImportLicenseAsync()
    {
        // The filter offers .lic and .dat files first, with all files as the second choice.
        using var open = new OpenFileDialog { Title = "Import a licence file", Filter = "Licence files|*.lic;*.dat|All files|*.*" };
        if (open.ShowDialog(this) == DialogResult.OK) await LicenseStepAsync(() => AppLicense.ImportLicenseFileAsync(open.FileName));
    }
}
