/*
 * A modal dialog that adds or edits one off-site destination. The constructor builds one labelled
 * row per field and loads the values from the given config, or from a new default one. ApplyKind
 * then shows only the rows the chosen kind uses and resizes the form through FitToContent.
 * Pressing OK runs Collect from FormClosing. If a required field is missing, the close is
 * cancelled; otherwise Result gets a new config. The secret stays out of Result and is read by the
 * caller through Secret.
 */
using ExpressGuard.Core.Config;

namespace ExpressGuard.UI;

/// <summary>
/// Adds or changes one off-site destination.
///
/// The form is one column of labelled rows laid out in a table. Rows for fields that do not
/// apply to the chosen kind are hidden, not removed, so the table keeps its shape.
/// </summary>
internal sealed class DestinationDialog : Form
{
    private readonly ComboBox _kind;
    private readonly TextBox _name;
    private readonly TextBox _location;
    private readonly TextBox _host;
    private readonly TextBox _user;
    private readonly TextBox _bucket;
    private readonly TextBox _region;
    private readonly TextBox _endpoint;
    private readonly TextBox _secret;
    private readonly NumericUpDown _port;
    private readonly NumericUpDown _keep;
    private readonly CheckBox _enabled;
    private readonly Label _hint;
    private readonly TableLayoutPanel _grid;
    /// <summary>
    /// The config being edited. Its Id is carried into Result, and its pinned host key survives
    /// only while host and port stay the same.
    /// </summary>
    private readonly DestinationConfig _existing;
    private readonly FlowLayoutPanel _buttons;

    /// <summary>label control per field, so hiding a field hides its label too</summary>
    private readonly Dictionary<Control, Label> _labels = [];

    /// <summary>
    /// Holds a blank default until Collect succeeds, so it is meaningful only after the dialog
    /// closes with OK.
    /// </summary>
    public DestinationConfig Result { get; private set; } = new();
    /// <summary>
    /// The raw text of the secret box, untrimmed. It can be empty when the user typed nothing.
    /// </summary>
    public string Secret => _secret.Text;

    public DestinationDialog(DestinationConfig? existing)
    {
        _existing = existing ?? new DestinationConfig();
        Text = existing is null ? "Add an off-site destination" : "Edit " + existing.DisplayName;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 520);

        _grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(12)
        };
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _kind = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 300
        };
        // List positions are cast to and from DestinationKind in the constructor, ApplyKind and
        // Collect, so this order must follow that enum's values.
        _kind.Items.AddRange(["Folder or network share", "SFTP server",
            "S3-compatible bucket (AWS, Backblaze B2, Cloudflare R2...)",
            "Azure Blob Storage"]);
        _kind.SelectedIndexChanged += (_, _) => ApplyKind();

        Add("Type", _kind);
        Add("Name", _name = new TextBox { Width = 300 });
        Add("Folder / directory / prefix", _location = new TextBox { Width = 300 });
        Add("SFTP host", _host = new TextBox { Width = 300 });
        Add("SFTP port", _port = new NumericUpDown
        {
            Minimum = 1, Maximum = 65535, Value = 22, Width = 80
        });
        Add("User / access key id", _user = new TextBox { Width = 300 });
        Add("Bucket / container", _bucket = new TextBox { Width = 300 });
        Add("Region", _region = new TextBox { Width = 300 });
        Add("Endpoint URL (not AWS)", _endpoint = new TextBox { Width = 300 });
        Add("Password / secret / connection string", _secret = new TextBox { Width = 300, UseSystemPasswordChar = true });
        // Range 0 to 3650. Per the label, 0 means keep as long as the local copies.
        Add("Keep copies (days, 0 = as local)", _keep = new NumericUpDown
        {
            Minimum = 0, Maximum = 3650, Value = 0, Width = 80
        });
        // The empty label still goes through Add, so the checkbox gets a _labels entry like every
        // other field.
        Add("", _enabled = new CheckBox { Text = "In use", Checked = true, AutoSize = true });
        // The hint spans both columns and is added without Add, so it has no _labels entry and
        // ApplyKind never hides it.
        _grid.Controls.Add(_hint = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 8, 0, 0), MaximumSize = new Size(420, 0) });
        _grid.SetColumnSpan(_hint, 2);

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        _buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(8)
        };
        // With right-to-left flow, Cancel, added first, sits at the right edge and OK to its left.
        _buttons.Controls.AddRange([cancel, ok]);
        Controls.Add(_grid);
        Controls.Add(_buttons);
        AcceptButton = ok;
        CancelButton = cancel;

        // This assignment raises SelectedIndexChanged and runs ApplyKind before the other fields
        // are filled. The explicit ApplyKind call below repeats it once all values are in.
        _kind.SelectedIndex = (int)_existing.Kind;
        _name.Text = _existing.Name;
        _location.Text = _existing.Location;
        _host.Text = _existing.Host;
        // NumericUpDown throws when Value is outside Minimum..Maximum, so a stored port of 0 loads
        // as 1 and 70000 loads as 65535. KeepDays is clamped the same way below.
        _port.Value = Math.Clamp(_existing.Port, 1, 65535);
        _user.Text = _existing.User;
        _bucket.Text = _existing.Bucket;
        _region.Text = _existing.Region;
        _endpoint.Text = _existing.ServiceUrl;
        _keep.Value = Math.Clamp(_existing.KeepDays, 0, 3650);
        _enabled.Checked = _existing.Enabled;
        ApplyKind();
        // Validation runs only for OK. Cancel or closing the window skips Collect, and Result
        // stays the default. Setting e.Cancel keeps the dialog open with the user's input intact.
        FormClosing += (_, e) =>
        {
            if (DialogResult == DialogResult.OK && !Collect())
            {
                e.Cancel = true;
            }
        };
    }

    /// <summary>Add one labelled row to the grid.</summary>
    private void Add(string label, Control c)
    {
        var l = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 12, 6) };
        _grid.Controls.Add(l);
        _grid.Controls.Add(c);
        // Each control is mapped to its label, so ApplyKind can hide both together.
        _labels[c] = l;
    }

    private void ApplyKind()
    {
        void Show(Control c, bool v) { c.Visible = v; _labels[c].Visible = v; }
        // With no selection (-1), the index falls back to 0, the first kind in the list.
        var kind = (DestinationKind)Math.Max(0, _kind.SelectedIndex);
        // The name, location, keep-days and "In use" rows stay visible for every kind. Folder uses
        // only those. SFTP adds host, port, user and secret. S3 adds user, bucket, region,
        // endpoint and secret. Azure adds bucket and secret.
        Show(_host, kind == DestinationKind.Sftp);
        Show(_port, kind == DestinationKind.Sftp);
        Show(_user, kind is DestinationKind.Sftp or DestinationKind.S3);
        Show(_bucket, kind is DestinationKind.S3 or DestinationKind.AzureBlob);
        Show(_region, kind == DestinationKind.S3);
        Show(_endpoint, kind == DestinationKind.S3);
        Show(_secret, kind != DestinationKind.Folder);
        _hint.Text = kind switch
        {
            DestinationKind.Folder =>
                "A folder or a network share such as \\\\nas\\backups\\sql. The account that runs ExpressGuard (SYSTEM for the scheduled task) must be able to write there: use a drive on this computer or a share that allows the computer account.",
            DestinationKind.Sftp =>
                "The host key of the server is pinned on the first Test; a different key later stops the upload.",
            DestinationKind.S3 =>
                "User = access key id, secret = secret access key. For Backblaze B2 use https://s3.<region>.backblazeb2.com; for Cloudflare R2 https://<account>.r2.cloudflarestorage.com (region auto).",
            _ =>
                "Secret = a storage account connection string (and the container name above) or a container SAS URL with write, list and delete permission."
        };
        // One secret box is used for every kind, so its label is renamed to match what it holds.
        _labels[_secret].Text = kind == DestinationKind.Sftp ? "Password"
            : kind == DestinationKind.S3 ? "Secret access key"
            : "Connection string / SAS URL";
        // the port only makes sense next to the host
        _port.Visible = _labels[_port].Visible;
        FitToContent();
    }

    /// <summary>
    /// Size the dialog to the rows that are actually shown. Hidden rows are left in the table (so its
    /// shape does not jump), so the short folder form would otherwise keep the room the sftp form
    /// needs. Called when the kind changes.
    /// </summary>
    private void FitToContent()
    {
        // Layout runs first so the hidden rows no longer count before the preferred height is
        // measured.
        _grid.PerformLayout();
        // The height is clamped between 240 and the screen's working height minus 80, and the grid
        // scrolls when the content exceeds that. For example, with a working height of 1040, the
        // maximum is 960. A preferred height of 200 gives 240, 500 gives 500, and 1100 gives 960
        // with scrolling on.
        var preferredHeight = _grid.GetPreferredSize(new Size(540, 0)).Height + _buttons.PreferredSize.Height + 12;
        var workingArea = Screen.FromControl(this).WorkingArea.Height;
        var maxHeight = workingArea - 80;
        _grid.AutoScroll = preferredHeight > maxHeight;
        ClientSize = new Size(560, Math.Min(Math.Max(preferredHeight, 240), maxHeight));
    }

    /// <summary>gathers the fields into the result; false if something needed is missing</summary>
    private bool Collect()
    {
        var kind = (DestinationKind)_kind.SelectedIndex;
        // All checks ignore surrounding spaces. For Azure, the container may be left empty when
        // the secret starts with "http", so that it can be a container SAS URL.
        var error = kind switch
        {
            DestinationKind.Folder when _location.Text.Trim().Length == 0 => "Enter the folder.",
            DestinationKind.Sftp when _host.Text.Trim().Length == 0 || _user.Text.Trim().Length == 0 => "Enter the SFTP host and user.",
            DestinationKind.S3 when _bucket.Text.Trim().Length == 0 || _user.Text.Trim().Length == 0 => "Enter the bucket and the access key id.",
            DestinationKind.AzureBlob when _bucket.Text.Trim().Length == 0 && !_secret.Text.TrimStart().StartsWith("http", StringComparison.OrdinalIgnoreCase) => "Enter the container (or a container SAS URL).",
            _ => null
        };
        // A non-folder destination needs a secret only when three things hold. The loaded config's
        // name is empty, the secret box is empty, and no credential is stored under "dest:" plus
        // its Id.
        if (error is null && kind != DestinationKind.Folder
            && _existing.Name.Length == 0 && _secret.Text.Length == 0
            && !CredentialStore.Has("dest:" + _existing.Id))
        {
            error = "Enter the password or key.";
        }
        if (error is not null)
        {
            // Returning false makes FormClosing cancel the close, so the user can correct the
            // field.
            MessageBox.Show(this, error, "ExpressGuard", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        // Every field is copied, trimmed, whatever the kind, so values in hidden rows are kept
        // too.
        Result = new DestinationConfig
        {
            Id = _existing.Id,
            Kind = kind,
            Name = _name.Text.Trim(),
            Location = _location.Text.Trim(),
            Host = _host.Text.Trim(),
            Port = (int)_port.Value,
            User = _user.Text.Trim(),
            Bucket = _bucket.Text.Trim(),
            Region = _region.Text.Trim(),
            ServiceUrl = _endpoint.Text.Trim(),
            KeepDays = (int)_keep.Value,
            Enabled = _enabled.Checked,
            HostKeySha256 = _existing.Host == _host.Text.Trim() && _existing.Port == (int)_port.Value
                ? _existing.HostKeySha256
                : ""
        };
        return true;
    }
}
