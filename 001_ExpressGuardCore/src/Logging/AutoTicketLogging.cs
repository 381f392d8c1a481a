using System.Reflection;
using Serilog;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Sinks.AutoTicket;

namespace ExpressGuard.Core.Logging;

/// <summary>
/// Optional error telemetry for ExpressGuard. Adds AutoTicket as a Serilog sink, so every
/// <c>Log.Error</c>/<c>Log.Fatal</c> submits a report.
///
/// There is no customer setting and no log file. The ingest key is embedded at build time
/// (AssemblyMetadata <see cref="KeyMetadataName"/>); nothing reads it from disk. With no key
/// embedded the sink is never added and ExpressGuard runs exactly as without it. Every key must
/// be an <c>at_</c> ingest key; a malformed one is ignored -- it can never enable reporting by
/// accident.
///
/// <see cref="AutoTicketSinkOptions.AppName"/>, AppVersion and Environment are pinned by the caller
/// and this class, not discovered from the machine.
/// </summary>
public static class AutoTicketLogging
{
    /// <summary>Name reserved for a developer-supplied ingest key; this build does not read it.</summary>
    public const string KeyEnvironmentVariable = "EXPRESSGUARD_AUTOTICKET_KEY";

    /// <summary>
    /// The name of the <c>AssemblyMetadata</c> entry that carries the embedded ingest key. With no
    /// key configured at build time the entry is absent and the assembly carries no key at all.
    /// </summary>
    public const string KeyMetadataName = "AutoTicketIngestKey";

    /// <summary>The single environment value every report is tagged with.</summary>
    public const string EnvironmentName = "customer";

    /// <summary>AutoTicket ingest-key prefix.</summary>
    internal const string KeyPrefix = "at_";

    /// <summary>
    /// Adds AutoTicket error telemetry to <paramref name="configuration"/>, or returns it
    /// unchanged when creation is off by design (no key) or fails for any reason.
    /// </summary>
    /// <param name="configuration">The Serilog configuration being built.</param>
    /// <param name="appName">The AutoTicket <c>AppName</c>.</param>
    /// <param name="appVersion">AutoTicket <c>AppVersion</c> (<c>major.minor.patch</c>).</param>
    public static LoggerConfiguration AddAutoTicket(
        this LoggerConfiguration configuration,
        string appName,
        string appVersion)
    {
        try
        {
            // The key override is always null in this build, so only the embedded key can turn the
            // sink on.
            return AddAutoTicket(configuration, appName, appVersion, EmbeddedKey(), TestKeyOverride(), null, out _);
        }
        catch (Exception ex)
        {
            // Never a startup failure: a logging-setup problem must not stop the engine from
            // protecting backups. Reported out-of-band, never through the logger being configured.
            Report(ex);
            // The same unchanged configuration is handed back, so the logger still builds without
            // the sink.
            return configuration;
        }
    }

    /// <summary>The overload with test seams; <paramref name="added"/> tells whether the sink was attached.</summary>
    /// <param name="embeddedKey">Test seam: overrides the assembly AssemblyMetadata.</param>
    /// <param name="environmentKey">Test seam: a key that takes precedence over <paramref name="embeddedKey"/>.</param>
    /// <param name="extraOptions">Test seam: applied after the defaults and the always-enforced policy.</param>
    /// <param name="added">Receives whether the AutoTicket sink was actually attached.</param>
    public static LoggerConfiguration AddAutoTicket(
        LoggerConfiguration configuration,
        string appName,
        string appVersion,
        string? embeddedKey,
        string? environmentKey,
        Action<AutoTicketSinkOptions>? extraOptions,
        out bool added)
    {
        added = false;
        try
        {
            var key = ResolveKey(embeddedKey, environmentKey);
            // When the key is missing or malformed, added stays false and the configuration is
            // untouched.
            if (key is null) return configuration; // no ingest key embedded/provided => no telemetry, by design

            configuration.WriteTo.AutoTicket(
                key,
                options =>
                {
                    options.AppName = appName;
                    options.AppVersion = appVersion;
                    // The environment is pinned to "customer". Only extraOptions, applied after
                    // it, can change it, and that is a test seam.
                    options.Environment = EnvironmentName;

                    // Reports never carry the log event's properties; this is pinned, not a
                    // customer setting.
                    options.IncludeProperties = false;
                    // Extra options run after the pinned policy, so a test can override
                    // IncludeProperties too.
                    extraOptions?.Invoke(options);
                },
                LogEventLevel.Error); // only errors and above are reported

            // Set only after the sink call returns. If that call throws, added stays false.
            added = true;
        }
        catch (Exception ex)
        {
            // Not logged through Serilog: the caller is still building `configuration`. SelfLog is
            // the out-of-pipeline channel for this.
            added = false;
            // The exception goes to SelfLog. Using Log here would write through a pipeline that
            // may not exist yet.
            Report(ex);
        }
        return configuration;
    }

    /// <summary>
    /// Test seam for a developer-supplied key. Always null in this build, so only the
    /// build-embedded key applies.
    /// </summary>
    public static string? TestKeyOverride() => null;

    /// <summary>
    /// Resolves the ingest key: the environment key first, then the build-embedded
    /// AssemblyMetadata. Null when neither is a usable AutoTicket key -- the sink is then skipped
    /// entirely.
    /// </summary>
    public static string? ResolveKey(string? embeddedKey, string? environmentKey) =>
        Normalize(environmentKey) ?? Normalize(embeddedKey);

    /// <summary>The trimmed key, or null when it is absent or malformed: prefix <c>at_</c>, more than 3 characters.</summary>
    public static string? Normalize(string? key)
    {
        // The key is trimmed before checking. " at_x " is accepted as "at_x". "at_" alone is 3
        // characters and is rejected.
        var trimmed = key?.Trim();
        return trimmed is null || trimmed.Length <= 3 || !trimmed.StartsWith(KeyPrefix, StringComparison.Ordinal)
            ? null
            : trimmed;
    }

    /// <summary>
    /// The running version, as <c>[major].[minor].[build]</c>. Falls back to
    /// <c>0.0.0</c> when the entry assembly carries no version.
    /// </summary>
    public static string CurrentVersion() =>
        Assembly.GetEntryAssembly()?.GetName().Version is { } v
            ? v.ToString(3) // major.minor.build -> <patch> per AutoTicket's grammar
            : "0.0.0";

    // -- Read straight from the AssemblyMetadata above, so there is no second copy of the key to
    //    drift; null when this build was produced with no key configured. --
    public static string? EmbeddedKey() =>
        Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, KeyMetadataName, StringComparison.Ordinal))?.Value;

    /// <summary>
    /// Reports a logging-setup problem out of band through Serilog's SelfLog, which is only
    /// surfaced when <c>SelfLog.Enable</c> has been called. Never throws.
    /// </summary>
    private static void Report(Exception ex)
    {
        try
        {
            // Only the exception type name is written, so no message text that might carry a key
            // reaches SelfLog.
            SelfLog.WriteLine("ExpressGuard: AutoTicket error reports are off ({0})", ex.GetType().Name);
        }
        catch
        {
        }
    }
}
