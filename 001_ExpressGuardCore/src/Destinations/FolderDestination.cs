/*
 * Keeps backup files in a local or network folder using plain file APIs. Uploads go to a
 * ".partial" name and are renamed once the copy is closed. ListAsync hides those partial names, so
 * an interrupted copy never appears as a file. TestAsync checks the folder through this class's
 * own upload, list and delete calls.
 */
using System.Linq;

namespace ExpressGuard.Core.Destinations;

// The copy goes to a temp name first and is renamed after a complete write,
// so a reader polling the folder never sees half a file. The old PowerShell
// copied straight to the final name and waited a fixed 30 seconds before
// reading it instead.
public sealed class FolderDestination : IDestination
{
    private string _folder;

    public FolderDestination(string folder)
    {
        _folder = folder;
    }

    public async Task TestAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_folder))
            throw new DestinationException("No folder is set.");
        // The random temp file name doubles as the remote name.
        var local = TestFile.Create();
        var name = Path.GetFileName(local);
        try
        {
            await UploadAsync(local, name, ct);
            // A file still named ".partial" would be filtered out, so finding it here confirms the
            // rename happened.
            if (!(await ListAsync(ct)).Any(f => f.Name == name))
                throw new DestinationException("The test file was written but cannot be listed.");
            await DeleteAsync(name, ct);
        }
        finally
        {
            // This runs even when the upload failed, so the temp copy does not pile up.
            try { File.Delete(local); }
            catch (IOException) { }  // best effort - the file lives in the temp folder
        }
    }

    public async Task UploadAsync(string localPath, string remoteName, CancellationToken ct)
    {
        try
        {
            // Creates any missing parent folders and does nothing if the folder exists.
            Directory.CreateDirectory(_folder);
            var target = Path.Combine(_folder, remoteName);
            var temp = target + ".partial";
            // FileShare.None locks other openers out during the write. The buffer is 1 MiB (1 <<
            // 20). Both streams close before the move, which could not rename an open file.
            using (var src = File.OpenRead(localPath))
            using (var dst = new FileStream(temp, FileMode.Create, FileAccess.Write,
                FileShare.None, 1 << 20, FileOptions.WriteThrough))
                await src.CopyToAsync(dst, 1 << 20, ct);
            // An earlier file with the same name is replaced.
            File.Move(temp, target, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new DestinationException("Cannot write to " + _folder + ": " + ex.Message, ex);
        }
    }

    public Task<IReadOnlyList<RemoteFile>> ListAsync(CancellationToken ct)
    {
        try
        {
            // A folder that was never written to lists as empty rather than failing.
            if (!Directory.Exists(_folder))
                return Task.FromResult<IReadOnlyList<RemoteFile>>(Array.Empty<RemoteFile>());
            // Only top-level files are listed, so anything in subfolders is never offered for
            // deletion.
            return Task.FromResult<IReadOnlyList<RemoteFile>>(new DirectoryInfo(_folder)
                .EnumerateFiles()
                .Where(f => !f.Name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase))
                .Select(f => new RemoteFile(f.Name, f.Length, f.LastWriteTimeUtc))
                .ToList());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new DestinationException("Cannot read " + _folder + ": " + ex.Message, ex);
        }
    }

    public Task DeleteAsync(string remoteName, CancellationToken ct)
    {
        try
        {
            // Only the name part is kept. File.Delete does not throw when the file is already
            // gone.
            File.Delete(Path.Combine(_folder, Path.GetFileName(remoteName)));
            return Task.CompletedTask;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new DestinationException("Cannot delete in " + _folder + ": " + ex.Message, ex);
        }
    }

    /// <summary>
    /// No handle is held between calls, so there is nothing to release.
    /// </summary>
    public void Dispose()
    {
    }
}
