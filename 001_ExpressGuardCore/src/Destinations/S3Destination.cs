using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using ExpressGuard.Core.Config;

namespace ExpressGuard.Core.Destinations;

// Anything the SDK rejects is the same from the operator's side: either the
// keys or the region or the bucket name is wrong, and the SDK message says
// which. AmazonS3Exception adds no other usable distinction here.
public sealed class S3Destination : IDestination
{
    private readonly DestinationConfig _config;
    private readonly AmazonS3Client _s3;

    public S3Destination(DestinationConfig c, string secret)
    {
        _config = c;
        var cfg = new AmazonS3Config
        {
            ForcePathStyle = true,                  // MinIO and most S3-compatibles insist on it
            // Modern AWS SDKs attach a checksum and content encoding to every
            // upload and expect an x-amz-checksum-* answer; S3-compatibles
            // (MinIO etc.) do not answer those headers in the form the SDK
            // wants, so the upload dies after the transfer with "Status bad".
            // WhenRequired keeps the default behaviour where a service needs a
            // checksum and stops forcing one where it does not.
            RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
            ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED,
            Timeout = TimeSpan.FromMinutes(30),
        };
        if (c.ServiceUrl.Length > 0)
        {
            cfg.ServiceURL = c.ServiceUrl;
            // A custom endpoint still needs a signing region; "us-east-1" is used when none is
            // set.
            cfg.AuthenticationRegion = string.IsNullOrWhiteSpace(c.Region) ? "us-east-1" : c.Region;
        }
        else
        {
            // Without a service URL the region picks the AWS endpoint, again defaulting to
            // "us-east-1".
            cfg.RegionEndpoint = RegionEndpoint.GetBySystemName(string.IsNullOrWhiteSpace(c.Region) ? "us-east-1" : c.Region);
        }
        _s3 = new AmazonS3Client(new BasicAWSCredentials(c.User, secret ?? ""), cfg);
    }

    /// <summary>
    /// E.g. Location "/backups/sql/" gives "backups/sql/"; S3 keys take no leading slash.
    /// </summary>
    private string Prefix => string.IsNullOrWhiteSpace(_config.Location) ? "" : _config.Location.Trim('/') + "/";

    private static DestinationException Fail(string what, Exception ex) =>
        new("S3 " + what + " failed: " + (ex is AmazonS3Exception s3 ? s3.ErrorCode + " - " + s3.Message : ex.Message), ex);

    public async Task TestAsync(CancellationToken ct)
    {
        var name = TestFile.Name;
        try
        {
            // Unlike the folder and SFTP tests this writes and deletes without listing.
            await _s3.PutObjectAsync(new PutObjectRequest
            {
                BucketName = _config.Bucket, Key = Prefix + name, ContentBody = "ExpressGuard destination test. Safe to delete.",
            }, ct);
            await _s3.DeleteObjectAsync(_config.Bucket, Prefix + name, ct);
        }
        catch (Exception ex) when (ex is AmazonS3Exception or AmazonServiceException or AmazonClientException or HttpRequestException)
        {
            throw Fail("test", ex);
        }
    }

    public async Task UploadAsync(string localPath, string remoteName, CancellationToken ct)
    {
        try
        {
            // TransferUtility switches to multipart upload for large files.
            using var tu = new TransferUtility(_s3);
            await tu.UploadAsync(new TransferUtilityUploadRequest
            {
                BucketName = _config.Bucket, Key = Prefix + remoteName, FilePath = localPath,
            }, ct);
        }
        catch (Exception ex) when (ex is AmazonS3Exception or AmazonServiceException or AmazonClientException or HttpRequestException)
        {
            throw Fail("upload", ex);
        }
    }

    public async Task<IReadOnlyList<RemoteFile>> ListAsync(CancellationToken ct)
    {
        try
        {
            var list = new List<RemoteFile>();
            string? token = null;
            do
            {
                var page = await _s3.ListObjectsV2Async(new ListObjectsV2Request
                {
                    BucketName = _config.Bucket, Prefix = Prefix, ContinuationToken = token,
                }, ct);
                foreach (var o in page.S3Objects ?? [])
                {
                    // Every key starts with Prefix because the listing was filtered by it, so
                    // slicing is safe.
                    var name = o.Key[Prefix.Length..];
                    // Folder markers (zero-length keys ending in "/") are
                    // kept out, and so are any keys further down in a
                    // subfolder: this list drives deletion.
                    if (name.Length > 0 && !name.Contains('/')) list.Add(new RemoteFile(name, o.Size ?? 0, o.LastModified?.ToUniversalTime()));
                }
                // Pages are followed until IsTruncated is no longer true; a null flag ends the
                // loop.
                token = page.IsTruncated == true ? page.NextContinuationToken : null;
            }
            while (token != null);
            return list;
        }
        catch (Exception ex) when (ex is AmazonS3Exception or AmazonServiceException or AmazonClientException or HttpRequestException)
        {
            throw Fail("listing", ex);
        }
    }

    public async Task DeleteAsync(string remoteName, CancellationToken ct)
    {
        try
        {
            await _s3.DeleteObjectAsync(_config.Bucket, Prefix + Path.GetFileName(remoteName), ct);
        }
        catch (Exception ex) when (ex is AmazonS3Exception or AmazonServiceException or AmazonClientException or HttpRequestException)
        {
            throw Fail("delete", ex);
        }
    }

    public void Dispose() => _s3.Dispose();
}
