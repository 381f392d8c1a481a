/*
 * Holds the disclosure text shown to the user about what leaves the computer, and works out the
 * display version once, when the class is first used, from the assembly's own attributes.
 */
using System.Reflection;

namespace ExpressGuard.UI;

internal static class AppInfo
{
    /// <summary>
    /// The truthful data-disclosure line. Edit it only if what the client actually sends
    /// changes, and then as a decision, not as wording.
    /// </summary>
    public const string Disclosure =
        "What ExpressGuard sends off this computer: to the SOLMEVIO licensing server, when you start a trial, " +
        "activate a key, or about every 12 hours to confirm the license is still valid: the license key, " +
        "your email address (trial and activation), a hashed machine id, the product name and version. " +
        "When ExpressGuard itself fails, the error (its message and where in the program it happened, " +
        "with passwords, e-mail addresses and the Windows user name in file paths masked; the error text can still name a database ExpressGuard was backing up) " +
        "is sent to SOLMEVIO's AutoTicket service (error-reports.example) so the bug gets fixed; this is always on and cannot be switched off. " +
        "The update check asks SOLMEVIO's Ratchet service whether a newer version exists (the version number only); an " +
        "administrator's DisableUpdateChecks policy turns that off. " +
        "Nothing else leaves this computer: ExpressGuard talks only to your own SQL Server and to the " +
        "off-site destinations and alert services you set up yourself (a folder or share, SFTP, " +
        "S3-compatible or Azure storage, your own mail server, Teams, Slack, Discord or webhook addresses). " +
        "Your backups, settings, history and passwords stay on this computer or go only to those " +
        "destinations, and are never sent to SOLMEVIO or written to the error log.";

    /// <summary>The display version: assembly informational version minus the +sourcehash suffix.</summary>
    public static string Version { get; } = InfoVersion();

    private static string InfoVersion()
    {
        var info = typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // Split always returns at least one element, so [0] is safe even when there is no '+'.
        return (info ?? typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "?").Split('+')[0];
    }
}
