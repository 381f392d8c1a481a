// Stand-in for SQL Server (Express Edition): the statements. It recognises exactly the statements that
// ExpressGuard's SqlHost sends and carries them out on a small state of its own, kept as JSON in its
// data folder: the databases with their files and the backup history (msdb). Backups are real files
// with a header, the database's content and a checksum.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

public sealed class DbFile
{
    public string Logical { get; set; } = "";
    public string Physical { get; set; } = "";
    public string Type { get; set; } = "D";
    /// <summary>Bytes, as a backup records them.</summary>
    public long Size { get; set; }
}

public sealed class Database
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Recovery { get; set; } = "FULL";
    public string State { get; set; } = "ONLINE";
    public List<DbFile> Files { get; set; } = new();
    /// <summary>The id of the newest full backup, the base of differentials; null before the first.</summary>
    public string? LastFullId { get; set; }
    public string? RestoredFrom { get; set; }
}

public sealed class HistoryRow
{
    public string Database { get; set; } = "";
    public string Type { get; set; } = "D";
    public DateTime FinishUtc { get; set; }
    public long Size { get; set; }
    public string Device { get; set; } = "";
}

public sealed class State
{
    public List<Database> Databases { get; set; } = new();
    public List<HistoryRow> History { get; set; } = new();
    public bool SystemIsSysadmin { get; set; }
}

/// <summary>What a backup file carries ahead of the content.</summary>
public sealed record BackupHeader(string Id, string Database, string Type, DateTime FinishUtc, string Recovery, string? BaseId, List<DbFile> Files);

public sealed class SqlEngine
{
    private const string Magic = "EGSQL BACKUP 1";
    private readonly object _lock = new();
    private readonly string _dir;
    private readonly State _state;
    public string ServerName { get; }
    private string StateFile => Path.Combine(_dir, "state.json");

    /// <param name="databases">User databases, each "Name" or "Name:SIMPLE" / "Name:BULK_LOGGED"; made when missing.</param>
    public SqlEngine(string dataDir, IEnumerable<string> databases, string serverName = "EGSQL")
    {
        _dir = Path.GetFullPath(dataDir);
        ServerName = serverName;
        Directory.CreateDirectory(_dir);
        _state = File.Exists(StateFile) ? JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile))! : new State();
        foreach (var (name, recovery) in new[] { ("master", "SIMPLE"), ("tempdb", "SIMPLE"), ("model", "FULL"), ("msdb", "SIMPLE") }
                     .Concat(databases.Select(d => d.Split(':')).Select(p => (p[0], p.Length > 1 ? p[1].ToUpperInvariant() : "FULL"))))
            if (Find(name) is null) Create(name, recovery);
        Save();
    }

    private Database? Find(string name) => _state.Databases.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private void Create(string name, string recovery)
    {
        int id = name switch { "master" => 1, "tempdb" => 2, "model" => 3, "msdb" => 4, _ => Math.Max(4, _state.Databases.Select(d => d.Id).DefaultIfEmpty(4).Max()) + 1 };
        var db = new Database
        {
            Id = id, Name = name, Recovery = recovery,
            Files = [new DbFile { Logical = name, Physical = Path.Combine(_dir, name + ".mdf") },
                     new DbFile { Logical = name + "_log", Physical = Path.Combine(_dir, name + "_log.ldf"), Type = "L" }],
        };
        // In this stub a new database starts with 64 rows of random text. SQL Server creates a new
        // database from model.
        var rows = Enumerable.Range(1, 64).Select(i => $"row {i}: {name} record {Guid.NewGuid():N}").ToList();
        File.WriteAllText(db.Files[0].Physical, DataFile(name, rows));
        File.WriteAllText(db.Files[1].Physical, "EGSQL LOG " + name + "\n");
        _state.Databases.Add(db);
    }

    /// <summary>A data file: its rows, then an index line that DBCC CHECKDB checks them against.</summary>
    public static string DataFile(string name, IReadOnlyList<string> rows) =>
        $"EGSQL DATA {name}\n{string.Join("\n", rows)}\nINDEX {rows.Count} {Hash(string.Join("\n", rows))}\n";

    private static string Hash(string text) => BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");

    private void Save()
    {
        File.WriteAllText(StateFile + ".tmp", JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true }));
        if (File.Exists(StateFile)) File.Delete(StateFile);
        File.Move(StateFile + ".tmp", StateFile);
    }

    private static readonly Regex Ident = new(@"\[((?:[^\]]|\]\])+)\]");
    private static readonly Regex Literal = new(@"N'((?:[^']|'')*)'");
    private static string Id(Match m) => m.Groups[1].Value.Replace("]]", "]");
    private static string Lit(Match m) => m.Groups[1].Value.Replace("''", "'");
    private static List<string> Lits(string sql) => Literal.Matches(sql).Cast<Match>().Select(Lit).ToList();

    public BatchResult Execute(string sql)
    {
        lock (_lock)
        {
            var sets = new List<ResultSet>();
            try
            {
                // Each call handles a single statement, recognised by its text. In this stub, any
                // statement not matched below fails with error 102, even valid T-SQL. SQL Server
                // runs any valid batch.
                var s = sql.Trim();
                // The answer is fixed text built from ServerName, whatever the rest of the SELECT
                // asks for. SQL Server evaluates the expression.
                if (s.StartsWith("SELECT CONCAT(@@SERVERNAME", StringComparison.OrdinalIgnoreCase))
                    sets.Add(new(["info"], "s", [[$"{ServerName} | Express Edition (64-bit) | 16.0.1000.6"]]));
                else if (s.Contains("FROM sys.databases d WHERE d.source_database_id IS NULL"))
                    sets.Add(new(["name", "recovery_model_desc", "state_desc", "size", "database_id"], "sssli",
                        _state.Databases.OrderBy(d => d.Name, StringComparer.Ordinal)
                            .Select(d => new object?[] { d.Name, d.Recovery, d.State, d.Files.Sum(f => Size(f.Physical)), d.Id }).ToList()));
                else if (Regex.IsMatch(s, @"^SELECT 1 FROM sys\.databases WHERE name = N'", RegexOptions.IgnoreCase))
                    sets.Add(new([""], "i", Find(Lits(s)[0]) is null ? [] : [[1]]));
                else if (Regex.Match(s, @"^BACKUP (DATABASE|LOG) (\[(?:[^\]]|\]\])+\]) TO DISK = (N'(?:[^']|'')*') WITH (.*)$", RegexOptions.Singleline) is { Success: true } b)
                    Backup(b.Groups[1].Value == "LOG", Id(Ident.Match(b.Groups[2].Value)), Lits(b.Groups[3].Value)[0], b.Groups[4].Value);
                else if (s.StartsWith("RESTORE VERIFYONLY FROM DISK = ", StringComparison.OrdinalIgnoreCase))
                    ReadBackup(Lits(s)[0], "VERIFY DATABASE");
                else if (s.StartsWith("RESTORE FILELISTONLY FROM DISK = ", StringComparison.OrdinalIgnoreCase))
                    sets.Add(FileList(ReadBackup(Lits(s)[0], "RESTORE FILELIST").Header));
                else if (Regex.Match(s, @"^RESTORE DATABASE (\[(?:[^\]]|\]\])+\]) FROM DISK = (N'(?:[^']|'')*') WITH (.*)$", RegexOptions.Singleline) is { Success: true } r)
                    Restore(Id(Ident.Match(r.Groups[1].Value)), Lits(r.Groups[2].Value)[0], r.Groups[3].Value);
                else if (Regex.Match(s, @"^DBCC CHECKDB \((\[(?:[^\]]|\]\])+\])\) WITH NO_INFOMSGS, ALL_ERRORMSGS$") is { Success: true } c)
                    CheckDb(Id(Ident.Match(c.Groups[1].Value)));
                else if (s.StartsWith("IF DB_ID(N'", StringComparison.Ordinal) && s.Contains("DROP DATABASE"))
                    Drop(Lits(s)[0]);
                else if (s.Contains("CREATE LOGIN [NT AUTHORITY\\SYSTEM] FROM WINDOWS") && s.Contains("ALTER SERVER ROLE [sysadmin] ADD MEMBER"))
                    _state.SystemIsSysadmin = true;
                else if (Regex.Match(s, @"^SELECT TOP \((\d+)\) bs\.type,.*FROM msdb\.dbo\.backupset bs.*WHERE bs\.database_name = (N'(?:[^']|'')*')", RegexOptions.Singleline) is { Success: true } h)
                    sets.Add(History(Lits(h.Groups[2].Value)[0], int.Parse(h.Groups[1].Value)));
                else
                    throw new SqlError(102, 15, "Incorrect syntax near '" + s.Split(' ')[0] + "'.");
                Save();
                return new BatchResult(sets, []);
            }
            catch (SqlError e) { return new BatchResult([], [e]); }
            catch (Failed f) { return new BatchResult([], f.Errors); }
        }
    }

    /// <summary>A statement's errors; a backup or restore adds SQL Server's "terminating abnormally" to its own.</summary>
    private sealed class Failed : Exception
    {
        public Failed(string statement, SqlError first) : this(first, new SqlError(3013, 16, statement + " is terminating abnormally.")) { }
        public Failed(params SqlError[] errors) : base(errors[0].Message) => Errors = [.. errors];
        public List<SqlError> Errors { get; }
    }

    private static long Size(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    private void Backup(bool log, string name, string path, string options)
    {
        string statement = log ? "BACKUP LOG" : "BACKUP DATABASE";
        // Only COMPRESSION and DIFFERENTIAL are looked at here. Other options such as INIT,
        // FORMAT, CHECKSUM and COPY_ONLY are ignored, though SQL Server honours them.
        var opts = options.Split(',').Select(o => o.Trim().ToUpperInvariant()).ToList();
        var db = Find(name) ?? throw new Failed(statement, new SqlError(911, 16, $"Database '{name}' does not exist. Make sure that the name is entered correctly."));
        if (opts.Contains("COMPRESSION"))
            throw new Failed(statement, new SqlError(1844, 16, $"{statement} WITH COMPRESSION is not supported on Express Edition (64-bit)."));
        if (db.Name == "tempdb") throw new Failed(statement, new SqlError(3147, 16, "Backup and restore operations are not allowed on database tempdb."));
        if (db.State != "ONLINE") throw new Failed(statement, new SqlError(954, 14, $"The database \"{db.Name}\" cannot be opened. It is acting as a mirror database or is being restored."));
        bool diff = opts.Contains("DIFFERENTIAL");
        if (log && db.Recovery == "SIMPLE")
            throw new Failed(statement, new SqlError(4208, 16, "The statement BACKUP LOG is not allowed while the recovery model is SIMPLE. Use BACKUP DATABASE or change the recovery model using ALTER DATABASE."));
        if (log && db.LastFullId is null)
            throw new Failed(statement, new SqlError(4214, 16, "BACKUP LOG cannot be performed because there is no current database backup."));
        if (diff && db.LastFullId is null)
            throw new Failed(statement, new SqlError(3035, 16, $"Cannot perform a differential backup for database \"{db.Name}\", because a current database backup does not exist. Perform a full database backup by reissuing BACKUP DATABASE, omitting the WITH DIFFERENTIAL option."));
        if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(path))))
            throw new Failed(statement, new SqlError(3201, 16, $"Cannot open backup device '{path}'. Operating system error 3(The system cannot find the path specified.)."));

        string type = log ? "L" : diff ? "I" : "D";
        var header = new BackupHeader(Guid.NewGuid().ToString("N"), db.Name, type, DateTime.UtcNow, db.Recovery, diff || log ? db.LastFullId : null,
            db.Files.Select(f => new DbFile { Logical = f.Logical, Physical = f.Physical, Type = f.Type, Size = Size(f.Physical) }).ToList());
        // Here a differential backup copies the whole data file, and a log backup copies the whole
        // log file. A SQL Server differential holds only the extents changed since its base.
        string content = File.ReadAllText(db.Files.First(f => f.Type == (log ? "L" : "D")).Physical);
        string body = Magic + "\n" + JsonSerializer.Serialize(header) + "\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(content)) + "\n";
        // The backup file is always overwritten here. SQL Server without INIT appends a new backup
        // set to existing media.
        try { File.WriteAllText(path, body + Hash(body) + "\n"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new Failed(statement, new SqlError(3201, 16, $"Cannot open backup device '{path}'. Operating system error 5(Access is denied.).")); }
        if (type == "D") db.LastFullId = header.Id;
        _state.History.Add(new HistoryRow { Database = db.Name, Type = type, FinishUtc = header.FinishUtc, Size = Size(path), Device = path });
    }

    /// <summary>Reads and checks a backup file: a missing file, another format or a changed byte fail.</summary>
    private static (BackupHeader Header, string Content) ReadBackup(string path, string statement)
    {
        if (!File.Exists(path))
            throw new Failed(statement, new SqlError(3201, 16, $"Cannot open backup device '{path}'. Operating system error 2(The system cannot find the file specified.)."));
        var lines = File.ReadAllText(path).Split('\n');
        var body = lines.Length >= 4 ? string.Join("\n", lines.Take(3)) + "\n" : "";
        if (lines.Length < 4 || lines[0] != Magic || Hash(body) != lines[3])
            throw new Failed(statement, new SqlError(3189, 16, "Damage to the backup set was detected."));
        return (JsonSerializer.Deserialize<BackupHeader>(lines[1])!, Encoding.UTF8.GetString(Convert.FromBase64String(lines[2])));
    }

    /// <summary>Size is numeric(20,0), as SQL Server gives it.</summary>
    private static ResultSet FileList(BackupHeader h) => new(["LogicalName", "PhysicalName", "Type", "Size"], "sssn",
        h.Files.Select(f => new object?[] { f.Logical, f.Physical, f.Type, f.Size }).ToList());

    private void Restore(string name, string path, string options)
    {
        const string statement = "RESTORE DATABASE";
        var (header, content) = ReadBackup(path, statement);
        var opts = options.Split(',').Select(o => o.Trim()).ToList();
        bool recovery = !opts.Contains("NORECOVERY", StringComparer.OrdinalIgnoreCase);
        var moves = Regex.Matches(options, @"MOVE (N'(?:[^']|'')*') TO (N'(?:[^']|'')*')").Cast<Match>()
            .ToDictionary(m => Lits(m.Groups[1].Value)[0], m => Lits(m.Groups[2].Value)[0], StringComparer.OrdinalIgnoreCase);
        var db = Find(name);
        // Log backups are refused here in every case. SQL Server can restore them onto a database
        // left in RESTORING.
        if (header.Type == "L")
            throw new Failed(statement, new SqlError(3117, 16, "The log or differential backup cannot be restored because no files are ready to rollforward."));
        if (header.Type == "I")
        {
            if (db is null || db.State != "RESTORING" || db.RestoredFrom != header.BaseId)
                throw new Failed(statement, new SqlError(3136, 16, "This differential backup cannot be restored because the database has not been restored to the correct earlier state."));
        }
        else
        {
            // REPLACE is not looked at here, so an existing database is never overwritten. SQL
            // Server overwrites it when WITH REPLACE is given.
            if (db is not null)
                throw new Failed(statement, new SqlError(1801, 16, $"Database '{name}' already exists. Choose a different database name."));
            var files = header.Files.Select(f => new DbFile { Logical = f.Logical, Type = f.Type, Physical = moves.TryGetValue(f.Logical, out var p) ? p : f.Physical }).ToList();
            foreach (var f in files)
            {
                var owner = _state.Databases.FirstOrDefault(d => d.Files.Any(x => x.Physical.Equals(f.Physical, StringComparison.OrdinalIgnoreCase)));
                if (owner is not null)
                    throw new Failed(statement, new SqlError(1834, 16, $"The file '{f.Physical}' cannot be overwritten.  It is being used by database '{owner.Name}'."));
                if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(f.Physical))))
                    throw new Failed(statement, new SqlError(5133, 16, $"Directory lookup for the file \"{f.Physical}\" failed with the operating system error 3(The system cannot find the path specified.)."));
            }
            db = new Database { Id = _state.Databases.Max(d => d.Id) + 1, Name = name, Recovery = header.Recovery, Files = files, RestoredFrom = header.Id };
            File.WriteAllText(files.First(f => f.Type == "L").Physical, "EGSQL LOG " + name + "\n");
            _state.Databases.Add(db);
        }
        File.WriteAllText(db.Files.First(f => f.Type == "D").Physical, content);
        db.State = recovery ? "ONLINE" : "RESTORING";
    }

    private void CheckDb(string name)
    {
        var db = Find(name) ?? throw new SqlError(2520, 16, $"Could not find database '{name}'. The database either does not exist, or was dropped before a statement tried to use it. Verify if the database exists by querying the sys.databases catalog view.");
        if (db.State != "ONLINE") throw new SqlError(922, 14, $"Database '{name}' is being recovered. Waiting until recovery is finished.");
        // The check here only compares the index line with a hash of the rows, and it reports
        // fixed text for a fixed table. SQL Server checks pages and allocation.
        var lines = File.ReadAllText(db.Files.First(f => f.Type == "D").Physical).TrimEnd('\n').Split('\n');
        var rows = lines.Skip(1).Take(Math.Max(0, lines.Length - 2)).ToList();
        var index = lines.Length >= 2 ? lines[lines.Length - 1] : "";
        if (!lines[0].StartsWith("EGSQL DATA ") || index != $"INDEX {rows.Count} {Hash(string.Join("\n", rows))}")
            throw new Failed(new SqlError(8951, 16, $"Table error: table 'records' (ID 581577110). Data row does not have a matching index row in the index 'PK_records' (ID 1). Database '{name}'."),
                new SqlError(8989, 16, $"CHECKDB found 0 allocation errors and 1 consistency errors in database '{name}'."));
    }

    private void Drop(string name)
    {
        if (Find(name) is not { } db) return;
        foreach (var f in db.Files) if (File.Exists(f.Physical)) File.Delete(f.Physical);
        _state.Databases.Remove(db);
    }

    /// <summary>
    /// Here checksums, damaged and copy_only are fixed to true, false and false. SQL Server's msdb
    /// records each backup's own values.
    /// </summary>
    private ResultSet History(string database, int take) => new(["type", "finish", "size", "checksums", "damaged", "copy_only", "device"], "sdlbbbs",
        _state.History.Where(h => h.Database.Equals(database, StringComparison.OrdinalIgnoreCase)).OrderByDescending(h => h.FinishUtc).Take(take)
            .Select(h => new object?[] { h.Type, h.FinishUtc, h.Size, true, false, false, h.Device }).ToList());
}
