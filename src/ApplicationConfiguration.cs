namespace TurnTrace.Setup;

/// <summary>What the .NET 6+ SDK generates for a Windows Forms app; net48 has no generator.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
