using ExpressGuard.Core.Config;
using SOLMEVIO.Tools;

namespace ExpressGuard.Core.Licensing;

/// <summary>
/// ExpressGuard's license -- a thin front over SOLMEVIO.Tools.AppLicenseCore, the shared licensing
/// facade. It configures the core with the product's key, links, trial length, pinned public
/// keys and license file location, and forwards its state and operations.
/// </summary>
public static class AppLicense
{
    public const string ProductKey = "ExpressGuard";
    public const string PurchaseUrl = "https://www.torvovio.com/products_services";
    /// <summary>Length of the trial in days.</summary>
    public const int TrialDays = 7;
    public const string PrivacyUrl = "https://www.torvovio.com/privacy";
    public const string SupportUrl = "https://galrorex.com/d/solmevio";

    /// <summary>Public keys, by key id, that signed licenses are verified against.</summary>
    public static Dictionary<string, string> PinnedKeys { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["f1ffe278a237b5a9"] = "-----BEGIN PUBLIC KEY-----\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE2bha1Y7kmQpGr6jx/Txvkj49o2QC5CO/4WfuZKpa\n" +
            "imSZwW7SSMafFznW52s0piVAOoDiUvGwUiRGClsH3oFKhg==" +
            "\n-----END PUBLIC KEY-----",
    };

    /// <summary>
    /// LicenseFilePath is passed as a lambda, so the core picks up a later override rather than the
    /// path at startup.
    /// </summary>
    public static AppLicenseCore Core { get; } = new(new AppLicenseOptions
    {
        ProductKey = ProductKey,
        DisplayName = ProductKey,
        PurchaseUrl = PurchaseUrl,
        PrivacyUrl = PrivacyUrl,
        SupportUrl = SupportUrl,
        TrialDays = TrialDays,
        PinnedKeys = PinnedKeys,
        LicenseFilePath = () => LicenseFilePath,
    });

    /// <summary>Raised whenever the core reports a license change.</summary>
    public static event Action? LicenseChanged;
    /// <summary>
    /// This is a relay: the core's event is re-raised with no arguments. It is hooked when
    /// AppLicense is first touched.
    /// </summary>
    static AppLicense() => Core.LicenseChanged += (_, _) => LicenseChanged?.Invoke();

    /// <summary>Null or blank falls back to Paths.LicenseFile per call.</summary>
    public static string? LicenseFilePathOverride { get; set; }
    /// <summary>
    /// The override is read on every access, so setting it later takes effect. Whitespace counts as
    /// unset.
    /// </summary>
    public static string LicenseFilePath => string.IsNullOrWhiteSpace(LicenseFilePathOverride)
        ? Paths.LicenseFile
        : LicenseFilePathOverride!;

    // -- Thin delegates, so call sites stay
    // `AppLicense.IsPaidEdition`/`Status`/`Initialize()`/`RevalidateIfDueAsync()` rather than
    // reaching through `Core.`.

    public static bool IsPaidEdition => Core.IsAllowedToRun;
    /// <summary>The license status as reported by the shared core.</summary>
    public static LicenseStatus Status => Core.Status;

    /// <summary>Both hosts call this once at startup.</summary>
    public static void Initialize() => Core.Initialize();
    /// <summary>Runs the revalidation due check. Call from each host's main poll loop.</summary>
    public static Task RevalidateIfDueAsync() => Core.RevalidateIfDueAsync();

    public static Task<(bool Ok, string Message)> ActivateAsync(string licenseKey, string email, Action<string>? progress = null)
        => Core.ActivateAsync(licenseKey, email, progress);
    public static Task<(bool Ok, string Message)> ImportLicenseFileAsync(string path) => Core.ImportLicenseFileAsync(path);
    /// <summary>Starts a trial registered to <paramref name="email"/>.</summary>
    public static Task<(bool Ok, string Message)> StartTrialAsync(string email, Action<string>? progress = null) => Core.StartTrialAsync(email, progress);

    public static bool IsValidEmail(string email) => AppLicenseCore.IsValidEmail(email);

    /// <summary>One-line description of the current state, for the tray menu and logs.</summary>
    public static string StatusText() => Core.StatusText();
    /// <summary>Expiry heads-up for the tray menu; null when there is none.</summary>
    public static string? ExpiryWarning() => Core.ExpiryWarning();
}
