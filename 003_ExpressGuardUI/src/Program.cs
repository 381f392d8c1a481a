/*
 * Starts the user interface. A session-wide mutex allows only one copy, and a Serilog logger
 * writes to daily files and also feeds AutoTicket. Global exception handlers are installed, the
 * theme and license are set up, and MainForm runs until it closes. Also holds the server picker.
 * It lists registered local instances at once, then adds the instances found on the network,
 * skipping names already shown. It hands the chosen name back through SelectedServer.
 */
using ExpressGuard.Core.Config;
using ExpressGuard.Core.Engine;
using ExpressGuard.Core.Licensing;
using ExpressGuard.Core.Logging;
using Serilog;

namespace ExpressGuard.UI;

internal static class Program
{
    /// <summary>Started at login (the HKCU Run entry passes --tray) so the safety net keeps running in the background.</summary>
    internal static bool StartInTray;

    [STAThread]
    static int Main(string[] args)
    {
        // The flag can appear anywhere among the arguments, in any letter case.
        StartInTray = args.Any(a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase));

        // one copy only
        using var single = new Mutex(true, @"Local\ExpressGuard_UI", out var first);
        // The mutex name is in the Local\ namespace, so a second start in the same session finds
        // it taken and exits quietly with 0. The using keeps the mutex held until Main returns.
        if (!first)
        {
            return 0;
        }

        // Setting up the folders or the log file can fail on disk or access errors. Those are
        // swallowed so the UI still starts, with Serilog's default logger, which writes nothing.
        // Files roll daily, are capped at 1 GiB each (1024³ bytes), and the last 14 are kept.
        try
        {
            Paths.EnsureAll();
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.Async(a => a.File(Path.Combine(Paths.LogDir, "ExpressGuard-.log"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day, fileSizeLimitBytes: 1073741824, retainedFileCountLimit: 14))
                .AddAutoTicket("ExpressGuard", AppInfo.Version)
                .CreateLogger();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        ApplicationConfiguration.Initialize();
        // Windows Forms accepts this mode only before the first window is created. It sends
        // UI-thread exceptions to ThreadException instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // An error on the UI thread is logged and shown, and the app keeps running.
        Application.ThreadException += (_, e) => { Log.Error(e.Exception, "UI.ThreadException"); MessageBox.Show("Something went wrong and was reported to SOLMEVIO: " + e.Exception.Message, "ExpressGuard", MessageBoxButtons.OK, MessageBoxIcon.Error); };
        // Exceptions off the UI thread end the process, so the log is flushed here while it still
        // can be.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { if (e.ExceptionObject is Exception ex) Log.Fatal(ex, "UI.UnhandledException"); Log.CloseAndFlush(); };

        SOLMEVIO.Tools.WinFormsKit.ThemeManager.Initialize(SOLMEVIO.Tools.WinFormsKit.UiSettingsStore.PathFor("ExpressGuard"), SOLMEVIO.Tools.WinFormsKit.ThemeChoice.Dark);
        AppLicense.Initialize();

        // Run blocks until MainForm closes. The flush afterwards writes out anything still queued
        // by the async file sink.
        Application.Run(new MainForm());
        Log.CloseAndFlush();
        return 0;
    }
}

/// <summary>
/// "Browse for SQL Server instances" dialog: lists local instances and those found on the network,
/// so the user never has to type a server name.
/// </summary>
internal sealed class ServerPickerDialog : Form
{
    private readonly ListView _list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
    private readonly Label _note = new() { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(8, 6, 8, 6) };
    /// <summary>
    /// Stays disabled until a row is selected.
    /// </summary>
    private readonly Button _ok = new() { Text = "Use this instance", Enabled = false, DialogResult = DialogResult.OK, AutoSize = true };

    public string SelectedServer { get; private set; } = "";

    public ServerPickerDialog()
    {
        Text = "Browse for SQL Server instances";
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(580, 380);

        _list.Columns.Add("Server", 280);
        _list.Columns.Add("Where", 90);
        _list.Columns.Add("Version", 160);
        _list.SelectedIndexChanged += (_, _) => _ok.Enabled = _list.SelectedItems.Count > 0;
        // Setting DialogResult on a modal form closes it, which is what the OK button does on its
        // own.
        _list.DoubleClick += (_, _) => { if (_list.SelectedItems.Count > 0) { Accept(); DialogResult = DialogResult.OK; } };

        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(8) };
        buttons.Controls.AddRange(new Control[] { cancel, _ok });
        _ok.Click += (_, _) => Accept();

        Controls.Add(_list);
        Controls.Add(_note);
        Controls.Add(buttons);
        AcceptButton = _ok;
        CancelButton = cancel;
        // The search starts once the form is visible, so the window does not wait on the network.
        Shown += async (_, _) => await FillAsync();
    }

    private void Accept()
    {
        if (_list.SelectedItems.Count > 0)
            SelectedServer = _list.SelectedItems[0].Text;
    }

    /// <summary>
    /// Local instances appear right away. The network search is awaited afterwards, and the
    /// IsDisposed check stops work if the dialog was closed during it.
    /// </summary>
    private async Task FillAsync()
    {
        // local instances first (registered, so they show even with the Browser service off)
        foreach (var f in SqlDiscovery.FindLocal())
            Add(f);

        _note.Text = "Searching the network (a few seconds)...";
        var network = await SqlDiscovery.FindNetworkAsync();
        if (IsDisposed)
            return;
        foreach (var f in network)
            Add(f);

        _note.Text = _list.Items.Count == 0
            ? "Nothing found. Type the server name yourself, for example .\\SQLEXPRESS or SERVER01\\SQLEXPRESS."
            : "Instances on other computers only appear when the SQL Server Browser service runs there and UDP 1434 is open. If yours is missing, type its name.";
    }

    private void Add(FoundInstance f)
    {
        // Names are compared without regard to case. Local instances are added first, so an
        // instance also found on the network keeps its "This computer" entry.
        if (_list.Items.Cast<ListViewItem>().Any(i => i.Text.Equals(f.Server, StringComparison.OrdinalIgnoreCase)))
            return;
        _list.Items.Add(new ListViewItem(new[] { f.Server, f.IsLocal ? "This computer" : "Network", f.Version }));
    }
}
