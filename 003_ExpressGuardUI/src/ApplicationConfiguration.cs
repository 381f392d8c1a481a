namespace ExpressGuard.UI;

/// <summary>What the .NET 6+ WinForms SDK generates and net48 lacks: the application-wide settings made before any form.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
