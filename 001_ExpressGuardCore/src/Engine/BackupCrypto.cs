using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Net48Crypto;
using AesGcm = Net48Crypto.AesGcm;

namespace ExpressGuard.Core.Engine;

/// <summary>
/// Backup encryption (AES-GCM + PBKDF2). With encryption on, every file leaves the machine already sealed.
/// The format is a stream of chunks: the size of a backup is not known in advance, and it must not be held whole in memory — a real backup is gigabytes.
/// Each chunk carries its own authentication tag, bound to its index and an end-of-file mark, so a modified, truncated or reordered backup is detected.
/// Header: magic, salt, PBKDF2 iterations; then chunks — nonce, length, ciphertext, tag — until the last one.
/// Both directions are streams: Encrypt compresses and encrypts as it reads the plaintext, Decrypt hands bytes on only after their chunk verified.
/// </summary>
public static class BackupCrypto
{
    private const int ChunkSize = 1 << 20;      // 1 MiB of plaintext per chunk: large enough that the per-chunk overhead is nothing, small enough to be nothing in memory.
    private const int Iterations = 600_000;     // PBKDF2-SHA256, OWASP 2023 recommendation for SHA-256
    /// <summary>
    /// The header is 28 bytes: this 8-byte magic, a 16-byte salt and a 4-byte little-endian
    /// iteration count.
    /// </summary>
    private static readonly byte[] Magic = "EGENC1\0\0"u8.ToArray();

    public static void Encrypt(string sourcePath, string targetPath, string passphrase, CancellationToken ct = default)
    {
        using var plain = File.OpenRead(sourcePath);
        using var output = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
        Encrypt(plain, output, passphrase, ct);
    }

    public static void Decrypt(string sourcePath, string targetPath, string passphrase, CancellationToken ct = default)
    {
        try
        {
            // The streams are disposed when the try block ends, so the output file is closed
            // before the catch tries to delete it.
            using var input = File.OpenRead(sourcePath);
            using var output = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
            Decrypt(input, output, passphrase, ct);
        }
        catch
        {
            // A half-written plaintext file is worse than none.
            try { File.Delete(targetPath); } catch (IOException) { }
            throw;
        }
    }

    public static void Encrypt(Stream plain, Stream output, string passphrase, CancellationToken ct = default)
    {
        // A fresh salt gives every file its own key, so the nonce counter only has to be unique
        // within one file.
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = DeriveKey(passphrase, salt, Iterations);
        output.Write(Magic);
        output.Write(salt);
        Span<byte> iterBytes = stackalloc byte[4];
        // Decrypt takes the count from this header, not from the constant, so changing the
        // constant leaves existing files readable.
        BinaryPrimitives.WriteInt32LittleEndian(iterBytes, Iterations);
        output.Write(iterBytes);
        // Compression first, then encryption: encrypted data looks random and doesn't compress. Both stages are streams, so backups can be of any size.
        using (var chunks = new ChunkWriter(output, key))
        {
            // The gzip stream must be disposed before Finish: disposing writes its trailer into
            // the chunks, and anything written after Finish would never be sealed. leaveOpen keeps
            // chunks alive for Finish.
            using (var zip = new GZipStream(chunks, CompressionLevel.Fastest, leaveOpen: true))
                Copy(plain, zip, ct);                   // copies in 80 KB pieces: the plaintext never sits whole in memory
            chunks.Finish();
        }
        CryptographicOperations.ZeroMemory(key);
    }

    public static void Decrypt(Stream encrypted, Stream output, string passphrase, CancellationToken ct = default)
    {
        var header = new byte[Magic.Length + 16 + 4];
        encrypted.ReadExactly(header);
        if (!header.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("This is not an ExpressGuard encrypted backup.");
        var salt = header.AsSpan(Magic.Length, 16).ToArray();
        var iterations = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(Magic.Length + 16, 4));
        // The count is read before anything is authenticated; the bounds stop a damaged header
        // from demanding near-endless key derivation.
        if (iterations is < 1_000 or > 10_000_000)
            throw new InvalidDataException("The encrypted backup header is damaged.");

        var key = DeriveKey(passphrase, salt, iterations);
        try
        {
            // Each chunk authenticates before a byte of it reaches the decompressor: a corrupted backup stops at the first forged chunk.
            using var chunks = new ChunkReader(encrypted, key);
            using var zip = new GZipStream(chunks, CompressionMode.Decompress);
            Copy(zip, output, ct);
            chunks.EnsureFinished();            // the backup is complete only if its last chunk was seen
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>Stream.CopyTo that stops at <paramref name="ct"/> between two pieces.</summary>
    private static void Copy(Stream from, Stream to, CancellationToken ct)
    {
        var buffer = new byte[81920];
        for (int n; (n = from.Read(buffer, 0, buffer.Length)) > 0;)
        {
            ct.ThrowIfCancellationRequested();
            to.Write(buffer, 0, n);
        }
    }

    /// <summary>
    /// 32 bytes of key select AES-256.
    /// </summary>
    private static byte[] DeriveKey(string passphrase, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), salt, iterations, HashAlgorithmName.SHA256, 32);

    // ---------- chunked authenticated streams ----------
    // One AES-GCM message covers only what is in memory, so the backup is sealed chunk by chunk.
    // Each chunk's 16-byte tag also authenticates its index and whether it is the last one,
    // so truncation or reordering is a decryption failure like a modified byte.

    /// <summary>A write-only stream that encrypts what is written into it in authenticated chunks.</summary>
    private sealed class ChunkWriter : Stream
    {
        private readonly Stream _out;
        private readonly AesGcm _aes;
        /// <summary>
        /// The nonce is this random 4-byte prefix plus the 8-byte chunk counter: 12 bytes, never
        /// repeated under one key.
        /// </summary>
        private readonly byte[] _prefix = RandomNumberGenerator.GetBytes(4);
        private readonly byte[] _buffer = new byte[ChunkSize];
        private int _filled;
        private long _counter;
        private bool _finished;

        public ChunkWriter(Stream output, byte[] key) { _out = output; _aes = new AesGcm(key, tagSizeInBytes: 16); }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public void Write(ReadOnlySpan<byte> data)
        {
            while (data.Length > 0)
            {
                // A buffer filled exactly to ChunkSize is flushed only when more data arrives, so
                // a full final buffer becomes the last chunk instead of being followed by an empty
                // one.
                if (_filled == ChunkSize) Flush(last: false);
                var take = Math.Min(data.Length, ChunkSize - _filled);
                data[..take].CopyTo(_buffer.AsSpan(_filled));
                _filled += take;
                data = data[take..];
            }
        }

        /// <summary>Must be called at the end: without the <c>last</c> chunk the backup cannot be read back. Idempotent.</summary>
        public void Finish()
        {
            if (_finished) return;
            Flush(last: true);
            _finished = true;
        }

        private void Flush(bool last)
        {
            var nonce = Nonce(_prefix, _counter);
            var cipher = new byte[_filled];
            var tag = new byte[16];
            _aes.Encrypt(nonce, _buffer.AsSpan(0, _filled), cipher, tag, Aad(_counter, last));
            var len = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(len, _filled);
            // On disk a chunk takes 12 + 4 + len + 16 bytes; a full one is 1,048,576 + 32 =
            // 1,048,608.
            _out.Write(nonce);
            _out.Write(len);
            _out.Write(cipher);
            _out.Write(tag);
            _counter++;
            _filled = 0;
        }

        /// <summary>
        /// Disposing never calls Finish and never closes the output stream, which stays with the
        /// caller.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) _aes.Dispose(); base.Dispose(disposing); }
        /// <summary>
        /// Writes nothing: only a full buffer or Finish emits a chunk, so flushing adds no short
        /// chunks.
        /// </summary>
        public override void Flush() { }
        public override bool CanRead => false; public override bool CanSeek => false; public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException(); public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>Reads back what ChunkWriter wrote: one chunk at a time, so only one chunk is ever in memory.</summary>
    private sealed class ChunkReader : Stream
    {
        /// <summary>
        /// Must support Position and Length, as a FileStream does; on a non-seekable stream Length
        /// throws NotSupportedException at the first chunk.
        /// </summary>
        private readonly Stream _in;
        private readonly AesGcm _aes;
        private byte[] _plain = [];
        private int _pos;
        private long _counter;
        private bool _sawLast;

        public ChunkReader(Stream input, byte[] key) { _in = input; _aes = new AesGcm(key, tagSizeInBytes: 16); }

        /// <summary>A stream that ended without its terminating chunk was cut.</summary>
        public void EnsureFinished() { if (_failure != null) throw _failure; if (!_sawLast) throw new InvalidDataException("The encrypted backup is cut short."); }

        /// <summary>Mono's GZipStream takes an exception from the stream it reads for its end; EnsureFinished throws it again.</summary>
        private Exception? _failure;

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public int Read(Span<byte> destination)
        {
            // Loops because a chunk may hold zero bytes; 0 is returned only after the last chunk
            // was consumed.
            while (_pos >= _plain.Length)
            {
                if (_sawLast) return 0;
                try { NextChunk(); } catch (Exception e) { _failure = e; throw; }
            }
            var n = Math.Min(destination.Length, _plain.Length - _pos);
            _plain.AsSpan(_pos, n).CopyTo(destination);
            _pos += n;
            return n;
        }

        private void NextChunk()
        {
            var head = new byte[16];
            // One byte first: a clean end here means the last chunk is missing, while a partly
            // present head makes ReadExactly throw EndOfStreamException.
            if (_in.Read(head, 0, 1) == 0) throw new InvalidDataException("The encrypted backup is cut short.");  // the stream ended before its last chunk
            _in.ReadExactly(head.AsSpan(1));
            var nonce = head.AsSpan(0, 12).ToArray();
            var len = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(12, 4));
            // The length is not authenticated yet; the bound keeps a damaged value from forcing a
            // huge allocation.
            if (len is < 0 or > ChunkSize) throw new InvalidDataException("The encrypted backup is damaged.");
            var cipher = new byte[len]; var tag = new byte[16];
            _in.ReadExactly(cipher);
            _in.ReadExactly(tag);
            // A chunk counts as the last one when the stream ends right after it. Bytes cut off or appended
            // change that flag, so the tag no longer matches: the same failure as a changed byte.
            var last = _in.Position >= _in.Length;
            var plain = new byte[len];
            try { _aes.Decrypt(nonce, cipher, tag, plain, Aad(_counter, last)); }
            catch (CryptographicException) { throw new InvalidDataException("Wrong passphrase, or the encrypted backup is damaged or has been changed."); }
            _plain = plain;
            _pos = 0;
            _counter++;
            _sawLast = last;
        }

        protected override void Dispose(bool disposing) { if (disposing) _aes.Dispose(); base.Dispose(disposing); }
        public override void Flush() { }
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException(); public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    // 8 bytes of index + 1 byte of "last chunk": a chunk cannot be moved, repeated, or passed off as the last one.
    private static byte[] Aad(long counter, bool last)
    {
        // Example: chunk 2, not last, gives 02 00 00 00 00 00 00 00 00.
        var aad = new byte[9];
        BinaryPrimitives.WriteInt64LittleEndian(aad, counter);
        aad[8] = (byte)(last ? 1 : 0);
        return aad;
    }

    private static byte[] Nonce(byte[] prefix, long counter)
    {
        var nonce = new byte[12];
        prefix.CopyTo(nonce, 0);
        BinaryPrimitives.WriteInt64LittleEndian(nonce.AsSpan(4), counter);
        return nonce;
    }
}
