using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;


namespace TurnTrace.Setup;

/// <summary>The installing half of TurnTraceSetup. Everything here is per user:
/// an ordinary folder under the Windows profile, no administrator rights, applies to
/// every drawing the account opens.
///
/// The bundle travels inside this executable as a manifest resource - there is no
/// second file to ship, a drawing, or a folder to get wrong. Setup only unpacks it
/// and writes it into the target; AutoCAD finds the install from PackageContents.xml.</summary>
internal static class Installer
{
    /// <summary>
    /// Folder name AutoCAD's ApplicationPlugins scan expects; Target, MachineCopies and the staging
    /// path all derive from it.
    /// </summary>
    public const string BundleName = "TurnTrace.bundle";

    /// <summary>The per-user path every release before this one shipped under. Setup removes
    /// it when asked to: those releases are superseded and there is no sense keeping loading
    /// one beside this one.</summary>
    public static readonly string[] OldBundles = { "SweptPath.bundle" };

    /// <summary>
    /// Roaming AppData, so the install follows the Windows account and needs no administrator
    /// rights.
    /// </summary>
    public static string PluginsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "Autodesk", "ApplicationPlugins");

    public static string Target => Path.Combine(PluginsFolder, BundleName);

    /// <summary>Machine-wide ApplicationPlugins folders in use by another copy. AutoCAD loads any
    /// bundle it can see, so two copies at two versions both load.</summary>
    public static IEnumerable<string> MachineCopies()
    {
        // Only these two machine-wide roots are checked; a copy anywhere else goes unreported.
        foreach (Environment.SpecialFolder root in new[] { Environment.SpecialFolder.CommonApplicationData,
                                                           Environment.SpecialFolder.ProgramFiles })
        {
            string p = Path.Combine(Environment.GetFolderPath(root), "Autodesk", "ApplicationPlugins", BundleName);
            if (Directory.Exists(p)) yield return p;
        }
    }

    /// <summary>
    /// Null when the resource is missing; callers treat that as a damaged setup rather than an
    /// error.
    /// </summary>
    public static Stream? Payload() =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream("TurnTrace.bundle.zip");

    /// <summary>AppVersion from the PackageContents.xml inside the embedded bundle.</summary>
    public static string? PayloadVersion()
    {
        using Stream? s = Payload();
        if (s is null) return null;
        using var zip = new ZipArchive(s, ZipArchiveMode.Read);
        // Backslashes are normalised first, so a zip written with either separator matches.
        // "TurnTrace.bundle/PackageContents.xml" has one slash and qualifies;
        // "TurnTrace.bundle/Contents/PackageContents.xml" has two and does not.
        ZipArchiveEntry? entry = zip.Entries.FirstOrDefault(
            x => x.FullName.Replace('\\', '/').EndsWith("PackageContents.xml", StringComparison.OrdinalIgnoreCase)
              // Only the one at the bundle root; entries with a deeper path are not it.
              && x.FullName.Replace('\\', '/').Count(c => c == '/') <= 1);
        if (entry is null) return null;
        using Stream es = entry.Open();
        return VersionOf(XDocument.Load(es));
    }

    /// <summary>AppVersion from the install already on this user's profile, or null.</summary>
    public static string? InstalledVersion(string? bundle = null)
    {
        string xml = Path.Combine(bundle ?? Target, "PackageContents.xml");
        if (!File.Exists(xml)) return null;
        // A file that exists but has no AppVersion or will not parse still counts as installed, so
        // the form offers Uninstall and Reinstall instead of a fresh install.
        try { return VersionOf(XDocument.Load(xml)) ?? "unknown"; }
        catch (XmlException) { return "unknown"; }
    }

    private static string? VersionOf(XDocument doc) =>
        doc.Root?.Attribute("AppVersion")?.Value;

    /// <summary>
    /// Positive when a is newer. Unparsable strings become 0.0, so "unknown" sorts below any real
    /// version and the form offers "Update".
    /// </summary>
    public static int Compare(string a, string b) => ParseVersion(a).CompareTo(ParseVersion(b));

    /// <summary>
    /// Version compares numerically: 1.10 is newer than 1.9, unlike an ordinal string comparison.
    /// </summary>
    internal static Version ParseVersion(string s) => Version.TryParse(s, out Version? v) ? v : new Version(0, 0);

    /// <summary>Titles for AutoCAD and Autodesk Core Console processes that are open, empty if none are.
    /// A running process can hold the install's DLL and every script, so installing under it
    /// ends in the old bundle staying loaded and a broken install that says it worked. A
    /// drawing that is already open is the usual cause and easy to miss.</summary>
    public static string[] RunningAutoCad() =>
        Process.GetProcessesByName("acad").Concat(Process.GetProcessesByName("accoreconsole"))
            .Select(p => { try { return p.MainWindowTitle.Length > 0 ? p.MainWindowTitle : p.ProcessName; }
                           catch (InvalidOperationException) { return "AutoCAD"; } })
            .ToArray();

    /// <summary>Unpacks the embedded bundle into the per-user folder. Staged next to the
    /// destination and swapped in, so a failed copy leaves the previous install in place.</summary>
    public static void Install(bool removeOld, Action<string> log)
    {
        using Stream payload = Payload() ?? throw new InvalidOperationException(
            "This setup has no TurnTrace bundle inside it.");
        Directory.CreateDirectory(PluginsFolder);

        // Staged inside PluginsFolder so both later moves stay on one volume, where Directory.Move
        // works; the dot prefix and random eight hex digits keep it apart from any real bundle
        // name.
        string stage = Path.Combine(PluginsFolder, ".TurnTrace.setup-" + Guid.NewGuid().ToString("N")[0..8]);
        // Leftover from an interrupted earlier run is cleared below before reuse.
        string retiring = Target + ".previous";
        try
        {
            log("Unpacking...");
            using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
                zip.ExtractToDirectory(stage);

            // Normally the zip holds TurnTrace.bundle/PackageContents.xml; tolerate a zip
            // that holds the bundle folder's contents directly.
            string src = Directory.Exists(Path.Combine(stage, BundleName))
                ? Path.Combine(stage, BundleName) : stage;
            // Checked before anything on disk is touched, so a bad payload leaves the current
            // install untouched.
            if (!File.Exists(Path.Combine(src, "PackageContents.xml")))
                throw new InvalidDataException("The embedded bundle has no PackageContents.xml.");

            // Move the old install aside before the new one takes its place, restoring it if
            // that fails. Deleting first would leave the account without a working install
            // whenever the move then loses the race with whatever is holding the folder open.
            if (Directory.Exists(retiring)) Directory.Delete(retiring, recursive: true);
            if (Directory.Exists(Target))
            {
                log("Replacing the installed version...");
                Directory.Move(Target, retiring);
            }
            // If this move fails, the old install is put back, but only when nothing now occupies
            // Target; a partial move is left as it is and the exception still propagates.
            try { Directory.Move(src, Target); }
            catch
            {
                if (Directory.Exists(retiring) && !Directory.Exists(Target))
                    Directory.Move(retiring, Target);
                throw;
            }
            // Runs only after the new bundle is in place; if the delete throws, the new install
            // stays and the aside copy remains for the next run to clear.
            if (Directory.Exists(retiring)) Directory.Delete(retiring, recursive: true);

            // Runs only after a successful swap, so a failed install never removes the superseded
            // bundles.
            if (removeOld)
                foreach (string name in OldBundles)
                {
                    string p = Path.Combine(PluginsFolder, name);
                    if (Directory.Exists(p)) { Directory.Delete(p, recursive: true); log("Removed the old " + name + "."); }
                }
        }
        finally
        {
            // Runs on success and failure alike; after a successful swap stage may already be gone
            // or hold only the wrapper folder.
            if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true);
        }
    }

    /// <summary>The failures of Install and Uninstall that setup reports (exit code 1, or the log
    /// line) instead of crashing on.</summary>
    public static bool IsSetupError(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException;

    /// <summary>Deletes the bundle. Returns false when there was nothing this account installed.</summary>
    public static bool Uninstall()
    {
        // Only the per-user copy is removed; machine-wide copies and the old bundles stay.
        if (!Directory.Exists(Target)) return false;
        Directory.Delete(Target, recursive: true);
        return true;
    }
}
