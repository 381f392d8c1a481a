using System.IO;

namespace ExpressGuard.Core.Config;

/// <summary>
/// Where ExpressGuard keeps its state. ProgramData so the service and the GUI
/// share one copy.
///
/// The EXPRESSGUARD_DATA environment variable, when set and non-empty, overrides
/// Root, and the license folder follows it.
/// </summary>
public static class Paths
{
    public static string Root
    {
        get
        {
            // An empty variable is treated like an unset one.
            string? dir = Environment.GetEnvironmentVariable("EXPRESSGUARD_DATA");
            return string.IsNullOrEmpty(dir)
                ? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "ExpressGuard",
                    "Data")
                : dir;
        }
    }

    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string CredentialFile => Path.Combine(Root, "credentials.dat");
    public static string StatusFile => Path.Combine(Root, "status.json");
    public static string AlertLogFile => Path.Combine(Root, "alerts.json");

    public static string NotificationsDir => Path.Combine(Root, "Notifications");
    public static string NotificationsFile => Path.Combine(NotificationsDir, "destinations.json");

    public static string LogDir => Path.Combine(Root, "Logs");

    public static string ManifestDir => Path.Combine(Root, "Manifests");
    public static string StagingDir => Path.Combine(Root, "Staging");
    /// <summary>
    /// Licensing state. Follows EXPRESSGUARD_DATA when it is set.
    /// </summary>
    public static string LicenseDir
    {
        get
        {
            string? dir = Environment.GetEnvironmentVariable("EXPRESSGUARD_DATA");
            // Same rule as Root, but License sits beside Data under ExpressGuard by default and
            // inside the override folder when set.
            return !string.IsNullOrEmpty(dir)
                ? Path.Combine(dir, "License")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "ExpressGuard", "License");
        }
    }
    public static string LicenseFile => Path.Combine(LicenseDir, "license.dat");

    /// <summary>
    /// Creates only these folders; NotificationsDir is not among them and must be created by its
    /// writer.
    /// </summary>
    public static void EnsureAll()
    {
        foreach (var dir in new[] { Root, LogDir, ManifestDir, StagingDir, LicenseDir })
            Directory.CreateDirectory(dir);
    }
}
