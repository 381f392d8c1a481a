/*
 * Alert severities and the contract that each alert delivery channel implements.
 */
namespace ExpressGuard.Core.Engine;

public enum AlertSeverity { Problem, Recovered, Info }
public interface IAlertChannel
{
    string Name { get; }
    Task SendAsync(AlertMessage message, CancellationToken ct);
}
