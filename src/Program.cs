// TurnTrace installer.
//
// The bundle travels inside the executable as a manifest resource (TurnTrace.bundle.zip),
// so there is no second file to ship and nothing to read from a drawing or a network
// location. Per user, no administrator rights, applies to every drawing the account opens.
//
//   double-click      install (updates an older version in place)
//   /uninstall  /u    remove (also a button)
//   /quiet  /s  -q    no window; AutoCAD-closed check still applies

using System.IO.Compression;

namespace TurnTrace.Setup;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Switches can appear in any order and case; anything unrecognised is ignored.
        bool quiet = args.Any(a => a.Equals("/quiet", StringComparison.OrdinalIgnoreCase)
                                || a.Equals("/s", StringComparison.OrdinalIgnoreCase)
                                || a.Equals("-q", StringComparison.OrdinalIgnoreCase));
        bool uninstall = args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)
                                    || a.Equals("/u", StringComparison.OrdinalIgnoreCase));

        // Exit codes: 0 done, 1 file or payload error, 2 AutoCAD or Core Console still running. A
        // quiet uninstall with nothing installed also returns 0.
        if (quiet)
        {
            // Close AutoCAD before installing under it: a running DLL is locked and the
            // scripts are only read at load, so installing under it half-works.
            if (Installer.RunningAutoCad().Length > 0) return 2;
            try
            {
                // Quiet installs always remove the old bundles, since there is no checkbox to ask.
                if (uninstall) Installer.Uninstall(); else Installer.Install(removeOld: true, log: _ => { });
                return 0;
            }
            catch (Exception ex) when (Installer.IsSetupError(ex)) { return 1; }
        }

        // The window opens only when the quiet switch is absent; its exit code is always 0
        // whatever the outcome.
        ApplicationConfiguration.Initialize();
        Application.Run(new SetupForm(startWithUninstall: uninstall));
        return 0;
    }
}
