/*
 * Stores backup files as blobs in one Azure container, under an optional folder-like prefix taken
 * from the location setting. The constructor picks the container client from the shape of the
 * secret. Each operation then builds a blob client from Prefix plus a bare file name. Storage and
 * HTTP failures are rewrapped through Fail into DestinationException. ListAsync and DeleteAsync
 * agree on flat names directly under the prefix, so retention only ever sees and removes those.
 */
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using ExpressGuard.Core.Config;

namespace ExpressGuard.Core.Destinations;

// The secret is either a connection string for the storage account (the
// container then comes from the bucket setting) or a SAS URL pasted for the
// container itself.
public sealed class AzureBlobDestination : IDestination
{
    private readonly DestinationConfig _config;
    private readonly BlobContainerClient _container;

    public AzureBlobDestination(DestinationConfig c, string secret)
    {
        _config = c;
        try
        {
            // A secret starting with "http" after leading whitespace, in any case, is taken as a
            // container SAS URL. Anything else is read as a connection string, with c.Bucket
            // naming the container.
            _container = secret.TrimStart().StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? new BlobContainerClient(new Uri(secret.Trim()))
                : new BlobContainerClient(secret.Trim(), c.Bucket);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            // Malformed secrets surface as DestinationException, the same type every operation
            // throws.
            throw new DestinationException("The Azure connection string or SAS URL is not valid.", ex);
        }
    }

    /// <summary>
    /// Example: Location "/backups/daily/" gives "backups/daily/", while a blank location gives "",
    /// which puts blobs at the container root.
    /// </summary>
    private string Prefix => string.IsNullOrWhiteSpace(_config.Location) ? "" : _config.Location.Trim('/') + "/";

    private static DestinationException Fail(string what, Exception ex) =>
        new("Azure Blob " + what + " failed: " + ex.Message, ex);

    public async Task TestAsync(CancellationToken ct)
    {
        var name = TestFile.Name;
        try
        {
            var blob = _container.GetBlobClient(Prefix + name);
            // Uploading and then deleting proves both write and delete rights. Overwrite keeps a
            // name collision from failing the test.
            await blob.UploadAsync(BinaryData.FromString("ExpressGuard destination test. Safe to delete."), overwrite: true, ct);
            await blob.DeleteIfExistsAsync(cancellationToken: ct);
        }
        catch (Exception ex) when (ex is RequestFailedException or HttpRequestException or AggregateException)
        {
            throw Fail("test", ex);
        }
    }

    public async Task UploadAsync(string localPath, string remoteName, CancellationToken ct)
    {
        try
        {
            await _container.GetBlobClient(Prefix + remoteName).UploadAsync(localPath, overwrite: true, cancellationToken: ct);
        }
        catch (Exception ex) when (ex is RequestFailedException or HttpRequestException or AggregateException)
        {
            throw Fail("upload", ex);
        }
    }

    public async Task<IReadOnlyList<RemoteFile>> ListAsync(CancellationToken ct)
    {
        try
        {
            var list = new List<RemoteFile>();
            await foreach (var b in _container.GetBlobsAsync(prefix: Prefix, cancellationToken: ct))
            {
                // Slicing is valid because the listing returns only names that start with Prefix.
                // For example, with "backups/", the blob "backups/db.bak" becomes "db.bak", and
                // "backups/old/x.bak" becomes "old/x.bak", which the check below drops.
                var name = b.Name[Prefix.Length..];
                // Subfolder contents stay out: the retention pass deletes from
                // this list.
                if (name.Length > 0 && !name.Contains('/')) list.Add(new RemoteFile(name, b.Properties.ContentLength ?? 0, b.Properties.LastModified?.UtcDateTime));
            }
            return list;
        }
        catch (Exception ex) when (ex is RequestFailedException or HttpRequestException or AggregateException)
        {
            throw Fail("listing", ex);
        }
    }

    public async Task DeleteAsync(string remoteName, CancellationToken ct)
    {
        try
        {
            // GetFileName strips any directory part, so only a blob directly under the prefix can
            // be hit. A missing blob is not an error.
            await _container.GetBlobClient(Prefix + Path.GetFileName(remoteName)).DeleteIfExistsAsync(cancellationToken: ct);
        }
        catch (Exception ex) when (ex is RequestFailedException or HttpRequestException or AggregateException)
        {
            throw Fail("delete", ex);
        }
    }

    public void Dispose()
    {
    }
}
