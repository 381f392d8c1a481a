namespace ExpressGuard.Core.Destinations;

/// <summary>
/// One file as the destination sees it. <c>ModifiedUtc</c> is null where the
/// protocol does not report it.
/// </summary>
/// <param name="Name">File name without any path.</param>
/// <param name="SizeBytes">Size in bytes.</param>
/// <param name="ModifiedUtc">Last write time (UTC), or null if the protocol does not report it.</param>
public sealed record RemoteFile(string Name, long SizeBytes, DateTime? ModifiedUtc);

/// <summary>A destination failed in a way worth showing the operator.</summary>
public sealed class DestinationException : Exception
{
    /// <summary>
    /// The message is meant for display; the inner exception keeps the library detail.
    /// </summary>
    public DestinationException(string message, Exception? inner = null) : base(message, inner) { }
}
