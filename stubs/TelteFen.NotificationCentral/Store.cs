// Stand-in for TelteFen.NotificationCentral.Local's store (see Model.cs): destinations, queued
// deliveries and the delivery log in one JSON file, secrets protected with DPAPI.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TelteFen.NotificationCentral.Local;

public enum LocalProtectionScope { CurrentUser, LocalMachine }

public sealed class DpapiSecretProtector(LocalProtectionScope scope, string appKey)
{
    private readonly byte[] _entropy = Encoding.UTF8.GetBytes("NotificationCentral." + appKey);
    private DataProtectionScope Scope => scope == LocalProtectionScope.LocalMachine ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;

    public string Protect(string secret) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), _entropy, Scope));

    public string Unprotect(string protectedSecret) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedSecret), _entropy, Scope));
}

public sealed class StoredDestination
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Tenant { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string ProtectedTarget { get; set; } = "";
    public string? ProtectedSigningSecret { get; set; }
    public string TargetHint { get; set; } = "";
    public List<string> EventTypes { get; set; } = new();
    public bool Enabled { get; set; } = true;
    public int ConsecutiveFailures { get; set; }
    public string? LastError { get; set; }
    public string? DisabledReason { get; set; }
    public DateTimeOffset? LastSuccessUtc { get; set; }
    public DateTimeOffset? LastFailureUtc { get; set; }
    public string? CreatedBy { get; set; }
}

public sealed class QueuedDelivery
{
    public Guid DestinationId { get; set; }
    public Guid EventId { get; set; }
    public EventRequest Event { get; set; } = new("", "", "", "");
    public int Attempts { get; set; }
}

public sealed class StoreData
{
    public List<StoredDestination> Destinations { get; set; } = new();
    public List<QueuedDelivery> Queue { get; set; } = new();
    public List<Client.DeliveryInfo> Deliveries { get; set; } = new();
}

public sealed class JsonFileLocalDestinationStore : IDisposable
{
    private const int KeptDeliveries = 500;
    private readonly string _path;

    public JsonFileLocalDestinationStore(string path, DpapiSecretProtector protector)
    {
        _path = path;
        Protector = protector;
        Data = File.Exists(path) ? JsonSerializer.Deserialize<StoreData>(File.ReadAllText(path)) ?? new() : new();
    }

    public DpapiSecretProtector Protector { get; }
    public StoreData Data { get; }

    /// <summary>Writes the store: a temporary file first, then moved over the old one.</summary>
    public Task FlushAsync()
    {
        if (Data.Deliveries.Count > KeptDeliveries) Data.Deliveries.RemoveRange(0, Data.Deliveries.Count - KeptDeliveries);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(Data, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, _path, overwrite: true);
        return Task.CompletedTask;
    }

    public void Dispose() { }
}
