/*
 * Mutable state records for one database's backups: the nullable UTC times and RestoreTestOk start
 * as null, every string starts empty rather than null, and Slots holds one SlotState per string
 * key.
 */
namespace ExpressGuard.Core.Engine;

public sealed class SlotState
{
    public int Attempts { get; set; }
    public DateTime LastAttemptUtc { get; set; }
    public string SlotKey { get; set; } = "";
}

public sealed class DbStatus
{
    public DateTime? LastFullOkUtc { get; set; }
    public DateTime? LastDiffOkUtc { get; set; }
    public DateTime? LastLogOkUtc { get; set; }
    public DateTime? LastAttemptUtc { get; set; }
    public DateTime? OffsiteCompleteUtc { get; set; }
    public DateTime? LastRestoreTestUtc { get; set; }
    public bool? RestoreTestOk { get; set; }
    public long LastFullBytes { get; set; }
    public string InstanceId { get; set; } = "";
    public string Database { get; set; } = "";
    public string LastResult { get; set; } = "";
    public string LastKind { get; set; } = "";
    public string LastError { get; set; } = "";
    public string LastOffsiteError { get; set; } = "";
    public string RestoreTestMessage { get; set; } = "";
    /// <summary>
    /// Starts as an empty dictionary, not null; nothing here keeps a SlotState's SlotKey equal to
    /// its dictionary key.
    /// </summary>
    public Dictionary<string, SlotState> Slots { get; set; } = new Dictionary<string, SlotState>();
}
