/*
 * Tests the setup executable and its window by driving the built exe under mono and showing the
 * form in-process. Each test points XDG_CONFIG_HOME at a fresh temporary folder, so
 * Installer.PluginsFolder and Installer.Target resolve inside it. Dispose then closes any open
 * forms and deletes that folder. Installed fakes an existing install by writing
 * PackageContents.xml. Shown displays a form, and Field and Invoke reach its private members by
 * reflection. The asserts compare exit codes, PayloadVersion against InstalledVersion, folder
 * contents, button text and status text.
 */
using System.Diagnostics;
using System.Reflection;

// One per-user folder and one display for the whole process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TurnTrace.Setup.Tests;

/// <summary>Each test gets a fresh per-user folder: under Mono, ApplicationData is
/// $XDG_CONFIG_HOME, read at each call. The window tests need a display.</summary>
public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, and xUnit builds a new instance per
    /// test, so every test gets its own folder.
    /// </summary>
    private readonly string _home = Path.Combine(Path.GetTempPath(), "turntrace-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// This is a property, not a field, because a field initializer would run before the
    /// constructor sets XDG_CONFIG_HOME and so read the wrong PluginsFolder.
    /// </summary>
    private string Old => Path.Combine(Installer.PluginsFolder, "SweptPath.bundle");

    /// <summary>
    /// This must run before any Installer path is read, since the variable is process-wide and is
    /// read at each call.
    /// </summary>
    public SetupTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);

    public void Dispose()
    {
        // ToList copies the collection first, because disposing a form removes it from OpenForms
        // and would change the collection during enumeration.
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        if (Directory.Exists(_home)) Directory.Delete(_home, recursive: true);
    }

    /// <summary>
    /// The contents are written as given, so the tests can also pass a truncated document.
    /// </summary>
    private static void Installed(string packageContents)
    {
        Directory.CreateDirectory(Installer.Target);
        File.WriteAllText(Path.Combine(Installer.Target, "PackageContents.xml"), packageContents);
    }

    /// <summary>Runs the built exe as a user does; the child inherits XDG_CONFIG_HOME.</summary>
    private static int Exe(string args)
    {
        using Process p = Process.Start(new ProcessStartInfo("mono", $"\"{typeof(Installer).Assembly.Location}\" {args}") { UseShellExecute = false })!;
        // The exit code can only be read after the process has ended.
        p.WaitForExit();
        return p.ExitCode;
    }

    private static SetupForm Shown(bool startWithUninstall = false)
    {
        var form = new SetupForm(startWithUninstall);
        form.Show();
        // Pumps pending messages so the form's show-time work has run before the test reads its
        // controls.
        Application.DoEvents();
        return form;
    }

    /// <summary>
    /// A renamed field makes GetField return null, so the test fails here instead of checking the
    /// wrong control.
    /// </summary>
    private static T Field<T>(SetupForm form, string name) =>
        (T)typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>
    /// Looks the method up on the runtime type, which finds protected members such as OnLinkClicked
    /// and ProcessDialogKey.
    /// </summary>
    private static void Invoke(Control control, string method, params object[] args) =>
        control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, args);

    [Fact]
    public void QuietInstallsRemovesTheOldBundleAndUninstalls()
    {
        Directory.CreateDirectory(Old);
        Assert.Equal(0, Exe("/quiet"));
        Assert.Equal(Installer.PayloadVersion(), Installer.InstalledVersion());
        // A quiet install removes the old bundle without asking.
        Assert.False(Directory.Exists(Old));

        Assert.Equal(0, Exe("/u /quiet"));
        Assert.Empty(Directory.GetFileSystemEntries(Installer.PluginsFolder));
        // A second uninstall with nothing installed still exits 0, which also shows that the flags
        // are matched case-insensitively and that -q works like /quiet.
        Assert.Equal(0, Exe("/U -q"));
    }

    [Fact]
    public void WindowInstallsWhenNothingIsInstalled()
    {
        SetupForm form = Shown();
        Button install = Field<Button>(form, "_install");
        Assert.Contains("not installed yet", Field<Label>(form, "_status").Text);
        Assert.Equal("Install", install.Text);
        Assert.False(Field<Button>(form, "_uninstall").Enabled);

        install.PerformClick();

        Assert.Equal(Installer.PayloadVersion(), Installer.InstalledVersion());
        Assert.Equal("Reinstall", install.Text);
        Assert.True(Field<Button>(form, "_uninstall").Enabled);
    }

    [Fact]
    public void WindowUpdatesAnOlderVersionInPlace()
    {
        Installed("<ApplicationPackage AppVersion=\"0.9\" />");
        SetupForm form = Shown();
        Button install = Field<Button>(form, "_install");
        Assert.Equal("Update", install.Text);

        install.PerformClick();

        Assert.Equal(Installer.PayloadVersion(), Installer.InstalledVersion());
        // The update replaces the old install in place: only Target is left in the plugins folder.
        Assert.Equal(new[] { Installer.Target }, Directory.GetFileSystemEntries(Installer.PluginsFolder));
    }

    [Theory]
    [InlineData("<ApplicationPackage AppVersion=\"99.0\" />", "Reinstall", "installing goes back to")]
    [InlineData("<ApplicationPackage", "Update", "version unknown. This setup updates it.")]
    public void StatusNamesTheInstalledVersion(string packageContents, string label, string status)
    {
        Installed(packageContents);
        SetupForm form = Shown();
        Assert.Equal(label, Field<Button>(form, "_install").Text);
        Assert.Contains(status, Field<Label>(form, "_status").Text);
    }

    [Fact]
    public void CheckboxShowsOnlyWithTheOldBundleAndDecidesItsRemoval()
    {
        // With no old bundle on disk the checkbox stays hidden.
        Assert.False(Field<CheckBox>(Shown(), "_removeOld").Visible);

        Directory.CreateDirectory(Old);
        SetupForm form = Shown();
        CheckBox removeOld = Field<CheckBox>(form, "_removeOld");
        Assert.True(removeOld.Visible);
        // When the box is cleared, an install leaves the old bundle in place.
        removeOld.Checked = false;
        Field<Button>(form, "_install").PerformClick();
        Assert.True(Directory.Exists(Old));

        removeOld.Checked = true;
        Field<Button>(form, "_install").PerformClick();
        Assert.False(Directory.Exists(Old));
        // After removal the checkbox hides again, because the old bundle is gone.
        Assert.False(removeOld.Visible);
    }

    [Fact]
    public void WindowUninstallsFromTheButtonAndAtStart()
    {
        Installed("<ApplicationPackage AppVersion=\"1.0\" />");
        SetupForm form = Shown();
        Field<Button>(form, "_uninstall").PerformClick();
        Assert.False(Directory.Exists(Installer.Target));
        Assert.Contains("not installed yet", Field<Label>(form, "_status").Text);
        Assert.False(Field<Button>(form, "_uninstall").Enabled);

        Installed("<ApplicationPackage AppVersion=\"1.0\" />");
        // Starting with the uninstall flag removes the install without a click.
        Shown(startWithUninstall: true);
        Assert.False(Directory.Exists(Installer.Target));
    }

    [Fact]
    public void RefusesWhileAutoCadIsOpen()
    {
        // Started through a shell, as a user does: Mono knows its own children by the name it
        // launched, not by the acad that the stub becomes.
        string stub = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "acad");
        // bash starts the process in the background and echoes its pid with $!, which is the
        // single line read below.
        var start = new ProcessStartInfo("bash", $"-c '\"{stub}\" & echo $!'") { UseShellExecute = false, RedirectStandardOutput = true };
        using Process shell = Process.Start(start)!;
        int pid = int.Parse(shell.StandardOutput.ReadLine()!);
        try
        {
            WaitFor(open: true);
            // Exit code 2 marks the refusal, and the plugins folder is never created, so nothing
            // on disk is touched.
            Assert.Equal(2, Exe("/quiet"));
            Assert.False(Directory.Exists(Installer.PluginsFolder));

            SetupForm form = Shown();
            Field<Button>(form, "_install").PerformClick();
            Assert.False(Directory.Exists(Installer.Target));
            // The window's log names the first process that RunningAutoCad reports.
            Assert.Contains(Installer.RunningAutoCad()[0], Field<Label>(form, "_log").Text);
        }
        finally
        {
            // The process is killed by pid because the shell has already exited. Waiting until it
            // is gone keeps later tests from detecting it.
            Process.GetProcessById(pid).Kill();
            WaitFor(open: false);
        }
    }

    private static void WaitFor(bool open)
    {
        // Polls at most 200 times at 50 ms, about 10 seconds, and returns silently on timeout so
        // that the asserts report the failure.
        for (int i = 0; i < 200 && Installer.RunningAutoCad().Any() != open; i++) Thread.Sleep(50);
    }

    [Fact]
    public void StatusNamesAnAllUsersCopy()
    {
        // Under Mono the Program Files root is empty, so that machine-wide folder is relative.
        // A folder apart from the per-user one, so only the machine-wide check can find it.
        string cwd = Environment.CurrentDirectory, machine = Path.Combine(_home, "machine");
        Directory.CreateDirectory(Path.Combine(machine, "Autodesk", "ApplicationPlugins", Installer.BundleName));
        // The machine-wide folder is relative, so changing the working directory decides where it
        // resolves.
        Environment.CurrentDirectory = machine;
        try { Assert.Contains("another copy is installed for all users", Field<Label>(Shown(), "_status").Text); }
        finally { Environment.CurrentDirectory = cwd; }
    }

    [Fact]
    public void BylineLinkIgnoresAMissingBrowser()
    {
        // Searches the form's direct children and their children for the one LinkLabel. Single
        // throws if there is none or more than one.
        LinkLabel byline = Shown().Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<LinkLabel>().Single();
        // The test passes if no exception escapes the click, even when no browser can be opened.
        Invoke(byline, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(byline.Links[0]));
    }

    [Fact]
    public void CloseAndEscCloseTheWindow()
    {
        SetupForm form = Shown();
        Field<Button>(form, "_close").PerformClick();
        Assert.True(form.IsDisposed);

        form = Shown();
        // Esc goes through dialog-key handling, and the form must end up disposed just as with the
        // Close button.
        Invoke(form, "ProcessDialogKey", Keys.Escape);
        Assert.True(form.IsDisposed);
    }

    [Theory]
    [InlineData("1.10", "1.9")]
    [InlineData("0.1", "unknown")]
    public void CompareRanksVersionsNumerically(string newer, string older)
    {
        // 1.10 must rank above 1.9, which shows the parts are compared as numbers, not text, and
        // "unknown" ranks below any real version.
        Assert.True(Installer.Compare(newer, older) > 0);
        Assert.True(Installer.Compare(older, newer) < 0);
    }
}
