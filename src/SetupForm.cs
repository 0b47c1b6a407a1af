/*
 * A single fixed dialog that drives the Installer class in both directions. The constructor reads
 * the embedded bundle's version once and builds the controls. RefreshStatus then sets the status
 * text, the Install button's caption and which controls are enabled or visible, from what is on
 * disk. Each button click goes through Run, which refuses to act while AutoCAD is running, calls
 * Install or Uninstall and reports the outcome on the log label. Run always ends by calling
 * RefreshStatus, so the window matches the disk after every action.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;


namespace TurnTrace.Setup;

/// <summary>One window: Install on a machine without TurnTrace, Uninstall on one with it.
/// The installed version is read off disk, so the form always says what an uninstall would
/// remove and what an install would replace.</summary>
internal sealed partial class SetupForm : Form
{
    private static readonly Color Navy = Color.FromArgb(18, 48, 77);

    private readonly Label _status, _log;
    private readonly CheckBox _removeOld;
    private readonly Button _install, _uninstall, _close;
    /// <summary>
    /// Null when the executable carries no bundle; RefreshStatus then disables Install for the life
    /// of the form.
    /// </summary>
    private readonly string? _payloadVersion;

    public SetupForm(bool startWithUninstall)
    {
        _status = new() { AutoSize = false, Dock = DockStyle.Top, Height = 92 };
        _log = new() { AutoSize = false, Dock = DockStyle.Top, Height = 64, ForeColor = Color.FromArgb(91, 107, 123) };
        _removeOld = new() { Text = "Also remove the old Swept Path prototype", Checked = true, AutoSize = true, Dock = DockStyle.Top };
        _install = new() { AutoSize = true, Padding = new Padding(10, 3, 10, 3) };
        _uninstall = new() { Text = "Uninstall", AutoSize = true, Padding = new Padding(10, 3, 10, 3) };
        _close = new() { Text = "Close", AutoSize = true, Padding = new Padding(10, 3, 10, 3), DialogResult = DialogResult.Cancel };
        // Read once: the payload cannot change while the form is open, unlike the installed
        // version, which RefreshStatus re-reads from disk.
        _payloadVersion = Installer.PayloadVersion();

        Text = "TurnTrace Setup";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(520, 350);
        CancelButton = _close;

        Stream? icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("TurnTrace.ico");
        if (icon is not null) using (icon) Icon = new Icon(icon);

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 14, 20, 10) };
        var logo = new PictureBox { Dock = DockStyle.Top, Height = 56, SizeMode = PictureBoxSizeMode.Zoom };
        Stream? logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png");
        // Not disposed: an Image needs its source stream open for as long as it lives.
        if (logoStream is not null) logo.Image = Image.FromStream(logoStream);
        logo.Width = 220;
        var logoBand = new Panel { Dock = DockStyle.Top, Height = 66 };
        // The logo is re-docked to the left inside a fixed-height band, so the image keeps its
        // 220-pixel width instead of stretching across the body.
        logo.Dock = DockStyle.Left;
        logoBand.Controls.Add(logo);

        var sub = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 40,
            Text = "Installs for your Windows account only, no administrator rights needed, into:\n" + Installer.Target,
            ForeColor = Color.FromArgb(91, 107, 123),
        };

        // With right-to-left flow the first control added sits at the right edge, so Close is
        // rightmost, Install is next to it and Uninstall is leftmost.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new Padding(10, 6, 10, 6) };
        buttons.Controls.Add(_close);
        buttons.Controls.Add(_install);
        buttons.Controls.Add(_uninstall);
        _install.BackColor = Navy;
        _install.ForeColor = Color.White;
        _install.FlatStyle = FlatStyle.Flat;
        _install.Click += (_, _) => Run(true);
        _uninstall.Click += (_, _) => Run(false);
        _close.Click += (_, _) => Close();

        var byline = new LinkLabel
        {
            Dock = DockStyle.Bottom,
            Height = 22,
            Text = "TurnTraceCAD by Contoso Tools  ·  www.contoso.example/turntrace",
            LinkColor = Color.FromArgb(43, 143, 132),
            ForeColor = Color.FromArgb(91, 107, 123),
        };
        // Only the web-address part of the byline is clickable. The link starts where that
        // substring is found in the text and runs for its length.
        byline.LinkArea = new LinkArea(byline.Text.IndexOf("www.contoso.example/turntrace", StringComparison.Ordinal),
                                       "www.contoso.example/turntrace".Length);
        byline.LinkClicked += (_, _) =>
        {
            // Win32Exception is swallowed when the shell cannot open the link, so a click then
            // does nothing instead of crashing the form.
            try { Process.Start(new ProcessStartInfo("https://www.contoso.example/turntrace/") { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { }
        };

        // Controls docked to the same edge stack in reverse order of adding. The logo band, added
        // last among the top-docked ones, therefore ends up at the very top, with the subtitle,
        // status, checkbox and log below it.
        body.Controls.Add(byline);
        body.Controls.Add(_log);
        body.Controls.Add(_removeOld);
        body.Controls.Add(_status);
        body.Controls.Add(sub);
        body.Controls.Add(logoBand);

        // The body is added before the buttons so that its Fill docking takes only the space left
        // above the bottom-docked button strip.
        Controls.Add(body);
        Controls.Add(buttons);
        RefreshStatus();

        // Deferring to Shown means a /u start acts once the window is visible.
        if (startWithUninstall) Shown += (_, _) => Run(false);
    }

    private void RefreshStatus()
    {
        string? installed = Installer.InstalledVersion();
        string payload = _payloadVersion ?? "?";

        string msg;
        // Three cases: no payload, nothing installed, or an installed version to compare against.
        if (_payloadVersion is null)
        {
            msg = "This setup file is damaged: it has no TurnTrace bundle inside. Download it again.";
            _install.Enabled = false;
            _install.Text = "Install";
        }
        else if (installed is null)
        {
            msg = "TurnTrace " + payload + " for AutoCAD 2025, 2026 and 2027, including Civil 3D.\nTurnTrace is not installed yet.";
            _install.Text = "Install";
        }
        else
        {
            // Versions that fail to parse, including "unknown" from a broken PackageContents.xml,
            // count as 0.0. So payload "1.2" against installed "unknown" gives cmp > 0 and the
            // caption "Update".
            int cmp = Installer.Compare(payload, installed);
            msg = $"TurnTrace {payload} for AutoCAD 2025, 2026 and 2027, including Civil 3D.\nInstalled now: version {installed}."
                + (cmp > 0 ? " This setup updates it."
                 : cmp == 0 ? " This setup reinstalls the same version."
                 : " That is newer than this setup; installing goes back to " + payload + ".");
            _install.Text = cmp > 0 ? "Update" : "Reinstall";
        }

        // Only the first machine-wide copy found is named in the note.
        var machine = Installer.MachineCopies().ToList();
        if (machine.Count > 0)
            msg += "\nNote: another copy is installed for all users (" + machine[0] + "), for example from the Autodesk App Store. Remove it in Windows Settings > Apps so only one loads.";

        _status.Text = msg;
        // Any installed version, even "unknown", enables Uninstall.
        _uninstall.Enabled = installed is not null;
        // The checkbox appears only when an old bundle folder actually exists. Its default Checked
        // value still reaches Install, where it has no effect if no such folder is present.
        _removeOld.Visible = Installer.OldBundles.Any(b => Directory.Exists(Path.Combine(Installer.PluginsFolder, b)));
    }

    /// <summary>Installs or uninstalls and says the outcome in the log line. Nothing on disk is
    /// touched while AutoCAD is open; the status and buttons are re-read from disk either way.</summary>
    private void Run(bool install)
    {
        // This check runs before anything on disk is touched, so a refusal leaves both installs
        // exactly as they were.
        string[] open = Installer.RunningAutoCad();
        if (open.Length > 0)
            Log("Close " + string.Join(", ", open) + " first, then try again. Nothing was changed.");
        else
            try
            {
                if (install)
                {
                    Installer.Install(removeOld: _removeOld.Checked, log: Log);
                    // Reached only if Install did not throw. Its own progress lines, such as
                    // "Unpacking...", were shown through Log before this one.
                    Log("TurnTrace " + _payloadVersion + " is installed. It loads the next time AutoCAD starts.");
                }
                else Log(Installer.Uninstall() ? "TurnTrace is uninstalled." : "Nothing was installed for this account.");
            }
            catch (Exception ex) when (Installer.IsSetupError(ex)) { Log(ex.Message); }
        // Runs after success, refusal or a reported error alike, so the version shown and the
        // button states follow the disk.
        RefreshStatus();
    }

    /// <summary>
    /// Install runs on the UI thread and blocks message handling. Refresh forces the label to
    /// repaint at once, so each progress line is visible while the work is still going.
    /// </summary>
    private void Log(string s) { _log.Text = s; _log.Refresh(); }
}
