// Stand-in for SOLMEVIO.Tools' licensing core (AppLicenseCore, AppLicenseOptions, LicenseStatus), the
// maker's library and its licence server, neither of which can be had here. It is always the free
// edition: no trial, activation or licence file ever succeeds, because the licence server refuses and
// no licence file can be verified here. Only the checks made before asking the server are real.
using System.Net.Mail;

namespace SOLMEVIO.Tools;

public enum LicenseStatus { Free, Trial, Licensed, Expired }

public sealed class AppLicenseOptions
{
    public string ProductKey { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PurchaseUrl { get; set; } = "";
    public string PrivacyUrl { get; set; } = "";
    public string SupportUrl { get; set; } = "";
    public int TrialDays { get; set; }
    public IReadOnlyDictionary<string, string> PinnedKeys { get; set; } = new Dictionary<string, string>();
    public Func<string> LicenseFilePath { get; set; } = () => "";
}

public sealed class AppLicenseCore(AppLicenseOptions options)
{
    private const string ServerRefused = "The licence server could not be reached or refused the request; nothing was changed.";

    public event EventHandler? LicenseChanged;

    public LicenseStatus Status => LicenseStatus.Free;
    public bool IsAllowedToRun => false;

    public void Initialize() { }

    public Task RevalidateIfDueAsync() => Task.CompletedTask;

    public static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email) || email.Trim() != email) return false;
        try { return new MailAddress(email).Address == email && email.IndexOf('.', email.IndexOf('@')) > 0; }
        catch (FormatException) { return false; }
    }

    public Task<(bool Ok, string Message)> StartTrialAsync(string email, Action<string>? progress = null) =>
        Task.FromResult(IsValidEmail(email) ? Refused(progress) : (false, "Enter a valid e-mail address."));

    public Task<(bool Ok, string Message)> ActivateAsync(string licenseKey, string email, Action<string>? progress = null) =>
        Task.FromResult(string.IsNullOrWhiteSpace(licenseKey) ? (false, "Enter the licence key.")
            : !IsValidEmail(email) ? (false, "Enter a valid e-mail address.")
            : Refused(progress));

    public Task<(bool Ok, string Message)> ImportLicenseFileAsync(string path) =>
        Task.FromResult(File.Exists(path)
            ? (false, "The licence file could not be verified for " + options.DisplayName + ".")
            : (false, "The licence file was not found: " + path));

    private (bool, string) Refused(Action<string>? progress)
    {
        progress?.Invoke("Contacting the licence server...");
        return (false, ServerRefused);
    }

    public string StatusText() => options.DisplayName + ": free edition";

    public string? ExpiryWarning() => null;
}
