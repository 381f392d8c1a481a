using System.Data;
using System.Data.SqlClient;
using ExpressGuard.Core.Config;

namespace ExpressGuard.Core.Engine;

public sealed record DatabaseInfo(string Name, string RecoveryModel, string State, long SizeBytes, bool IsSystem)
{
    /// <summary>
    /// Only SIMPLE counts as not full, so BULK_LOGGED also reports true here.
    /// </summary>
    public bool IsFullRecovery => !RecoveryModel.Equals("SIMPLE", StringComparison.OrdinalIgnoreCase);
    public bool IsOnline => State.Equals("ONLINE", StringComparison.OrdinalIgnoreCase);
}

public sealed record BackupFileInfo(string LogicalName, string PhysicalName, string Type, long SizeBytes);

public sealed class SqlHostException : Exception
{
    public SqlHostException(string message, int number = 0, Exception? inner = null) : base(message, inner) { Number = number; }
    public int Number { get; }
}

public sealed class SqlHostFactory : ISqlHostFactory
{
    public ISqlHost Create(InstanceConfig instance)
    {
        string? password = null;
        if (instance.Auth == SqlAuthMode.SqlLogin)
        {
            // The credential is keyed by instance Id, not server name, so two instances on the
            // same server keep separate passwords.
            password = CredentialStore.TryGet("sql:" + instance.Id, out var why);
            if (password is null) throw new SqlHostException($"The SQL login password for {instance.Server} is not available. {why}");
        }
        return new SqlHost(instance, password);
    }
}

/// <summary>Talks to one SQL Server instance. Connects to master.</summary>
/// <remarks>
/// Why SqlClient instead of sqlcmd: we need PRINT output, row counts, and structured errors back as data,
/// and we keep one connection per instance. Passwords never land in SQLCMD command
/// lines (visible in process listings) and never in SQL statements (they would end up in server traces).
/// </remarks>
public sealed class SqlHost : ISqlHost, IAsyncDisposable
{
    /// <summary>All ExpressGuard scratch databases carry this prefix.</summary>
    public const string ScratchPrefix = "EG_RT_";

    private readonly SqlConnection _conn;

    public SqlHost(InstanceConfig instance, string? password = null)
    {
        var csb = new SqlConnectionStringBuilder
        {
            DataSource = instance.Server,
            InitialCatalog = "master",
            ApplicationName = "ExpressGuard",
            TrustServerCertificate = true, // LocalDB / self-signed certs are the norm on a small-office SQL box
            ConnectTimeout = 15,
        };
        // With integrated security the password is ignored; a SQL login with no stored password
        // still connects with an empty one.
        if (instance.Auth == SqlAuthMode.Windows) csb.IntegratedSecurity = true;
        else { csb.UserID = instance.User; csb.Password = password ?? ""; }
        _conn = new SqlConnection(csb.ConnectionString);
    }

    /// <summary>Bracket-quote an identifier. Identifiers are NEVER concatenated raw.</summary>
    public static string Q(string identifier) => "[" + identifier.Replace("]", "]]") + "]";

    /// <summary>N'...' string literal with embedded quotes doubled.</summary>
    public static string S(string text) => "N'" + text.Replace("'", "''") + "'";

    private async Task OpenAsync(CancellationToken ct)
    {
        // One connection is reused for every call on this host, so callers must not run commands
        // on it concurrently.
        if (_conn.State == ConnectionState.Open) return;
        try { await _conn.OpenAsync(ct); }
        catch (SqlException ex) { throw new SqlHostException("Cannot connect to SQL Server: " + ex.Message, ex.Number, ex); }
    }

    private async Task<T> RunAsync<T>(Func<SqlCommand, Task<T>> body, string sql, CancellationToken ct)
    {
        await OpenAsync(ct);
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        // Zero means no client-side timeout; cancellation through the token is then the only way
        // to stop a long statement.
        cmd.CommandTimeout = 0; // backups can legitimately run for hours
        try { return await body(cmd); }
        catch (SqlException ex) { throw new SqlHostException(ex.Message, ex.Number, ex); }
    }

    public Task<string> ServerInfoAsync(CancellationToken ct) => RunAsync(async c =>
        Convert.ToString(await c.ExecuteScalarAsync(ct)) ?? "",
        "SELECT CONCAT(@@SERVERNAME, ' | ', CONVERT(nvarchar(128), SERVERPROPERTY('Edition')), ' | ', CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion')))", ct);

    public Task<IReadOnlyList<DatabaseInfo>> ListDatabasesAsync(CancellationToken ct) => RunAsync<IReadOnlyList<DatabaseInfo>>(async c =>
    {
        var list = new List<DatabaseInfo>();
        using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new DatabaseInfo(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt64(3), r.GetInt32(4) <= 4 || r.GetString(0) == "distribution"));
        return list;
    }, """
              SELECT d.name, d.recovery_model_desc, d.state_desc, CAST(ISNULL((SELECT SUM(CAST(size AS bigint)) * 8192 FROM sys.master_files f WHERE f.database_id = d.database_id), 0) AS bigint), d.database_id
              FROM sys.databases d WHERE d.source_database_id IS NULL ORDER BY d.name
              """, ct);

    /// <summary>
    /// Runs BACKUP and reports whether the server honoured COMPRESSION.
    /// When the server refuses COMPRESSION, that is NOT a failure; the backup is taken again without it,
    /// and the caller learns from the boolean whether the backup is compressed.
    /// </summary>
    public async Task<bool> BackupAsync(string database, BackupKind kind, string path, bool compression, CancellationToken ct)
    {
        string Sql(bool comp)
        {
            var kindWord = kind == BackupKind.Log ? "LOG" : "DATABASE";
            // INIT overwrites any backup sets already in the file at path instead of appending to
            // them.
            var options = new List<string> { "CHECKSUM", "INIT" };
            // DIFFERENTIAL goes first, giving for example "WITH DIFFERENTIAL, CHECKSUM, INIT,
            // COMPRESSION".
            if (kind == BackupKind.Diff) options.Insert(0, "DIFFERENTIAL");
            if (comp) options.Add("COMPRESSION");
            return $"BACKUP {kindWord} {Q(database)} TO DISK = {S(path)} WITH {string.Join(", ", options)}";
        }
        try
        {
            await RunAsync(async c => await c.ExecuteNonQueryAsync(ct), Sql(compression), ct);
            // Reaching this line means the server accepted the option as requested.
            return compression;
        }
        catch (SqlHostException ex) when (compression && IsCompressionRefused(ex))
        {
            // The server refused COMPRESSION; remove anything half-written before retrying uncompressed.
            TryDelete(path);
            // A failure in the uncompressed retry propagates to the caller as a normal backup
            // failure.
            await RunAsync(async c => await c.ExecuteNonQueryAsync(ct), Sql(false), ct);
            return false;
        }
    }

    /// <summary>True when SQL Server refused the COMPRESSION option ITSELF (errors 1844, 1845, 3250 or a "COMPRESSION ... not supported" message).
    /// Anything else (full disk, missing file...) must NOT be retried uncompressed.</summary>
    public static bool IsCompressionRefused(SqlHostException ex)
    {
        var n = ex.Number;
        return n == 1844 || n == 1845 || n == 3250
            || (ex.Message.Contains("COMPRESSION", StringComparison.OrdinalIgnoreCase)
                && ex.Message.Contains("not supported", StringComparison.OrdinalIgnoreCase));
    }

    private static void TryDelete(string path)
    {
        // A file that is locked or not accessible is left in place; INIT on the retry overwrites
        // it.
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public Task VerifyAsync(string path, CancellationToken ct) =>
        RunAsync(async c => await c.ExecuteNonQueryAsync(ct), $"RESTORE VERIFYONLY FROM DISK = {S(path)} WITH CHECKSUM", ct);

    /// <summary>RESTORE FILELISTONLY returns one row per data/log/filestream file inside the backup. Needed to drive a restore test without guessing file names.</summary>
    public Task<IReadOnlyList<BackupFileInfo>> FileListAsync(string path, CancellationToken ct) => RunAsync<IReadOnlyList<BackupFileInfo>>(async c =>
    {
        var list = new List<BackupFileInfo>();
        using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            list.Add(new BackupFileInfo(
                r.GetString(r.GetOrdinal("LogicalName")),
                r.GetString(r.GetOrdinal("PhysicalName")),
                r.GetString(r.GetOrdinal("Type")),
                (long)r.GetDecimal(r.GetOrdinal("Size"))));   // numeric(20,0)
        }
        return list;
    }, $"RESTORE FILELISTONLY FROM DISK = {S(path)}", ct);

    public Task<bool> DatabaseExistsAsync(string name, CancellationToken ct) => RunAsync(async c =>
        await c.ExecuteScalarAsync(ct) is not null, $"SELECT 1 FROM sys.databases WHERE name = {S(name)}", ct);

    public Task RestoreAsync(string name, string path, IReadOnlyDictionary<string, string> moves, bool recovery, bool isDiff, CancellationToken ct)
    {
        // Hard guarantee: ExpressGuard restores ONLY into databases it owns. Production is never a restore target.
        if (!name.StartsWith(ScratchPrefix, StringComparison.Ordinal))
            throw new InvalidOperationException("ExpressGuard only restores into its own scratch databases (" + ScratchPrefix + "...).");
        var options = new List<string> { "CHECKSUM", recovery ? "RECOVERY" : "NORECOVERY" };
        // MOVE is only added for a full restore; the differential applies to files already placed
        // by the earlier full restore.
        if (!isDiff) foreach (var (logical, dest) in moves) options.Add($"MOVE {S(logical)} TO {S(dest)}");
        return RunAsync(async c => await c.ExecuteNonQueryAsync(ct),
            $"RESTORE DATABASE {Q(name)} FROM DISK = {S(path)} WITH {string.Join(", ", options)}", ct);
    }

    public Task<IReadOnlyList<string>> CheckDbAsync(string name, CancellationToken ct) => RunAsync<IReadOnlyList<string>>(async c =>
    {
        var errors = new List<string>();
        SqlInfoMessageEventHandler? handler = null;
        try
        {
            // Severity above 10 marks a real error; lower classes are informational and are
            // ignored.
            handler = (_, e) => { foreach (SqlError se in e.Errors) if (se.Class > 10) errors.Add(se.Message); };
            // The handler sits on the shared connection and is removed in finally so later
            // commands do not feed this list.
            _conn.InfoMessage += handler;
            await c.ExecuteNonQueryAsync(ct);
        }
        catch (SqlException ex) { errors.AddRange(ex.Errors.Cast<SqlError>().Select(x => x.Message)); }
        finally { if (handler is not null) _conn.InfoMessage -= handler; }
        return errors;
    }, $"DBCC CHECKDB ({Q(name)}) WITH NO_INFOMSGS, ALL_ERRORMSGS", ct);

    public Task<IReadOnlyList<BackupSetInfo>> BackupHistoryAsync(string database, int take, CancellationToken ct) => RunAsync<IReadOnlyList<BackupSetInfo>>(async c =>
    {
        var list = new List<BackupSetInfo>();
        using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new BackupSetInfo(database, r.IsDBNull(0) ? "" : r.GetString(0),
                DateTime.SpecifyKind(r.GetDateTime(1), DateTimeKind.Utc), r.GetInt64(2), r.GetBoolean(3), r.GetBoolean(4), r.GetBoolean(5),
                r.IsDBNull(6) ? "" : r.GetString(6)));
        return list;
    }, $"""
              SELECT TOP ({Math.Clamp(take, 1, 500)}) bs.type,
                     DATEADD(minute, DATEDIFF(minute, GETDATE(), GETUTCDATE()), bs.backup_finish_date),
                     CAST(ISNULL(bs.backup_size, 0) AS bigint), CAST(ISNULL(bs.has_backup_checksums, 0) AS bit), CAST(ISNULL(bs.is_damaged, 0) AS bit), CAST(ISNULL(bs.is_copy_only, 0) AS bit),
                     ISNULL(bmf.physical_device_name, N'')
              FROM msdb.dbo.backupset bs
              LEFT JOIN msdb.dbo.backupmediafamily bmf ON bmf.media_set_id = bs.media_set_id AND bmf.family_sequence_number = 1
              WHERE bs.database_name = {S(database)} AND bs.type IN ('D', 'I', 'L') AND bs.backup_finish_date IS NOT NULL
              ORDER BY bs.backup_finish_date DESC
              """, ct);

    public Task DropDatabaseAsync(string name, CancellationToken ct)
    {
        // Same guarantee as restore: only our own throwaway databases ever get dropped.
        if (!name.StartsWith(ScratchPrefix, StringComparison.Ordinal))
            throw new InvalidOperationException("ExpressGuard only drops its own scratch databases (" + ScratchPrefix + "...).");
        return RunAsync(async c => await c.ExecuteNonQueryAsync(ct),
            $"IF DB_ID({S(name)}) IS NOT NULL BEGIN IF (SELECT state FROM sys.databases WHERE name = {S(name)}) <> 1 ALTER DATABASE {Q(name)} SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE {Q(name)}; END", ct);
    }

    /// <summary>Gives NT AUTHORITY\SYSTEM membership of the sysadmin fixed server role, so the LocalSystem service can back up databases it does not own.
    /// Idempotent: creates the login only when absent and adds membership only when not already present.
    /// Requires the caller to already be sysadmin.</summary>
    public Task GrantSystemAccountAsync(CancellationToken ct = default) => RunAsync(async c => await c.ExecuteNonQueryAsync(ct),
        """
        IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = N'NT AUTHORITY\SYSTEM') CREATE LOGIN [NT AUTHORITY\SYSTEM] FROM WINDOWS;
        IF IS_SRVROLEMEMBER(N'sysadmin', N'NT AUTHORITY\SYSTEM') = 0 ALTER SERVER ROLE [sysadmin] ADD MEMBER [NT AUTHORITY\SYSTEM];
        """, ct);

    public ValueTask DisposeAsync() { _conn.Dispose(); return default; }
}
