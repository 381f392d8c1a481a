using ExpressGuard.Core.Config;
using Serilog;

namespace ExpressGuard.Core.Engine;

/// <summary>The two jobs RunJobAsync hands out: one backup, and the weekly restore test.</summary>
public sealed partial class BackupEngine
{
    /// <summary>
    /// Take one backup into the database's local folder, verify it, record it in the manifest,
    /// then copy it off-site and apply retention.
    /// </summary>
    private async Task<JobResult> BackupAsync(InstanceConfig inst, ISqlHost host, DatabaseInfo db, BackupKind kind, CancellationToken ct)
    {
        DbStatus st = _status.For(inst.Id, db.Name);
        // Neither is a failure: SQL Server has no log to back up in SIMPLE recovery, and a
        // differential or log needs a full to build on.
        if (kind == BackupKind.Log && !db.IsFullRecovery)
            return JobResult.Skip(db.Name + " uses the SIMPLE recovery model, which has no log backups.");
        // A differential or log is skipped until a full backup has succeeded and been recorded in
        // the status, even if a full exists on disk.
        if (kind != BackupKind.Full && st.LastFullOkUtc is null)
            return JobResult.Skip("No full backup of " + db.Name + " to build on yet.");

        // Set before the folder and space checks, so a run that fails below still shows when it
        // was tried and what kind.
        st.LastAttemptUtc = UtcNow;
        st.LastKind = kind.ToString();
        string alertKey = "backup:" + inst.Id + ":" + db.Name;
        string subject = $"{kind} backup of {db.Name} on {inst.Server} failed";

        string folder = DbFolder(inst, db.Name);
        try { Directory.CreateDirectory(folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return await FailAsync(st, alertKey, subject, "Cannot create the backup folder " + folder + ": " + e.Message, ct); }

        // The last full backup is the best guess of what the next one needs.
        if (kind == BackupKind.Full && FreeSpace(folder) is { } free && free < st.LastFullBytes)
            return await FailAsync(st, alertKey, subject,
                $"Not enough free space in {folder}: {free / 1048576.0:N0} MB free, the last full backup took {st.LastFullBytes / 1048576.0:N0} MB.", ct);

        // Taken once and used for the file name, the manifest entry and the status, so all three
        // carry the same time.
        DateTime time = UtcNow;
        string path = Path.Combine(folder, FileNames.For(db.Name, kind, time, extension: Plan.ExtensionFor(kind)));
        Say($"Backing up {db.Name} ({kind}) to {path}");
        try
        {
            bool compressed = await host.BackupAsync(db.Name, kind, path, Plan.Compression, ct);
            string key = RunStatus.Key(inst.Id, db.Name);
            // The notice is said only when the key is first added, not on every backup; the key is
            // cleared whenever compression is off or works, so it is said again if compression
            // later stops working.
            if (!Plan.Compression || compressed) _status.NoCompression.Remove(key);
            else if (_status.NoCompression.Add(key))
                Say($"SQL Server {inst.Server} does not compress backups (Express edition): {db.Name} is backed up uncompressed.");
            if (Plan.Verify)
            {
                Say("Verifying " + Path.GetFileName(path));
                await host.VerifyAsync(path, ct);
            }
        }
        catch (SqlHostException e)
        {
            // The partial file is removed so that Reconcile, which picks up files found on disk,
            // never records it as a backup.
            TryDelete(path);
            return await FailAsync(st, alertKey, subject, e.Message, ct);
        }

        // Read after the verify, so the size is that of the file the manifest marks as verified.
        long size = new FileInfo(path).Length;
        Manifest manifest = Manifest.Load(inst.Id, db.Name, _options.ManifestDir);
        Reconcile(manifest, inst, db.Name);
        // Reconcile has just added the new file as unverified; this entry replaces it.
        manifest.Entries.RemoveAll(e => e.File == path);
        manifest.Entries.Add(new BackupEntry { File = path, Kind = kind, TimeUtc = time, SizeBytes = size, Verified = Plan.Verify });
        manifest.Save(_options.ManifestDir);

        switch (kind)
        {
            // LastFullBytes is what the next full backup's free-space check compares against.
            case BackupKind.Full: st.LastFullOkUtc = time; st.LastFullBytes = size; break;
            case BackupKind.Diff: st.LastDiffOkUtc = time; break;
            default: st.LastLogOkUtc = time; break;
        }
        st.LastResult = "ok";
        st.LastError = "";
        await _alerts.ResolveAsync(alertKey, $"Backup of {db.Name} works again",
            $"A {kind.ToString().ToLowerInvariant()} backup of {db.Name} on {inst.Server} completed.", ct);

        // Shipping and retention run only after a backup succeeded, and both work from the
        // manifest just saved.
        await ShipAsync(inst, db.Name, manifest, ct);
        await RetainAsync(inst, db.Name, manifest, ct);
        return JobResult.Good($"{Path.GetFileName(path)} ({size / 1048576.0:N1} MB{(Plan.Verify ? ", verified" : "")})");
    }

    /// <summary>
    /// Paid edition: restore the newest verified full, and the verified differential after it,
    /// into a scratch database, run DBCC CHECKDB on it, and drop it whatever happened.
    /// </summary>
    private async Task<JobResult> RestoreTestAsync(InstanceConfig inst, ISqlHost host, DatabaseInfo db, CancellationToken ct)
    {
        if (!Paid) return JobResult.Skip("The restore test needs a license or the free trial.");
        DbStatus st = _status.For(inst.Id, db.Name);
        st.LastAttemptUtc = UtcNow;
        st.LastKind = JobKind.RestoreTest.ToString();
        string alertKey = "restoretest:" + inst.Id + ":" + db.Name;

        Manifest manifest = Manifest.Load(inst.Id, db.Name, _options.ManifestDir);
        Reconcile(manifest, inst, db.Name);
        // Only verified backups are restored; log backups are never part of the test.
        BackupEntry? full = manifest.LastVerified(BackupKind.Full);
        if (full is null) return JobResult.Skip("No verified full backup of " + db.Name + " to restore yet.");
        // Only a differential newer than the chosen full can apply to it; of those, the newest is
        // taken.
        BackupEntry? diff = manifest.Entries.Where(e => e.Kind == BackupKind.Diff && e.Verified && e.TimeUtc > full.TimeUtc)
            .OrderByDescending(e => e.TimeUtc).FirstOrDefault();

        // The timestamp to the second keeps each run's scratch name distinct, e.g.
        // "_20240101120000".
        string scratch = SqlHost.ScratchPrefix + FileNames.Sanitize(db.Name) + "_" + UtcNow.ToString("yyyyMMddHHmmss");
        string folder = Plan.RestoreTestFolder;
        Say($"Restore test of {db.Name} into {scratch}");
        try
        {
            IReadOnlyList<BackupFileInfo> files = await host.FileListAsync(full.File, ct);
            // Without a restore-test folder the scratch files go beside the database's own files.
            var moves = files.ToDictionary(f => f.LogicalName, f => Path.Combine(
                folder.Length > 0 ? folder : Path.GetDirectoryName(f.PhysicalName) ?? "",
                scratch + "_" + FileNames.Sanitize(f.LogicalName) + Path.GetExtension(f.PhysicalName)));
            // Space is checked only in a folder of its own; the need is the sum of the file sizes
            // the backup lists.
            if (folder.Length > 0)
            {
                Directory.CreateDirectory(folder);
                long needed = files.Sum(f => f.SizeBytes);
                if (FreeSpace(folder) is { } free && free < needed)
                    return await RestoreTestFailAsync(st, alertKey, db.Name,
                        $"Not enough free space in {folder} to restore: {needed / 1048576.0:N0} MB needed, {free / 1048576.0:N0} MB free.", ct, skippedLowSpace: true);
            }

            // The full is recovered at once only when no differential follows; otherwise it is
            // left restoring so the differential can be applied.
            await host.RestoreAsync(scratch, full.File, moves, recovery: diff is null, isDiff: false, ct);
            if (diff is not null) await host.RestoreAsync(scratch, diff.File, moves, recovery: true, isDiff: true, ct);
            IReadOnlyList<string> errors = await host.CheckDbAsync(scratch, ct);
            if (errors.Count > 0)
                return await RestoreTestFailAsync(st, alertKey, db.Name,
                    "DBCC CHECKDB found errors in the restored copy: " + string.Join(" ", errors.Take(5)), ct);

            string restored = Path.GetFileName(full.File) + (diff is null ? "" : " + " + Path.GetFileName(diff.File));
            st.LastRestoreTestUtc = UtcNow;
            st.RestoreTestOk = true;
            st.RestoreTestMessage = "Restored " + restored + "; DBCC CHECKDB found no errors.";
            await _alerts.ResolveAsync(alertKey, "Restore test of " + db.Name + " passes again", st.RestoreTestMessage, ct);
            return JobResult.Good(st.RestoreTestMessage);
        }
        catch (SqlHostException e) { return await RestoreTestFailAsync(st, alertKey, db.Name, e.Message, ct); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return await RestoreTestFailAsync(st, alertKey, db.Name, "Cannot use the restore-test folder: " + e.Message, ct); }
        finally
        {
            // Runs on every path after the name is made, including the low-space return, and
            // ignores cancellation so a cancelled test still drops its copy; a failed drop is only
            // logged and does not change the result.
            try { await host.DropDatabaseAsync(scratch, CancellationToken.None); }
            catch (SqlHostException e) { Log.Warning("Cannot drop the scratch database {Database}: {Reason}", scratch, e.Message); }
        }
    }
}
