/*
 * A modal WinForms dialog that collects one notification destination, either as mail-server
 * settings or as a single address or key. The constructor builds a two-column grid whose rows
 * depend on the destination kind, prefilling from any saved values, and sizes the window to fit.
 * When the dialog is closed with OK, Collect validates the input and fills Target. If validation
 * fails, the close is cancelled and the dialog stays open. DestinationName and Target are meant to
 * be read after the dialog returns OK.
 */
using TelteFen.NotificationCentral;
using TelteFen.NotificationCentral.Client;

namespace ExpressGuard.UI;

/// <summary>Adding or editing one notification destination: the mail server asks for the transport
/// settings, the other kinds for an address or key. The Name is a display label.</summary>
internal sealed class NotificationDestinationDialog : Form
{
    private readonly TextBox _name = new();
    private readonly TextBox _target = new();
    private readonly TextBox _host = new(), _user = new(), _password = new() { UseSystemPasswordChar = true }, _from = new(), _to = new();
    /// <summary>
    /// The range 1 to 65535 is the full set of valid TCP port numbers.
    /// </summary>
    private readonly NumericUpDown _port = new() { Minimum = 1, Maximum = 65535 };
    private readonly ComboBox _security = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly DestinationKind _kind;
    private readonly bool _editing;
    /// <summary>
    /// This holds the saved mail settings. They are passed to SmtpSettings.TryParse when the new
    /// entry is checked.
    /// </summary>
    private readonly SmtpSettings? _existingSmtp;

    /// <summary>
    /// This is trimmed on every read, so a name made only of spaces counts as empty in Collect.
    /// </summary>
    public string DestinationName => _name.Text.Trim();
    public string Target { get; private set; } = "";

    public NotificationDestinationDialog(DestinationKind kind, string title, string help,
        DestinationInfo? existing = null, SmtpSettings? smtp = null)
    {
        // Editing mode is decided only by whether a saved destination was passed in, not by
        // whether mail settings were.
        _kind = kind; _editing = existing != null; _existingSmtp = smtp;
        Text = (existing == null ? "Add " : "Edit ") + title;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        var grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
        // The name is a display label only; it defaults to the dialog title.
        _name.Text = existing?.Name ?? title;
        Field("Name", _name);

        if (kind == DestinationKind.Smtp)
        {
            // The common mail servers are MODES, not a free text field: people do not know
            // whether "TLS" means STARTTLS or implicit TLS, and they belong to ports 587 and 465
            // respectively. Picking a mode sets the port.
            _security.Items.AddRange(new object[]
            {
                "STARTTLS (port 587)",
                "SSL/TLS (port 465)",
                "None (not recommended)",
            });
            // The saved security maps to a list index: None gives 2, SslOnConnect gives 1, and any
            // other value falls back to STARTTLS at 0. This index is set before the change handler
            // is attached, so the initial selection does not overwrite the saved port.
            _security.SelectedIndex = smtp is null ? 0 : smtp.Security switch
            {
                SmtpSecurity.None => 2,
                SmtpSecurity.SslOnConnect => 1,
                _ => 0,
            };
            // For example, choosing "SSL/TLS" in a new entry sets the port to 465, and any other
            // choice sets it to 587. An edited entry with saved settings keeps its port.
            _security.SelectedIndexChanged += (_, _) =>
            {
                // Only move the port for a new entry or one without saved mail settings.
                if (!_editing || smtp is null)
                    _port.Value = _security.SelectedIndex == 1 ? 465 : 587;
            };
            if (smtp is not null)
            {
                _host.Text = smtp.Host;
                // NumericUpDown throws if Value is outside Minimum and Maximum, so the saved port
                // is clamped first.
                _port.Value = Math.Clamp(smtp.Port, 1, 65535);
                _user.Text = smtp.UserName ?? "";
                _from.Text = smtp.FromAddress;
                // Recipients are shown as one comma-separated line, which Collect splits back
                // apart.
                _to.Text = string.Join(", ", smtp.To);
            }
            Field("Mail server", _host);
            Field("Port", _port);
            Field("Security", _security);
            Field("User name (if needed)", _user);
            Field(existing == null ? "Password" : "Password (empty = keep)", _password);
            Field("Send from", _from);
            Field("Send to (comma separated)", _to);
        }
        else
        {
            Field(kind == DestinationKind.PagerDuty ? "Integration key" : "Address (URL)", _target);
            if (existing != null)
            {
                grid.Controls.Add(new Label
                {
                    Text = "Saved: " + existing.TargetHint + ". Leave empty to keep it.",
                    AutoSize = true,
                    ForeColor = SystemColors.GrayText,
                });
                // The hint label is the last control added, and it spans both columns so it sits
                // on its own row.
                grid.SetColumnSpan(grid.Controls[grid.Controls.Count - 1], 2);
            }
        }

        var helpLabel = new Label
        {
            Text = help + "\r\n\r\nA test message is sent when you press OK.",
            AutoSize = true, MaximumSize = new Size(500, 0), Margin = new Padding(0, 8, 0, 0),
            ForeColor = SystemColors.GrayText,
        };
        grid.Controls.Add(helpLabel);
        grid.SetColumnSpan(helpLabel, 2);

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true, Padding = new Padding(8),
        };
        // With right-to-left flow, Cancel is added first so it lands at the far right, with OK to
        // its left.
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        Controls.Add(grid);
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = cancel;

        // Size the dialog to its content, capped at the screen's working area.
        grid.PerformLayout();
        // The width is fixed at 560. The height is the grid's preferred height at width 540, plus
        // the buttons, plus 12, capped at the working area minus 80.
        ClientSize = new Size(
            560,
            Math.Min(grid.GetPreferredSize(new Size(540, 0)).Height + buttons.PreferredSize.Height + 12,
                     Screen.FromControl(this).WorkingArea.Height - 80));

        // Cancelling the close when Collect fails keeps the user's input, so it can be corrected.
        FormClosing += (_, e) =>
        {
            if (DialogResult == DialogResult.OK && !Collect())
                e.Cancel = true;
        };

        // Each call adds a label and then its control, which fills one row of the two-column grid.
        void Field(string label, Control c)
        {
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 12, 6) });
            grid.Controls.Add(c);
        }
    }

    private bool Collect()
    {
        string? problem = null;
        // An empty name is reported first, before any kind-specific checks run.
        if (DestinationName.Length == 0)
            problem = "Enter a name.";
        else if (_kind == DestinationKind.Smtp)
        {
            var security = _security.SelectedIndex switch
            {
                1 => SmtpSecurity.SslOnConnect,
                2 => SmtpSecurity.None,
                _ => SmtpSecurity.StartTls,
            };
            // The recipients split on commas or semicolons, and blanks are dropped. For example,
            // "a@x, ;b@y" gives two recipients.
            string[] recipients = _to.Text.Split(',', ';').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            // An empty user name or password becomes null. The password is not trimmed.
            var smtp = new SmtpSettings(
                _host.Text.Trim(), (int)_port.Value, security,
                _user.Text.Trim().Length == 0 ? null : _user.Text.Trim(),
                _password.Text.Length == 0 ? null : _password.Text,
                _from.Text.Trim(), null, recipients);
            // The settings are turned into a target string and checked with TryParse against the
            // saved settings. Target is set only if the check passes.
            if (!SmtpSettings.TryParse(smtp.ToTarget(), _existingSmtp, out _, out var parseProblem))
                problem = parseProblem;
            else Target = smtp.ToTarget();
        }
        else
        {
            Target = _target.Text.Trim();
            // An empty address is allowed only when editing. A PagerDuty key skips the https
            // check.
            if (Target.Length == 0 && !_editing)
                problem = _kind == DestinationKind.PagerDuty ? "Enter the integration key." : "Enter the address (URL).";
            else if (Target.Length > 0 && _kind != DestinationKind.PagerDuty
                && !Target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                problem = "The address must start with https://.";
        }
        if (problem != null)
        {
            // Only the first problem found is shown.
            MessageBox.Show(this, problem, "ExpressGuard", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        return true;
    }
}
