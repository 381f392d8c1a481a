using ExpressGuard.Core.Config;

namespace ExpressGuard.Core.Engine;

/// <summary>
/// Skip is Ok too: a skipped job counts as no failure.
/// </summary>
public record JobResult(bool Ok, bool Skipped, string Message)
{
    public static JobResult Good(string m) => new(true, false, m);
    public static JobResult Failed(string m) => new(false, false, m);
    public static JobResult Skip(string m) => new(true, true, m);
}

/// <summary>Free: 1 database per source; paid: all.</summary>
public sealed class EngineOptions
{
    public const int FreeDatabaseLimit = 1;
    public Func<bool> IsPaid { get; init; } = () => false;
    public Func<DateTime> UtcNow { get; init; } = () => DateTime.UtcNow;
    public Func<DateTime>? LocalNow { get; init; }         // for the schedule: defaults to LOCAL clock; tests inject a fake clock
    /// <summary>
    /// Read through a delegate, so a passphrase stored after startup is picked up at the next call.
    /// </summary>
    public Func<string?> Passphrase { get; init; } = () => CredentialStore.TryGet("encryption", out _);
    public string? ManifestDir { get; init; }   // tests
    public string? StagingDir { get; init; }    // tests
    /// <summary>Pause between upload attempts, by attempt number.</summary>
    public Func<int, TimeSpan> RetryDelay { get; init; } = attempt => TimeSpan.FromSeconds(attempt == 1 ? 5 : 30);
    public int UploadAttempts { get; init; } = 3;
}
