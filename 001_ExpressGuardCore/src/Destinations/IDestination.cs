/*
 * Contract for every destination kind: test it, upload a local file under a name, list flat files,
 * delete by name. The factory builds one from config.
 */
using ExpressGuard.Core.Config;

namespace ExpressGuard.Core.Destinations;

public interface IDestination : IDisposable
{
    Task TestAsync(CancellationToken ct);
    Task UploadAsync(string localPath, string remoteName, CancellationToken ct);
    Task<IReadOnlyList<RemoteFile>> ListAsync(CancellationToken ct);

    Task DeleteAsync(string remoteName, CancellationToken ct);
}

public interface IDestinationFactory
{
    IDestination Create(DestinationConfig config);
}
