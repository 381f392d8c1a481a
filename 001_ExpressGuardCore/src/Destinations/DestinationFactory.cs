using ExpressGuard.Core.Config;

namespace ExpressGuard.Core.Destinations;

/// <summary>
/// Turns a <see cref="DestinationConfig"/> into a ready destination, fetching
/// its secret from the credential store, so the credential lookup convention
/// lives in one place.
/// </summary>
public sealed class DestinationFactory : IDestinationFactory
{
    /// <summary>
    /// Folder destinations need no secret, so secret() is only called for the remote kinds and a
    /// missing credential never blocks a folder.
    /// </summary>
    public IDestination Create(DestinationConfig c)
    {
        string secret()
        {
            // Credentials are stored under "dest:" plus the destination id; the out value is
            // appended to the error as extra detail.
            return CredentialStore.TryGet("dest:" + c.Id, out var s)
                ?? throw new DestinationException("The password or key for \"" + c.DisplayName
                    + "\" is not available. " + s);
        }
        // An unrecognised kind fails here rather than later in a run.
        return c.Kind switch
        {
            DestinationKind.Folder => new FolderDestination(c.Location),
            DestinationKind.Sftp => new SftpDestination(c, secret()),
            DestinationKind.S3 => new S3Destination(c, secret()),
            DestinationKind.AzureBlob => new AzureBlobDestination(c, secret()),
            _ => throw new DestinationException("Unknown destination type."),
        };
    }
}
