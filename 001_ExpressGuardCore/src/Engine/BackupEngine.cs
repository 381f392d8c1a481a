using ExpressGuard.Core.Config;
using ExpressGuard.Core.Destinations;
using Serilog;

namespace ExpressGuard.Core.Engine;

/// <summary>
/// One pass of scheduling and backing up (design/engine-design.md).
///
/// Tests build this engine directly with a fake SQL host, a fake destination factory
/// and a temporary folder for manifests, and drive it with a clock; the host wires the
/// real ones.
/// </summary>
public sealed partial class BackupEngine
{
    private readonly AppSettings _settings;
    private readonly RunStatus _status;
    private readonly ISqlHostFactory _sql;
    private readonly IDestinationFactory _dests;
    private readonly AlertService _alerts;
    private readonly EngineOptions _options;

    /// <summary>Build an engine over settings, the run status, and the seams: how to
    /// talk to SQL, the destination factory, the alert service, and the options.</summary>
    public BackupEngine(AppSettings settings, RunStatus status, ISqlHostFactory sql,
        IDestinationFactory dests, AlertService alerts, EngineOptions options)
    { _settings = settings; _status = status; _sql = sql; _dests = dests; _alerts = alerts;
      _options = options; }

    private BackupPlan Plan => _settings.Plan;
    private bool Paid => _options.IsPaid();
    private DateTime UtcNow => _options.UtcNow();
    /// <summary>
    /// A supplied local clock wins; otherwise local time is derived from the UTC clock so tests can
    /// drive both with one clock.
    /// </summary>
    private DateTime LocalNow => _options.LocalNow?.Invoke() ?? UtcNow.ToLocalTime();

    private IEnumerable<DestinationConfig> ActiveDestinations =>
        Paid ? _settings.Destinations.Where(d => d.Enabled) : Array.Empty<DestinationConfig>();

    public event Action<string>? Progress;

    private void Say(string m) { Log.Information("{Message}", m); Progress?.Invoke(m); }

    // ------------------------------------------------------------------ selection

    /// <summary>
    /// The databases ExpressGuard backs up on one instance, under the active edition
    /// (design/editions.md). Free: the first user database by name, user databases
    /// only - system databases are never chosen by the free edition, including when the
    /// instance asks for all user databases. `IncludeSystemDatabases` means the extra
    /// (master, model, msdb) only (design/instances.md).
    /// </summary>
    public IReadOnlyList<DatabaseInfo> SelectDatabases(InstanceConfig instance, IReadOnlyList<DatabaseInfo> all)
    {
        // tempdb and offline databases are never chosen, whatever the instance lists.
        IEnumerable<DatabaseInfo> online = all
            .Where(d => d.IsOnline && !d.Name.Equals("tempdb", StringComparison.OrdinalIgnoreCase))
            .Where(d => !instance.Exclude.Contains(d.Name, StringComparer.OrdinalIgnoreCase));

        IEnumerable<DatabaseInfo> user = online.Where(d => !d.IsSystem);

        // With AllUserDatabases off, names in Databases that are offline, excluded or system are
        // silently dropped.
        var chosen = (instance.AllUserDatabases ? user : user.Where(d => instance.Databases.Contains(d.Name, StringComparer.OrdinalIgnoreCase)))
            .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();

        // Free edition: only the first user database by name, and system databases are never
        // added. E.g. user databases B, a, C give "a".
        if (!Paid) return chosen.Take(1).ToList();

        // System databases come after user ones, each group sorted by name without case.
        if (instance.IncludeSystemDatabases)
            chosen.AddRange(online.Where(d => d.IsSystem).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase));
        return chosen;
    }

    /// <summary>How many user databases the free edition leaves out (for the screen).</summary>
    public static int FreeEditionLeftOut(int userDatabases) =>
        Math.Max(0, userDatabases - 1);

    // ------------------------------------------------------------------ run one pass

    /// <summary>
    /// Run whatever is due at the configured clock against every instance, for each
    /// database in scope. A failed full backup skips the rest of that database's jobs;
    /// each database is then checked for a missed backup.
    /// </summary>
    public async Task<IReadOnlyList<(string Database, JobKind Job, JobResult Result)>> RunDueAsync(CancellationToken ct)
    {
        var results = new List<(string, JobKind, JobResult)>();

        foreach (InstanceConfig inst in _settings.Instances)
        {
            ct.ThrowIfCancellationRequested();
            ISqlHost? host = null;
            IReadOnlyList<DatabaseInfo> all;
            try
            {
                host = _sql.Create(inst);
                all = await host.ListDatabasesAsync(ct);
                // Resolved on every successful connection, so an earlier connection alert clears
                // by itself.
                await _alerts.ResolveAsync("instance:" + inst.Id,
                    "SQL Server " + inst.Server + " is reachable again",
                    "ExpressGuard can connect to " + inst.Server + " again.", ct);
            }
            catch (SqlHostException e)
            {
                Log.Warning("Cannot use SQL Server {Server}: {Reason}", inst.Server, e.Message);
                await _alerts.RaiseAsync(new AlertMessage("instance:" + inst.Id, AlertSeverity.Problem,
                    "Cannot connect to SQL Server " + inst.Server, e.Message), ct);
                // The host may have been created before listing failed; dispose it here because
                // the await using below is skipped.
                if (host != null) await host.DisposeAsync();
                continue;
            }
            catch when (host != null)
            {
                // Any other failure (a cancelled listing, a failing alert) ends the pass; the host goes first.
                await host.DisposeAsync();
                throw;
            }

            await using (host)
            {
                foreach (DatabaseInfo db in SelectDatabases(inst, all))
                {
                    DbStatus st = _status.For(inst.Id, db.Name);
                    // Local clock, because the plan's times are local; taken once per database so
                    // due checks and attempt records agree.
                    DateTime now = LocalNow;
                    IReadOnlyList<JobKind> due = Scheduler.Due(Plan, st, db.IsFullRecovery, Paid, now);

                    foreach (JobKind job in due)
                    {
                        ct.ThrowIfCancellationRequested();
                        // The attempt is recorded before running, so a job that throws or fails is
                        // still counted as attempted.
                        Scheduler.RecordAttempt(Plan, st, job, now);
                        JobResult r = await RunJobAsync(inst, host, db, job, ct);
                        results.Add((db.Name, job, r));

                        // A failed full backup stops the later jobs for this database, which build
                        // on it; other job failures let the rest run.
                        if (!r.Ok && job == JobKind.Full) break;
                    }

                    // Runs after the jobs so a full backup that just succeeded clears the missed
                    // alert in the same pass.
                    await CheckMissedAsync(inst, db, ct);
                }
            }
        }

        _status.HeartbeatUtc = UtcNow;
        return results;
    }

    private async Task CheckMissedAsync(InstanceConfig inst, DatabaseInfo db, CancellationToken ct)
    {
        DbStatus st = _status.For(inst.Id, db.Name);
        if (Scheduler.FullMissed(Plan, st, LocalNow))
        {
            await _alerts.RaiseAsync(new AlertMessage("missed:" + inst.Id + ":" + db.Name, AlertSeverity.Problem,
                "Missed backup: " + db.Name + " on " + inst.Server,
                $"No full backup of {db.Name} has completed since the scheduled time ({Plan.FullAt}). Last good full backup: {Describe(st.LastFullOkUtc)}. Last error: {(st.LastError.Length > 0 ? st.LastError : "none recorded")}"), ct);
        }
        else if (st.LastFullOkUtc != null)
        {
            await _alerts.ResolveAsync("missed:" + inst.Id + ":" + db.Name,
                "Backup of " + db.Name + " is current again", "A full backup completed.", ct);
        }
    }

    private static string Describe(DateTime? utc) => utc == null ? "never" : utc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    /// <summary>Run one job ticket (scheduled or manual) for one database.</summary>
    public Task<JobResult> RunJobAsync(InstanceConfig inst, ISqlHost host, DatabaseInfo db, JobKind job, CancellationToken ct)
        => job == JobKind.RestoreTest
            ? RestoreTestAsync(inst, host, db, ct)
            : BackupAsync(inst, host, db, (BackupKind)job, ct);

    /// <summary>The documented local folder for one database. Folder, not server:
    /// drop-in replacement of an Express install on a new machine keeps matching
    /// (design/instances.md).</summary>
    private string DbFolder(InstanceConfig inst, string db)
        => Path.Combine(Plan.LocalFolder, inst.FolderName, FileNames.Sanitize(db));

    // ------------------------------------------------------------------ backup

    private async Task<JobResult> FailAsync(DbStatus st, string alertKey, string subject, string reason, CancellationToken ct)
    {
        Log.Warning("{Subject}: {Reason}", subject, reason);
        st.LastResult = "failed";
        st.LastError = reason;
        await _alerts.RaiseAsync(new AlertMessage(alertKey, AlertSeverity.Problem, subject, reason), ct);
        return JobResult.Failed(subject + ": " + reason);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { } // cleanup must never mask the real result
        catch (UnauthorizedAccessException) { }
    }

    // ------------------------------------------------------------------ manifest scan

    /// <summary>
    /// Keep a manifest honest about a local folder: drop entries whose files are gone,
    /// and add unencrypted backup files the manifest does not know, unverified.
    /// </summary>
    internal void Reconcile(Manifest m, InstanceConfig inst, string database)
    {
        // Entries whose files vanished are dropped first, so a file name that reappears is added
        // again as a new, unverified entry.
        m.Entries.RemoveAll(e => !File.Exists(e.File));
        string dir = DbFolder(inst, database);
        if (!Directory.Exists(dir)) return;
        var known = m.Entries.Select(e => Path.GetFileName(e.File)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string f in Directory.EnumerateFiles(dir))
        {
            if (known.Contains(Path.GetFileName(f))) continue;
            ParsedName? p = FileNames.Parse(f);
            // Encrypted files are skipped: their content cannot be verified here.
            if (p == null || p.Encrypted) continue;
            // The file came from the folder, not from this agent: it is added unverified.
            m.Entries.Add(new BackupEntry
            {
                File = f, Kind = p.Kind, TimeUtc = p.TimeUtc, SizeBytes = new FileInfo(f).Length,
                Verified = false,
            });
        }
    }

    // ------------------------------------------------------------------ off-site copies

    /// <summary>Prefix of every off-site file name: <c>PC~folder~</c>.</summary>
    public static string RemotePrefix(InstanceConfig inst)
        => FileNames.Sanitize(Environment.MachineName) + "~" + inst.FolderName + "~";

    /// <summary>Off-site file name for a local backup file: <c>PC~folder~name</c>,
    /// with <c>.egz</c> when encrypted.</summary>
    public static string RemoteName(InstanceConfig inst, string localFile, bool encrypted)
        => RemotePrefix(inst) + Path.GetFileName(localFile) + (encrypted ? ".egz" : "");

    /// <summary>
    /// Copy verified, not-yet-copied files to every active destination, and record
    /// which destinations each holds (design/off-site-copies.md). Failures are this
    /// database's problem only. The encrypted staging copy is removed after the uploads;
    /// the local backup is never touched.
    /// </summary>
    public async Task ShipAsync(InstanceConfig inst, string database, Manifest manifest, CancellationToken ct)
    {
        var dests = ActiveDestinations.ToList();
        DbStatus st = _status.For(inst.Id, database);
        // Without active destinations (including the free edition) there is nothing pending and no
        // error to report.
        if (dests.Count == 0)
        {
            st.OffsiteCompleteUtc = null;
            st.LastOffsiteError = "";
            return;
        }

        bool encrypt = _settings.EncryptOffsite;
        string? passphrase = null;
        if (encrypt)
        {
            passphrase = _options.Passphrase();
            // With encryption on and no passphrase, nothing is uploaded rather than sending plain
            // files; the alert stays until a pass finds the passphrase again.
            if (string.IsNullOrEmpty(passphrase))
            {
                string msg = "Off-site encryption is on but the passphrase is not available, so nothing was copied off-site (ExpressGuard never uploads unencrypted when encryption is on). Open ExpressGuard and enter the passphrase again.";
                st.LastOffsiteError = msg;
                st.OffsiteCompleteUtc = null;
                await _alerts.RaiseAsync(new AlertMessage("offsite:" + inst.Id + ":" + database + ":encryption",
                    AlertSeverity.Problem, "Off-site copy stopped: encryption passphrase missing", msg), ct);
                return;
            }
            await _alerts.ResolveAsync("offsite:" + inst.Id + ":" + database + ":encryption",
                "Encryption passphrase available again", "Off-site copies continue.", ct);
        }

        bool pendingAny = false;
        string lastError = "";
        // Oldest first, and the list is copied because the loop saves the manifest while
        // iterating.
        foreach (BackupEntry entry in manifest.Entries.Where(e => e.Verified).OrderBy(e => e.TimeUtc).ToList())
        {
            var todo = dests.Where(d => !entry.Copies.ContainsKey(d.Id)).ToList();
            if (todo.Count == 0) continue;
            // An entry whose file is gone is skipped without marking anything pending.
            if (!File.Exists(entry.File)) continue; // retention already took it; nothing to copy

            string? staged = null;
            try
            {
                string remoteName = RemoteName(inst, entry.File, encrypt);
                string uploadPath = entry.File;
                if (encrypt)
                {
                    Directory.CreateDirectory(_options.StagingDir ?? Paths.StagingDir);
                    // A fresh random staging name per file keeps concurrent or leftover staged
                    // copies from colliding.
                    staged = Path.Combine(_options.StagingDir ?? Paths.StagingDir, Guid.NewGuid().ToString("N") + ".egz");
                    // Encrypted once per file and the same staged copy goes to every destination
                    // still missing it; length is taken from the staged file, because that is what
                    // is uploaded.
                    BackupCrypto.Encrypt(entry.File, staged, passphrase!, ct);
                    uploadPath = staged;
                }
                long length = new FileInfo(uploadPath).Length;

                foreach (DestinationConfig d in todo)
                {
                    string key = $"offsite:{inst.Id}:{database}:{d.Id}";
                    string? err = await UploadWithRetryAsync(d, uploadPath, remoteName, length, ct);
                    if (err == null)
                    {
                        entry.Copies[d.Id] = UtcNow;
                        // Saved after each successful copy so a later crash does not upload the
                        // same file to that destination again.
                        manifest.Save(_options.ManifestDir);
                        await _alerts.ResolveAsync(key,
                            "Off-site copy to " + d.DisplayName + " works again",
                            "A backup was copied to " + d.DisplayName + ".", ct);
                    }
                    else
                    {
                        pendingAny = true;
                        lastError = d.DisplayName + ": " + err;
                        await _alerts.RaiseAsync(new AlertMessage(key, AlertSeverity.Problem,
                            "Off-site copy to " + d.DisplayName + " failed",
                            $"{database} on {inst.Server}: {err}. ExpressGuard keeps the local backup and retries."), ct);
                    }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                pendingAny = true;
                lastError = "Cannot prepare the off-site copy: " + e.Message;
                Log.Warning("Cannot prepare the off-site copy of {File}: {Reason}", entry.File, e.Message);
            }
            finally
            {
                if (staged != null) TryDelete(staged);
            }
        }
        st.LastOffsiteError = lastError;
        // Off-site is complete only when every verified entry reached every active destination in
        // this pass; any failure or preparation error leaves it null.
        st.OffsiteCompleteUtc = pendingAny ? null : UtcNow;
    }

    /// <summary>
    /// Upload to one destination with retry and backoff, then verify with a file list:
    /// the destination file must exist and carry the local file's size. Never delete a
    /// local file here. Returns null on success, or a plain reason on failure.
    /// </summary>
    private async Task<string?> UploadWithRetryAsync(DestinationConfig d, string localPath,
        string remoteName, long length, CancellationToken ct)
    {
        string err = "unknown error";
        for (int attempt = 1; attempt <= Math.Max(1, _options.UploadAttempts); attempt++)
        {
            try
            {
                using IDestination dest = _dests.Create(d);
                Say("Copying " + remoteName + " to " + d.DisplayName);
                await dest.UploadAsync(localPath, remoteName, ct);

                // Size check against the listing, not just upload success: a copy that is missing
                // or short counts as a failed attempt and is retried.
                RemoteFile? found = (await dest.ListAsync(ct)).FirstOrDefault(f => f.Name == remoteName);
                if (found == null) err = "the copy was uploaded but is not listed at the destination";
                else if (found.SizeBytes != length)
                {
                    err = $"the copy at the destination has {found.SizeBytes} bytes, expected {length}";
                    // A wrong-sized copy is deleted so it cannot later be taken for a good one; a
                    // failed delete is ignored because the attempt already failed.
                    try { await dest.DeleteAsync(remoteName, ct); } catch (DestinationException) { }
                }
                else return null;
            }
            catch (DestinationException e)
            {
                err = e.Message;
            }
            Log.Warning("Off-site copy to {Destination}, attempt {Attempt}: {Reason}", d.DisplayName, attempt, err);
            // No delay after the last attempt. The loop runs at least once even when
            // UploadAttempts is zero or negative, and then no delay ever follows.
            if (attempt < _options.UploadAttempts) await Task.Delay(_options.RetryDelay(attempt), ct);
        }
        return err;
    }

    // ------------------------------------------------------------------ retention

    /// <summary>
    /// Apply retention to local files and to off-site copies, per destination
    /// (design/off-site-copies.md). Local removals delete manifest rows.
    /// </summary>
    public async Task RetainAsync(InstanceConfig inst, string database, Manifest manifest, CancellationToken ct)
    {
        var dests = ActiveDestinations.ToList();

        // A verified local file is removed only once every active destination holds a
        // copy of it.
        var toDelete = RetentionPlanner.Plan(manifest.Entries.Select(e =>
            new RetentionItem(e.File, e.Kind, e.TimeUtc, e.Verified)).ToList(), UtcNow, Plan.KeepLocalDays);
        foreach (string file in toDelete)
        {
            BackupEntry e = manifest.Entries.First(x => x.File == file);
            // A local file planned for deletion stays while a verified entry still lacks a copy at
            // some active destination. Unverified files are deleted regardless, since they are
            // never shipped. With no active destinations every planned file goes.
            if (!e.Verified || !dests.Any(d => !e.Copies.ContainsKey(d.Id))) // not verified, or every destination holds a copy
            {
                // The manifest row is removed only after the file is deleted, so a file that
                // cannot be deleted keeps its row and is planned again next time.
                try { File.Delete(file); manifest.Entries.Remove(e); Log.Information("Retention removed {File}", file); }
                catch (Exception x) when (x is IOException or UnauthorizedAccessException)
                { Log.Warning("Retention could not remove {File}: {Reason}", file, x.Message); }
            }
        }
        manifest.Save(_options.ManifestDir);

        foreach (DestinationConfig d in dests)
        {
            // A destination keep of zero or less falls back to the local keep days.
            int keep = d.KeepDays > 0 ? d.KeepDays : Plan.KeepLocalDays;
            try
            {
                using IDestination dest = _dests.Create(d);
                string prefix = RemotePrefix(inst) + FileNames.Sanitize(database);
                var remote = new List<(RemoteFile f, ParsedName p)>();
                foreach (RemoteFile f in await dest.ListAsync(ct))
                {
                    ParsedName? p = FileNames.Parse(f.Name);
                    // The parsed database part of a remote name includes the PC~folder~ prefix, so
                    // only this machine's, this folder's and this database's copies are compared.
                    if (p != null && p.Database.Equals(prefix, StringComparison.OrdinalIgnoreCase))
                        remote.Add((f, p));
                }
                IReadOnlyList<string> del = RetentionPlanner.Plan(
                    remote.Select(r => new RetentionItem(r.f.Name, r.p.Kind, r.p.TimeUtc, Verified: true)).ToList(),
                    UtcNow, keep);
                foreach (string name in del)
                {
                    await dest.DeleteAsync(name, ct);
                    Log.Information("Retention removed {Name} from {Destination}", name, d.DisplayName);
                }
            }
            catch (DestinationException x)
            {
                Log.Warning("Off-site retention on {Destination} skipped: {Reason}", d.DisplayName, x.Message);
            }
        }

        manifest.Save(_options.ManifestDir);
    }

    // ------------------------------------------------------------------ restore test

    private async Task<JobResult> RestoreTestFailAsync(DbStatus st, string alertKey, string db, string reason, CancellationToken ct, bool skippedLowSpace = false)
    {
        Log.Warning("Restore test of {Database}: {Reason}", db, reason);
        st.RestoreTestOk = false;
        st.RestoreTestMessage = reason;
        await _alerts.RaiseAsync(new AlertMessage(alertKey, AlertSeverity.Problem,
            "Restore test of " + db + " failed", reason), ct);
        return JobResult.Failed(reason);
    }

    // ------------------------------------------------------------------ free disk space

    /// <summary>
    /// Free bytes on the volume that holds a folder, or null for a network path or when
    /// the volume cannot be read.
    /// </summary>
    private static long? FreeSpace(string folder)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(folder));
            // UNC paths return null, and so does a root that cannot be read.
            return string.IsNullOrEmpty(root) || root.StartsWith(@"\\") ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
        { return null; }
    }
}
