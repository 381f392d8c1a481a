namespace ExpressGuard.Core.Engine;

/// <summary>An alert about one backup problem. The <paramref name="Key"/> identifies the problem: the same key twice is one event.</summary>
public sealed record AlertMessage(string Key, AlertSeverity Severity, string Subject, string Body);
