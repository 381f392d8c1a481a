/*
 * Declares the SQL Server operations the engine needs: server info, listing databases, backup,
 * verify, restore, consistency check, drop and backup history. It also declares a factory that
 * builds one host from an instance's configuration. Hosts are async-disposable.
 */
namespace ExpressGuard.Core.Engine;

/// <summary>
/// The one place that knows how to talk to SQL Server.
/// </summary>
public interface ISqlHost : IAsyncDisposable
{
    Task<string> ServerInfoAsync(CancellationToken ct);
    Task<IReadOnlyList<DatabaseInfo>> ListDatabasesAsync(CancellationToken ct);

    Task<bool> BackupAsync(string database, BackupKind kind, string path, bool compression, CancellationToken ct);

    Task VerifyAsync(string path, CancellationToken ct);

    Task<IReadOnlyList<BackupFileInfo>> FileListAsync(string path, CancellationToken ct);

    Task<bool> DatabaseExistsAsync(string name, CancellationToken ct);

    Task RestoreAsync(string name, string path, IReadOnlyDictionary<string, string> moves,
        bool recovery, bool isDiff, CancellationToken ct);

    Task<IReadOnlyList<string>> CheckDbAsync(string name, CancellationToken ct);

    Task DropDatabaseAsync(string name, CancellationToken ct);

    Task<IReadOnlyList<BackupSetInfo>> BackupHistoryAsync(string database, int take, CancellationToken ct);
}

public interface ISqlHostFactory
{
    /// <summary>
    /// The returned host is IAsyncDisposable, so the caller owns it and disposes it when done.
    /// </summary>
    ISqlHost Create(Config.InstanceConfig instance);
}
