using ExpressGuard.Core.Config;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace ExpressGuard.Core.Destinations;

// A writer that dies mid-transfer must not leave a half file in the list - the
// retention pass only deletes whole files - so it writes to a ".partial" name
// and renames after a complete transfer.
// The OperationTimeout is sized for a multi-gigabyte dump over a slow line.
public sealed class SftpDestination : IDestination
{
    private readonly DestinationConfig _config;
    private readonly string _password;
    private SftpClient? _client;

    public SftpDestination(DestinationConfig c, string password)
    {
        _config = c;
        // A null password becomes empty so the client constructor gets a string.
        _password = password ?? "";
    }

    /// <summary>
    /// The fingerprint the server presented in the most recent connection.
    /// Read after a connection so "Test" shows the operator what to pin.
    /// </summary>
    public string? LearnedHostKey { get; private set; }

    /// <summary>
    /// Trusts whatever host key the server presents. Meant only for the
    /// operator-initiated retry after a host-key rejection.
    /// </summary>
    public bool AcceptAnyHostKey { get; set; }

    /// <summary>
    /// Trailing slashes are trimmed so joining with "/" never doubles them; no location means the
    /// login directory.
    /// </summary>
    private string Dir => string.IsNullOrWhiteSpace(_config.Location) ? "." : _config.Location.TrimEnd('/');

    // Connections do not self-heal: after a hiccup the client is disposed and
    // the next operation reconnects, otherwise every later run would fail.
    private SftpClient Client()
    {
        // Reuses a live connection; a dropped one falls through and is replaced.
        if (_client is { IsConnected: true }) return _client;
        // Forgotten once disposed: a failed reconnect must not leave a disposed client to be asked next time.
        _client?.Dispose();
        _client = null;
        var c = new SftpClient(_config.Host, _config.Port, _config.User, _password)
        {
            OperationTimeout = TimeSpan.FromMinutes(30),
        };
        c.HostKeyReceived += (_, e) =>
        {
            // Recorded before the trust decision, so a rejected key is still available to show the
            // operator.
            var fp = e.FingerPrintSHA256 ?? "";
            LearnedHostKey = fp;
            // Trust only exactly the fingerprint the operator accepted
            // earlier; any other key is refused and the connection fails.
            e.CanTrust = AcceptAnyHostKey
                || (_config.HostKeySha256.Length > 0 && fp == _config.HostKeySha256);
        };
        try
        {
            c.Connect();
        }
        catch (SshConnectionException ex)
        {
            // Host-key refusal surfaces as SshConnectionException, so this gets the host-key
            // wording; it is caught before the general SshException case.
            throw new DestinationException(HostKeyHelp(ex.Message), ex);
        }
        catch (SshAuthenticationException ex)
        {
            throw new DestinationException("SFTP login failed: " + ex.Message, ex);
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or SshException or IOException)
        {
            throw new DestinationException("Cannot connect to the SFTP server " + _config.Host + ": " + ex.Message, ex);
        }
        finally
        {
            // A client that did not connect is let go before its error goes up.
            if (!c.IsConnected) c.Dispose();
        }
        // Only stored after a successful connect, so a failed attempt is not reused.
        _client = c;
        return c;
    }

    // ExpressGuard refuses a server key it does not recognise - there is no
    // shell to accept it interactively. Saying exactly that beats showing the
    // raw library error.
    private string HostKeyHelp(string message) => _config.HostKeySha256.Length == 0
        ? "The SFTP server's host key has not been accepted yet. Open ExpressGuard, edit the destination and press Test to accept it."
        : "The SFTP server's host key is not the one accepted before (" + message + "). "
          + "If the server was replaced, edit the destination and press Test to accept the new key.";

    public Task TestAsync(CancellationToken ct) => Task.Run(() =>
    {
        var name = TestFile.Name;
        var c = Client();
        EnsureDir(c);
        using (var s = new MemoryStream("ExpressGuard destination test. Safe to delete."u8.ToArray()))
            c.UploadFile(s, Dir + "/" + name);
        if (!c.Exists(Dir + "/" + name))
            throw new DestinationException("The test file was written but cannot be found.");
        c.DeleteFile(Dir + "/" + name);
    }, ct);

    private void EnsureDir(SftpClient c)
    {
        var path = Dir;
        // Builds the path one segment at a time because CreateDirectory makes only a single level.
        if (path == "." || c.Exists(path)) return;
        var cur = path.StartsWith('/') ? "/" : "";
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // E.g. "/a/b" gives "/a" then "/a/b"; "a/b" gives "a" then "a/b".
            cur = cur.Length == 0 || cur == "/" ? cur + part : cur + "/" + part;
            if (!c.Exists(cur)) c.CreateDirectory(cur);
        }
    }

    public Task UploadAsync(string localPath, string remoteName, CancellationToken ct) => Task.Run(() =>
    {
        try
        {
            var c = Client();
            EnsureDir(c);
            var final = Dir + "/" + remoteName;
            var partial = final + ".partial";
            using (var s = File.OpenRead(localPath))
                c.UploadFile(s, partial);
            // The existing file is deleted first because a plain SFTP rename may refuse to
            // overwrite.
            if (c.Exists(final)) c.DeleteFile(final);
            c.RenameFile(partial, final);
        }
        catch (SshException ex)
        {
            throw new DestinationException("SFTP upload failed: " + ex.Message, ex);
        }
    }, ct);

    public Task<IReadOnlyList<RemoteFile>> ListAsync(CancellationToken ct) => Task.Run(() =>
    {
        try
        {
            var c = Client();
            // A missing directory counts as empty, as for folders.
            if (Dir != "." && !c.Exists(Dir)) return (IReadOnlyList<RemoteFile>)Array.Empty<RemoteFile>();
            return c.ListDirectory(Dir)
                .Where(f => f.IsRegularFile && !f.Name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase))
                .Select(f => new RemoteFile(f.Name, f.Length, f.LastWriteTimeUtc))
                .ToList();
        }
        catch (SshException ex)
        {
            throw new DestinationException("SFTP listing failed: " + ex.Message, ex);
        }
    }, ct);

    public Task DeleteAsync(string remoteName, CancellationToken ct) => Task.Run(() =>
    {
        try
        {
            // GetFileName keeps the delete inside the configured directory.
            Client().DeleteFile(Dir + "/" + Path.GetFileName(remoteName));
        }
        catch (SshException ex)
        {
            throw new DestinationException("SFTP delete failed: " + ex.Message, ex);
        }
    }, ct);

    public void Dispose()
    {
        // Disposing a broken connection may throw; shutdown must not fail on it.
        try { _client?.Dispose(); } catch (Exception) { }   // best effort on shutdown
    }
}
