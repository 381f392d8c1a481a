/*
 * Builds the alert settings page: a tray section with two check boxes, a tab per remote delivery
 * method with its own destination list, an event catalogue with tick boxes, and a log of recent
 * deliveries. The host supplies edition and privilege checks plus callbacks for the license
 * screen, saving, the tray test and one-line status messages, and ApplyEdition uses them to lock
 * or open the remote sections. RefreshAsync loads destinations and the log from a NotificationHub
 * and caches the destinations in a field that both the list rows and the owner-drawn tab colours
 * read. The add, edit, test, re-enable, remove and sample buttons each run their hub calls through
 * GuardAsync and then refresh. A single _busy flag, shared by RefreshAsync and GuardAsync, lets
 * only one hub operation run at a time; a call made while busy is dropped rather than queued.
 */
using System.ComponentModel;
using ExpressGuard.Core;
using ExpressGuard.Core.Notifications;
using TelteFen.NotificationCentral;
using TelteFen.NotificationCentral.Client;
using TelteFen.NotificationCentral.Local;

namespace ExpressGuard.UI;

/// <summary>
/// Where the alerts go and how often. Destinations are listed, tested and edited
/// through <c>NotificationHub</c>.
/// </summary>
internal sealed class NotificationsPanel : UserControl
{
    /// <summary>
    /// Called again on every ApplyEdition and RefreshAsync rather than read once, so a change of
    /// edition or privilege shows up at the next call.
    /// </summary>
    private readonly Func<bool> _paid;
    private readonly Func<bool> _elevated;
    private readonly Action _openLicense;
    private readonly Action _saveSettings;
    private readonly Action _testTray;
    /// <summary>
    /// Receives every hub error and most results as a one-line message; only the add and remove
    /// steps use message boxes.
    /// </summary>
    private readonly Action<string> _status;
    /// <summary>
    /// Each panel owns its own hub instance, and every remote read and change on this page goes
    /// through it.
    /// </summary>
    private readonly NotificationHub _hub = new();
    /// <summary>
    /// Its Checked state is all that TrayAlerts stores; the host saves it when the Save button runs
    /// its callback.
    /// </summary>
    private readonly CheckBox _tray = new() { Text = "Show a message in the tray when a backup fails or is missed", AutoSize = true };
    private readonly CheckBox _recovery = new() { Text = "Also tell me when it is fixed", AutoSize = true };
    private readonly Label _summary = new()
    {
        AutoSize = true,
        Font = new Font((SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont), FontStyle.Bold),
        Margin = new Padding(0, 4, 0, 4),
    };
    // One owner-drawn tab per method, each with its own list, coloured by status.
    private readonly TabControl _methods = new()
    {
        Dock = DockStyle.Top,
        Height = 190,
        DrawMode = TabDrawMode.OwnerDrawFixed,
        SizeMode = TabSizeMode.Fixed,
        ItemSize = new Size(118, 26),
    };
    /// <summary>
    /// Filled in the constructor with one list per entry of Methods, keyed by kind; RefreshAsync
    /// and Selected look lists up here, so every kind in Methods has a key.
    /// </summary>
    private readonly Dictionary<DestinationKind, ListView> _lists = new();
    private readonly Label _help = new()
    {
        AutoSize = true,
        Margin = new Padding(0, 4, 0, 4),
        ForeColor = SystemColors.GrayText,
    };
    // The event catalogue the engine offers. Each row is a switch: tick = sent
    // to every destination.
    private readonly ListView _events = new()
    {
        View = View.Details, CheckBoxes = true, FullRowSelect = true,
        HideSelection = false, MultiSelect = false, Height = 150, Dock = DockStyle.Top,
    };
    // Recent deliveries of all destinations.
    private readonly ListView _deliveries = new()
    {
        View = View.Details, FullRowSelect = true, HideSelection = false,
        Height = 140, Dock = DockStyle.Top,
    };
    /// <summary>
    /// Sections that ApplyEdition enables only when the edition is paid and the process is
    /// elevated.
    /// </summary>
    private readonly List<Control> _paidOnly = new();
    /// <summary>
    /// Lock notes that ApplyEdition shows only while the edition is not paid.
    /// </summary>
    private readonly List<Control> _lockNotes = new();
    /// <summary>
    /// Filled by Admin as the buttons are built; ApplyEdition toggles them together with _paidOnly.
    /// </summary>
    private readonly List<Button> _adminButtons = new();
    /// <summary>
    /// Starts empty so DrawTab and TabHealth can run before the first load; each successful
    /// ListAsync replaces the whole list.
    /// </summary>
    private IReadOnlyList<DestinationInfo> _destinations = Array.Empty<DestinationInfo>();

    /// <summary>
    /// These properties are hidden from the designer, so their values live only in the check boxes
    /// and event rows, not in designer code.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool TrayAlerts
    {
        get => _tray.Checked;
        set => _tray.Checked = value;
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool NotifyOnRecovery
    {
        get => _recovery.Checked;
        set => _recovery.Checked = value;
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public List<string> DisabledEvents
    {
        // Each event row's Tag holds its id, and the getter returns the ids of unticked rows in
        // list order; with three events and only the second unticked, it returns a one-item list
        // holding that id.
        get => _events.Items.Cast<ListViewItem>().Where(i => !i.Checked).Select(i => (string)i.Tag!).ToList();
        set
        {
            // Assigning replaces the whole tick state rather than adding to it: a row is ticked
            // exactly when its id is absent from the value, compared ignoring case, and ids that
            // match no row are ignored.
            foreach (ListViewItem item in _events.Items)
            {
                item.Checked = !value.Contains((string)item.Tag!, StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Builds every control top to bottom into a single-column table; the hub is not contacted
    /// until the panel first becomes visible.
    /// </summary>
    public NotificationsPanel(Func<bool> paid, Func<bool> elevated, Action openLicense, Action saveSettings, Action testTray, Action<string> status)
    {
        _paid = paid; _elevated = elevated; _openLicense = openLicense;
        _saveSettings = saveSettings; _testTray = testTray; _status = status;
        // The auto-sized table can grow taller than the panel, so the panel scrolls instead of
        // clipping it.
        AutoScroll = true;

        var page = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, Padding = new Padding(12),
        };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Tray: local, works in every edition, stored as part of the ExpressGuard settings.
        var tray = Group("Tray");
        // The tray group is not added to _paidOnly, so it stays usable in every edition and with
        // any privilege.
        tray.Controls.Add(new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            Controls = { _tray, _recovery, Btn("Show a test message", (_, _) => _testTray()), Btn("Save", (_, _) => _saveSettings()) },
        });
        page.Controls.Add(tray);
        page.Controls.Add(_summary);
        // The note starts hidden; ApplyEdition shows it in the unpaid edition.
        page.Controls.Add(LockNote("Sending to e-mail, Slack, Teams and the other services is not available in the free edition. The tray message above is."));

        // One tab per destination method.
        var where = Group("Where to send (destinations)");
        // The Tag of each tab holds its Method record, which DrawTab, Selected, AddAsync and the
        // help handler all read back.
        foreach (var method in Methods)
        {
            var list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                HideSelection = false, MultiSelect = false,
            };
            list.Columns.Add("Name", 170);
            list.Columns.Add("Sends to", 230);
            list.Columns.Add("Status", 330);
            _lists[method.Kind] = list;
            var tab = new TabPage(method.Title) { Tag = method };
            tab.Controls.Add(list);
            _methods.TabPages.Add(tab);
        }
        // With OwnerDrawFixed the tab titles appear only through DrawTab, which adds the count and
        // the health colour.
        _methods.DrawItem += DrawTab;
        _methods.SelectedIndexChanged += (_, _) => _help.Text = ((Method)_methods.SelectedTab.Tag).Help;
        // All five buttons are made through Admin, so ApplyEdition disables them together with the
        // sections.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 4, 0, 0),
            Controls =
            {
                Admin("Add...", async (_, _) => await AddAsync()),
                Admin("Edit...", async (_, _) => await EditAsync()),
                Admin("Send test", async (_, _) => await TestSelectedAsync()),
                Admin("Turn on again", async (_, _) => await ReenableAsync()),
                Admin("Remove", async (_, _) => await RemoveAsync()),
            },
        };
        // A width limit with zero height makes the help label wrap at 820 pixels and grow
        // downwards.
        _help.MaximumSize = new Size(820, 0);
        where.Controls.Add(_help);
        where.Controls.Add(buttons);
        where.Controls.Add(_methods);
        _paidOnly.Add(where);
        page.Controls.Add(where);

        var events = Group("What to send (events)");
        _events.Columns.Add("Event", 190);
        _events.Columns.Add("Severity", 80);
        _events.Columns.Add("When it is sent", 520);
        // Every event starts ticked; the host's later DisabledEvents assignment unticks the ones
        // stored as disabled, using the id kept in each row's Tag.
        foreach (var def in ExpressGuardEvents.All)
        {
            _events.Items.Add(new ListViewItem(new[] { def.Name, def.Severity, def.Description })
            { Tag = def.Id, Checked = true });
        }
        var sample = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 4, 0, 0),
            Controls =
            {
                Admin("Send sample", async (_, _) => await SampleAsync()),
                new Label
                {
                    Text = "Tick = sent to every destination. Press Save above after changing. Recovery notices follow the same event.",
                    AutoSize = true, Margin = new Padding(12, 8, 0, 0),
                    ForeColor = SystemColors.GrayText,
                },
            },
        };
        events.Controls.Add(sample);
        events.Controls.Add(_events);
        _paidOnly.Add(events);
        page.Controls.Add(events);

        // Holds only explanatory text and is not in _paidOnly, so it stays enabled in every
        // edition.
        var delivery = Group("How often (delivery)");
        delivery.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            MaximumSize = new Size(820, 0),
            Text = "An alert goes out at once. The same problem is not repeated for a few hours, and a \"fixed\" message follows when it is resolved. A destination that keeps failing is paused and shown in red: fix it, then press Turn on again.",
        });
        page.Controls.Add(delivery);

        var recent = Group("Recent deliveries");
        _deliveries.Columns.Add("Time", 130);
        _deliveries.Columns.Add("Destination", 170);
        _deliveries.Columns.Add("Result", 110);
        _deliveries.Columns.Add("Details", 400);
        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 4, 0, 0),
            Controls = { Admin("Refresh", async (_, _) => await RefreshAsync()) },
        };
        recent.Controls.Add(toolbar);
        recent.Controls.Add(_deliveries);
        // The log is locked with the other remote sections because it is filled only from the hub.
        _paidOnly.Add(recent);
        page.Controls.Add(recent);

        Controls.Add(page);
        // The method tabs are ready now, so the first help text is real and readable.
        _methods.SelectedIndex = 0;
        _help.Text = Methods[0].Help;
        // Hiding the panel raises the same event, and the Visible check skips the reload in that
        // case; each time it is shown again the data is reloaded.
        VisibleChanged += async (_, _) => { if (Visible) await RefreshAsync(); };
    }

    /// <summary>
    /// All groups share a fixed 860-pixel width, dock to the top in table order and shrink to their
    /// content.
    /// </summary>
    private static GroupBox Group(string title) => new()
    {
        Text = title, Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = new Padding(10, 6, 10, 10), Margin = new Padding(0, 0, 0, 10), Width = 860,
    };

    private static Button Btn(string text, EventHandler click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += click;
        return button;
    }

    // Buttons that need the paid edition and administrator rights; ApplyEdition switches them off.
    private Button Admin(string text, EventHandler click)
    {
        var button = Btn(text, click);
        // Buttons stay registered for the life of the panel, and every ApplyEdition sets each of
        // them again.
        _adminButtons.Add(button);
        return button;
    }

    /// <summary>
    /// Each note is a hidden row with a bold red message and a license button; registering it here
    /// lets ApplyEdition show it.
    /// </summary>
    private Control LockNote(string text)
    {
        var note = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 8), Visible = false };
        note.Controls.Add(new Label
        {
            Text = text, AutoSize = true, ForeColor = Color.Firebrick,
            Font = new Font((SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont), FontStyle.Bold),
            MaximumSize = new Size(640, 0), Margin = new Padding(0, 6, 8, 0),
        });
        note.Controls.Add(Btn("Start trial / buy license", (_, _) => _openLicense()));
        _lockNotes.Add(note);
        return note;
    }

    /// <summary>Shows the page locked or open, for the current edition and privilege.</summary>
    public void ApplyEdition()
    {
        // Edition and privilege combine like this: sections and admin buttons need both, lock
        // notes depend on the edition alone, and the summary is written only in the two locked
        // cases, so when both hold it keeps its text until RefreshAsync replaces it.
        var paid = _paid();
        foreach (var control in _paidOnly)
        {
            control.Enabled = paid && _elevated();
        }
        foreach (var note in _lockNotes)
        {
            note.Visible = !paid;
        }
        foreach (var button in _adminButtons)
        {
            button.Enabled = paid && _elevated();
        }
        if (!paid)
        {
            _summary.Text = "Off: destinations need a license or the free trial. The tray message works in every edition.";
        }
        else if (!_elevated())
        {
            _summary.Text = "Run ExpressGuard as administrator to see and change the destinations.";
        }
    }

    // Paused when switched off, failing while it has consecutive failures,
    // working once something has been delivered.
    private static Health HealthOf(DestinationInfo d)
    {
        // The order of checks sets precedence: a switched-off destination reads as paused even
        // with failures, so Enabled false with three consecutive failures gives Paused, and
        // enabled with no failures and no success gives None.
        if (!d.Enabled)
        {
            return Health.Paused;
        }
        if (d.ConsecutiveFailures > 0)
        {
            return Health.Failing;
        }
        return d.LastSuccessUtc is not null ? Health.Working : Health.None;
    }

    /// <summary>
    /// The Working branch can read LastSuccessUtc without a check because HealthOf returns Working
    /// only when it is set. A failing destination reads like "Failing since 14:05, retrying: "
    /// followed by its last error, with the time in local hours and minutes.
    /// </summary>
    private static string StatusText(DestinationInfo d, Health h) => h switch
    {
        Health.Working => "Working, last sent " + Ago(d.LastSuccessUtc!.Value),
        Health.Failing => "Failing" + (d.LastFailureUtc is { } t ? " since " + t.ToLocalTime().ToString("HH:mm") : "") +
                          ", retrying" + (string.IsNullOrEmpty(d.LastError) ? "" : ": " + d.LastError),
        Health.Paused => "Paused" + (string.IsNullOrEmpty(d.DisabledReason) ? "" : ": " + d.DisabledReason) +
                         ". Fix it, then press Turn on again.",
        _ => "Not used yet. Press Send test.",
    };

    /// <summary>
    /// None maps to an empty word, and DrawTab then leaves the word out of the tab title.
    /// </summary>
    private static string Word(Health h) => h switch
    {
        Health.Working => "working", Health.Failing => "failing", Health.Paused => "paused", _ => "",
    };

    // A tab with no destinations is neutral; paused outranks failing, failing outranks working.
    private Health TabHealth(DestinationKind kind)
    {
        // A destination's Kind is a string, matched against the enum name ignoring case. For
        // example, one paused and one working destination make the tab Paused.
        var here = _destinations.Where(d => d.Kind.Equals(kind.ToString(), StringComparison.OrdinalIgnoreCase)).Select(HealthOf).ToList();
        if (here.Count == 0)
        {
            return Health.None;
        }
        if (here.Contains(Health.Paused))
        {
            return Health.Paused;
        }
        if (here.Contains(Health.Failing))
        {
            return Health.Failing;
        }
        // A tab whose destinations are all unused stays neutral.
        return here.Contains(Health.Working) ? Health.Working : Health.None;
    }

    // Owner-drawn tab: a status-coloured background, with the count and health word
    // appended to the title.
    private void DrawTab(object? sender, DrawItemEventArgs e)
    {
        // Counts this tab's destinations with the same case-insensitive kind match that TabHealth
        // and RefreshAsync use.
        var page = _methods.TabPages[e.Index];
        var method = (Method)page.Tag;
        var count = _destinations.Count(d => d.Kind.Equals(method.Kind.ToString(), StringComparison.OrdinalIgnoreCase));
        // TabHealth would also give None for an empty tab; the count test only skips the extra
        // pass.
        var health = count == 0 ? Health.None : TabHealth(method.Kind);
        var background = health switch
        {
            Health.Working => Color.FromArgb(198, 239, 206),
            Health.Failing => Color.FromArgb(255, 229, 153),
            Health.Paused => Color.FromArgb(255, 199, 206),
            _ => SystemColors.Control,
        };
        var bounds = e.Bounds;
        // Shrinking by one pixel on each side keeps the fill and the focus frame inside the tab's
        // own bounds.
        bounds.Inflate(-1, -1);
        using (var brush = new SolidBrush(background))
        {
            e.Graphics.FillRectangle(brush, bounds);
        }
        // Owner drawing replaces the default selected look, so the selected tab gets a two-pixel
        // highlight frame instead.
        if (e.Index == _methods.SelectedIndex)
        {
            using var focus = new Pen(SystemColors.Highlight, 2f);
            e.Graphics.DrawRectangle(focus, bounds);
        }
        // Two Slack destinations with one failing draw "Slack (2, failing)"; one unused
        // destination draws "Slack (1)"; a tab with none draws only its title.
        var text = count == 0 ? method.Title : $"{method.Title} ({count}{(health == Health.None ? "" : ", " + Word(health))})";
        TextRenderer.DrawText(e.Graphics, text, e.Font!, bounds, Color.Black,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }

    /// <summary>Loads the destination list and the recent delivery log from the hub.</summary>
    public async Task RefreshAsync()
    {
        // The lock state is updated first, so it is current even when the refresh stops early
        // below.
        ApplyEdition();
        // When locked, the hub is not contacted and the lists keep whatever an earlier load put
        // there.
        if (!_paid() || !_elevated()) { return; }
        // A refresh asked for while any hub operation, including another refresh, is running is
        // skipped, not delayed.
        if (_busy) { return; }
        try
        {
            _busy = true;
            // The cache is replaced before the lists are rebuilt, so the Invalidate below makes
            // DrawTab read the new data.
            _destinations = await _hub.ListAsync();
            foreach (var method in Methods)
            {
                var list = _lists[method.Kind];
                // BeginUpdate and EndUpdate hold off repainting while the rows are cleared and
                // added again.
                list.BeginUpdate();
                list.Items.Clear();
                // Each tab lists only its own kind, sorted by name ignoring case.
                foreach (var destination in _destinations
                    .Where(d => d.Kind.Equals(method.Kind.ToString(), StringComparison.OrdinalIgnoreCase))
                    .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
                {
                    var health = HealthOf(destination);
                    list.Items.Add(new ListViewItem(new[]
                    {
                        destination.Name,
                        destination.TargetHint,
                        StatusText(destination, health),
                    })
                    {
                        // The row keeps its DestinationInfo so that Selected can return it;
                        // failing rows are orange, paused rows red, and the rest use the list's
                        // own colour.
                        Tag = destination,
                        ForeColor = health == Health.Failing ? Color.DarkOrange : health == Health.Paused ? Color.Firebrick : list.ForeColor,
                    });
                }
                list.EndUpdate();
            }
            // Forces the tabs to redraw so their colours and counts match the new list.
            _methods.Invalidate();
            // With three destinations, one switched off, and five of seven events ticked, the
            // summary reads "Notifications are on: 3 destinations, 5 of 7 events (1 paused)"; the
            // event count reflects the current ticks, saved or not.
            var on = _destinations.Count(d => d.Enabled);
            _summary.Text = _destinations.Count == 0
                ? "Off: add a destination to get alerts in e-mail, Teams, Slack and more."
                : $"Notifications are on: {_destinations.Count} destination{(_destinations.Count == 1 ? "" : "s")}, {_events.Items.Cast<ListViewItem>().Count(i => i.Checked)} of {_events.Items.Count} events" + (on < _destinations.Count ? $" ({_destinations.Count - on} paused)" : "");

            // With no destinations left, the first tab is selected again.
            if (_destinations.Count == 0)
            {
                _methods.SelectedIndex = 0;
            }

            // Asks the hub for up to 50 entries, each paired with the destination name shown in
            // the second column.
            var log = await _hub.RecentDeliveriesAsync(50);
            _deliveries.BeginUpdate();
            _deliveries.Items.Clear();
            foreach (var (name, entry) in log)
            {
                _deliveries.Items.Add(new ListViewItem(new[]
                {
                    entry.AttemptUtc.ToLocalTime().ToString("MMM d HH:mm:ss"),
                    name,
                    (entry.IsTest ? "test: " : "") + entry.Outcome,
                    entry.Error ?? "",
                })
                {
                    // Test deliveries get a "test: " prefix, and any outcome other than "Sent",
                    // ignoring case, is shown in red.
                    ForeColor = entry.Outcome.Equals("Sent", StringComparison.OrdinalIgnoreCase) ? _deliveries.ForeColor : Color.Firebrick,
                });
            }
            _deliveries.EndUpdate();
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or UnauthorizedAccessException or IOException or NotificationCentralException)
        {
            _status("Notifications: " + ex.Message);
        }
        finally
        {
            // Cleared on every exit path so the next hub call is not blocked by a failed one.
            _busy = false;
        }
    }

    /// <summary>
    /// Reads the list of the current tab and returns the DestinationInfo stored in its selected
    /// row, or null when no row is selected.
    /// </summary>
    private DestinationInfo? Selected()
    {
        var list = _lists[((Method)_methods.SelectedTab.Tag).Kind];
        return list.SelectedItems.Cast<ListViewItem>().Select(i => (DestinationInfo)i.Tag).FirstOrDefault();
    }

    // One hub call at a time.
    private bool _busy;

    /// <summary>
    /// Returns true only when the work completed without throwing. It returns false without any
    /// message when another call holds _busy, and false with a status message when a listed
    /// exception was caught, adding an administrator hint for access errors. Callers use the result
    /// only to decide whether to report success, and they refresh afterwards either way.
    /// </summary>
    private async Task<bool> GuardAsync(Func<Task> work)
    {
        if (_busy) { return false; }
        try
        {
            _busy = true;
            await work();
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or UnauthorizedAccessException or IOException or NotificationCentralException)
        {
            _status("Notifications: " + ex.Message + (ex is UnauthorizedAccessException ? " Run ExpressGuard as administrator." : ""));
            return false;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Opens the dialog for the current tab's method, then creates the destination and sends a
    /// first test in one guarded call. A failed test lets the user keep the destination or delete
    /// it again.
    /// </summary>
    private async Task AddAsync()
    {
        var method = (Method)_methods.SelectedTab.Tag;
        using var dlg = new NotificationDestinationDialog(method.Kind, method.Title, method.Help);
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // These locals are written inside the guarded lambda and read afterwards; which of them
        // are still null shows how far the call got.
        DestinationInfo? created = null;
        string? secret = null;
        TestResult? test = null;
        // The create and the first test run inside one guarded call. If the create throws, or the
        // call is refused as busy, nothing more is shown for this add; once created, the secret is
        // shown and the list refreshed even when the test throws.
        await GuardAsync(async () =>
        {
            var added = await _hub.CreateAsync(method.Kind, dlg.DestinationName, dlg.Target);
            created = added.Destination;
            secret = added.SigningSecret;
            _status("Added " + created.Name + ". Sending a test...");
            test = await _hub.TestAsync(created.Id);
        });
        if (created is null)
        {
            return;
        }
        // The signing secret is shown once, and only when the hub returned one with the new
        // destination.
        if (!string.IsNullOrEmpty(secret))
        {
            MessageBox.Show(
                this,
                "The signing secret of this webhook (shown only once; ExpressGuard signs every message with it):\r\n\r\n" + secret,
                "ExpressGuard", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        // A null test means the test call itself threw; its error stays on the status line.
        if (test is not null && !IsOk(test))
        {
            // Answering anything but Yes deletes the new destination in a second guarded call, and
            // reports that only when the delete succeeded.
            var keep = MessageBox.Show(
                this,
                "The test message did not arrive:\r\n\r\n" + (test.Error ?? test.Outcome) + "\r\n\r\nKeep this destination anyway?",
                "ExpressGuard", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (keep != DialogResult.Yes)
            {
                // The id is copied into a local so the delete lambda captures that value only.
                var id = created.Id;
                if (await GuardAsync(async () => await _hub.DeleteAsync(id)))
                    _status("Not added: the test failed.");
            }
            else
            {
                _status("Saved without a working test: " + (test.Error ?? test.Outcome));
            }
        }
        else if (test is not null)
        {
            _status("Added " + created.Name + ": the test message was delivered.");
        }
        // Runs whether the destination was kept, deleted or the add stopped partway, so the lists
        // match the hub.
        await RefreshAsync();
    }

    /// <summary>
    /// Only an outcome of "Sent", ignoring case, counts as delivered, the same rule the delivery
    /// log uses for its colours.
    /// </summary>
    private static bool IsOk(TestResult t) => t.Outcome.Equals("Sent", StringComparison.OrdinalIgnoreCase);

    private async Task EditAsync()
    {
        var destination = Selected();
        if (destination is null)
        {
            _status("Select a destination first.");
            return;
        }
        // First needs an entry in Methods whose kind name matches the destination's Kind string.
        var method = Methods.First(m => m.Kind.ToString().Equals(destination.Kind, StringComparison.OrdinalIgnoreCase));
        SmtpSettings? smtp = null;
        // For e-mail, the stored server settings are fetched first so the dialog can show them; if
        // that fetch is refused or fails, the edit stops before the dialog opens.
        if (method.Kind == DestinationKind.Smtp && !await GuardAsync(async () => smtp = await _hub.GetSmtpAsync(destination.Id)))
        {
            return;
        }
        using var dlg = new NotificationDestinationDialog(method.Kind, method.Title, method.Help, destination, smtp);
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // The edit is saved first and then tested; the test result is reported
        // so a destination that does not work is not left looking fine.
        TestResult? test = null;
        if (await GuardAsync(async () =>
        {
            // An empty target from the dialog is sent as null rather than as an empty string.
            await _hub.UpdateAsync(destination.Id, new UpdateDestinationRequest(
                dlg.DestinationName, string.IsNullOrEmpty(dlg.Target) ? null : dlg.Target));
            test = await _hub.TestAsync(destination.Id);
        }))
        {
            _status(test is not null && IsOk(test)
                ? "Saved: the test message was delivered."
                : "Saved, but the test failed: " + (test?.Error ?? test?.Outcome));
        }
        await RefreshAsync();
    }

    private async Task TestSelectedAsync()
    {
        var destination = Selected();
        if (destination is null)
        {
            _status("Select a destination first.");
            return;
        }
        TestResult? test = null;
        // Shown before the call so there is feedback while waiting; the result or the error
        // message replaces it.
        _status("Sending a test to " + destination.Name + "...");
        if (await GuardAsync(async () => test = await _hub.TestAsync(destination.Id)))
        {
            _status(test is null || !IsOk(test)
                ? "The test to " + destination.Name + " failed: " + (test?.Error ?? test?.Outcome)
                : "Delivered to " + destination.Name + " at " + DateTime.Now.ToString("HH:mm:ss") + ".");
        }
        await RefreshAsync();
    }

    private async Task ReenableAsync()
    {
        var destination = Selected();
        if (destination is null)
        {
            _status("Select a destination first.");
            return;
        }
        // The request sets only Enabled, leaving its other values at their defaults.
        if (await GuardAsync(async () => await _hub.UpdateAsync(destination.Id, new UpdateDestinationRequest(Enabled: true))))
        {
            _status(destination.Name + " is on again. Press Send test to check it.");
        }
        await RefreshAsync();
    }

    private async Task RemoveAsync()
    {
        var destination = Selected();
        if (destination is null)
        {
            _status("Select a destination first.");
            return;
        }
        // Nothing is sent to the hub unless the user answers Yes.
        if (MessageBox.Show(this, "Remove " + destination.Name + "? Alerts will no longer go there.", "ExpressGuard", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        if (await GuardAsync(async () => await _hub.DeleteAsync(destination.Id)))
        {
            _status("Removed " + destination.Name + ".");
        }
        await RefreshAsync();
    }

    private async Task SampleAsync()
    {
        if (_events.SelectedItems.Count == 0)
        {
            _status("Select an event first.");
            return;
        }
        // Looks the event up by the id kept in the selected row. The hub returns how many
        // destinations the sample reached, and zero gives the "no destination" message.
        var def = ExpressGuardEvents.Find((string)_events.SelectedItems[0].Tag!);
        var sent = 0;
        if (await GuardAsync(async () => sent = await _hub.SendSampleAsync(def)))
        {
            _status(sent == 0
                ? "No destination receives \"" + def.Name + "\" (add one above)."
                : $"Sample \"{def.Name}\" sent to {sent} destination{(sent == 1 ? "" : "s")}. It is marked [Sample].");
        }
        await RefreshAsync();
    }

    // ---- model

    private enum Health { None, Working, Failing, Paused }

    /// <summary>
    /// Whole units are truncated: 30 seconds gives "just now", 90 minutes gives "1 h ago", and 2.5
    /// days gives "2 d ago".
    /// </summary>
    private static string Ago(DateTimeOffset t)
    {
        var span = DateTimeOffset.UtcNow - t;
        return span.TotalMinutes < 1 ? "just now"
            : span.TotalHours < 1 ? $"{(int)span.TotalMinutes} min ago"
            : span.TotalDays < 1 ? $"{(int)span.TotalHours} h ago"
            : $"{(int)span.TotalDays} d ago";
    }

    /// <summary>
    /// Ties each destination kind to its tab title and to the help text shown under the tabs and in
    /// the dialog.
    /// </summary>
    private sealed record Method(DestinationKind Kind, string Title, string Help);

    /// <summary>
    /// The array order is the tab order; index 0 supplies the first help text and the tab chosen
    /// again when no destinations remain.
    /// </summary>
    private static readonly Method[] Methods =
    {
        new(DestinationKind.Smtp, "E-mail", "Your own mail server (SMTP). ExpressGuard sends the mail itself; nothing goes through SOLMEVIO. Ask your mail administrator for the server name, port and login."),
        new(DestinationKind.TeamsWebhook, "Microsoft Teams", "In Teams: channel menu (...) > Workflows > \"Post to a channel when a webhook request is received\", then paste the link it shows."),
        new(DestinationKind.SlackWebhook, "Slack", "In Slack: api.slack.com/apps > Incoming Webhooks > Add New Webhook to Workspace, then paste the https://hooks.slack.com/services/... address."),
        new(DestinationKind.DiscordWebhook, "Discord", "Channel settings > Integrations > Webhooks > New Webhook > Copy Webhook URL."),
        new(DestinationKind.GoogleChatWebhook, "Google Chat", "In the space: Apps & integrations > Webhooks > Add webhook, then paste the address."),
        new(DestinationKind.PagerDuty, "PagerDuty", "Service > Integrations > Add \"Events API v2\", then paste the 32-character Integration Key."),
        new(DestinationKind.GenericWebhook, "Webhook", "Any HTTPS address of yours. ExpressGuard posts JSON signed with a secret (shown once when you add it) so you can check a message came from here."),
    };
}
