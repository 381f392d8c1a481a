/*
 * A dialog that shows what SQL Server recorded about backups of one user database, read through a
 * host built from the instance settings. When the form is shown, InitAsync fills the database list
 * and selects one. That selection raises SelectedIndexChanged, which runs LoadAsync, and the
 * Refresh button runs LoadAsync too. Each call opens and disposes its own host. LoadAsync colours
 * rows by risk, and BackupHistory.Assess turns the history into warning text. A backup counts as
 * made by ExpressGuard when its file path starts with the configured local folder.
 */
using ExpressGuard.Core.Config;
using ExpressGuard.Core.Engine;

namespace ExpressGuard.UI;

/// <summary>
/// Shows what SQL Server itself recorded about the database (msdb).
/// </summary>
internal sealed class BackupHistoryDialog : Form
{
    private readonly ComboBox _db = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false
    };
    private readonly InstanceConfig _instance;
    /// <summary>
    /// The local backup folder, normalised to end in exactly one backslash, or null when none is
    /// set. The trailing backslash stops "D:\Bak" from matching "D:\Bak2\x.bak". For example, "
    /// D:\Bak\\ " becomes "D:\Bak\".
    /// </summary>
    private readonly string? _ours;
    /// <summary>
    /// The width cap makes long warnings wrap instead of widening the form.
    /// </summary>
    private readonly Label _warnings = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        Padding = new Padding(8),
        MaximumSize = new Size(880, 0)
    };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };

    public BackupHistoryDialog(InstanceConfig instance, string localFolder, string database)
    {
        _instance = instance;
        _ours = string.IsNullOrWhiteSpace(localFolder)
            ? null
            : localFolder.Trim().TrimEnd('\\') + "\\";

        Text = "Backup history from SQL Server (" + instance.Server + ")";
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(900, 520);

        _list.Columns.Add("Finished (local)", 130);
        _list.Columns.Add("Type", 90);
        _list.Columns.Add("Size (MB)", 80, HorizontalAlignment.Right);
        _list.Columns.Add("Checksums", 80);
        _list.Columns.Add("Damaged", 70);
        _list.Columns.Add("Copy-only", 75);
        _list.Columns.Add("File", 340);

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
        var refresh = new Button { Text = "Refresh", AutoSize = true };
        top.Controls.AddRange(
        [
            new Label { Text = "Database", AutoSize = true, Margin = new Padding(0, 6, 6, 0) },
            _db,
            refresh
        ]);
        // The Fill control is added first. Windows Forms docks later-added controls first, so the
        // status line takes the bottom, the toolbar the top, the warnings sit under the toolbar,
        // and the list gets the rest.
        Controls.Add(_list);
        Controls.Add(_warnings);
        Controls.Add(top);
        Controls.Add(_status);
        _db.SelectedIndexChanged += async (_, _) => await LoadAsync();
        refresh.Click += async (_, _) => await LoadAsync();
        // Connecting waits until the form is visible, so a slow server does not delay the window
        // appearing.
        Shown += async (_, _) => await InitAsync(database);
    }

    private async Task InitAsync(string database)
    {
        try
        {
            _status.Text = "Connecting...";
            await using var host = new SqlHostFactory().Create(_instance);
            var all = await host.ListDatabasesAsync(default);
            // Only online, non-system databases are offered.
            var names = all.Where(d => !d.IsSystem && d.IsOnline).Select(d => d.Name).ToList();
            _db.Items.AddRange([.. names.Cast<object>()]);
            if (names.Count == 0)
            {
                _status.Text = "No user database found.";
                return;
            }
            // FindIndex returns -1 when the requested database is absent, so the first one is
            // chosen instead. The index moves from -1, which raises SelectedIndexChanged and loads
            // the history. InitAsync therefore never calls LoadAsync itself.
            _db.SelectedIndex = Math.Max(0, names.FindIndex(n =>
                n.Equals(database, StringComparison.OrdinalIgnoreCase)));
        }
        catch (SqlHostException e)
        {
            _status.Text = "Cannot read the history: " + e.Message;
        }
    }

    private async Task LoadAsync()
    {
        // Nothing is selected before InitAsync fills the list, or when it finds no databases.
        if (_db.SelectedItem is not string database)
        {
            return;
        }
        try
        {
            _status.Text = "Reading msdb...";
            await using var host = new SqlHostFactory().Create(_instance);
            var history = await host.BackupHistoryAsync(database, 60, default);
            // A load that another database's or a later one's overtook shows nothing.
            if (!database.Equals(_db.SelectedItem)) return;
            // Repainting is held off while the rows are rebuilt.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var h in history)
            {
                var item = new ListViewItem(
                [
                    h.FinishUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                    h.TypeName,
                    (h.SizeBytes / 1048576.0).ToString("N1"),
                    h.HasChecksums ? "yes" : "NO",
                    h.IsDamaged ? "YES" : "no",
                    h.IsCopyOnly ? "yes" : "no",
                    h.Device
                ]);
                // The rows worth attention, in red.
                if (h.IsDamaged || (!h.HasChecksums && h.TypeCode == "D"))
                {
                    item.ForeColor = Color.Firebrick;
                }
                else if (h.IsCopyOnly || _ours is null
                    || !h.Device.StartsWith(_ours, StringComparison.OrdinalIgnoreCase))
                {
                    item.ForeColor = Color.DarkOrange;
                }
                _list.Items.Add(item);
            }
            _list.EndUpdate();

            // Assess receives the same "ours" test as the colouring. With no local folder set, no
            // device counts as ours.
            var warnings = BackupHistory.Assess(
                history, dev => _ours is not null
                    && dev.StartsWith(_ours, StringComparison.OrdinalIgnoreCase));
            _warnings.ForeColor = warnings.Count > 0 ? Color.Firebrick : SystemColors.ControlText;
            // Warnings are separated by blank lines. With no warnings, the text tells an empty
            // history apart from a clean one.
            _warnings.Text = warnings.Count > 0
                ? string.Join("\r\n\r\n", warnings.Select(w => "Warning: " + w))
                : history.Count == 0
                    ? "SQL Server has no backup recorded for this database."
                    : "Nothing unusual in the recorded history.";
            _status.Text = $"{history.Count} backup(s). Red = no checksums on a full, or damaged. "
                + "Orange = copy-only or not made by ExpressGuard.";
        }
        catch (SqlHostException e)
        {
            // A failure to read often comes from missing rights on msdb, so the message says so.
            _status.Text = "Cannot read the history: " + e.Message
                + " (reading msdb needs permission on it)";
        }
    }
}
