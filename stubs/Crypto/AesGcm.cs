// Stand-in for System.Security.Cryptography.AesGcm and Rfc2898DeriveBytes.Pbkdf2 on net48 under Mono:
// the package that brings AesGcm to net48 calls BCrypt.dll, which Mono lacks. The cipher work is done
// by BouncyCastle's GcmBlockCipher; only the members BackupCrypto calls are here.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Net48Crypto;

public sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSize;

    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        if (key.Length is not (16 or 24 or 32)) throw new CryptographicException("The key must be 128, 192 or 256 bits.");
        _key = (byte[])key.Clone();
        _tagSize = tagSizeInBytes;
    }

    private GcmBlockCipher Cipher(bool encrypt, byte[] nonce, byte[]? aad)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce, aad));
        return gcm;
    }

    public void Encrypt(byte[] nonce, ReadOnlySpan<byte> plaintext, byte[] ciphertext, byte[] tag, byte[]? associatedData = null)
    {
        var gcm = Cipher(true, nonce, associatedData);
        var output = new byte[gcm.GetOutputSize(plaintext.Length)];
        var n = gcm.ProcessBytes(plaintext.ToArray(), 0, plaintext.Length, output, 0);
        gcm.DoFinal(output, n);
        // BouncyCastle appends the tag to the ciphertext; AesGcm hands them back apart.
        Buffer.BlockCopy(output, 0, ciphertext, 0, plaintext.Length);
        Buffer.BlockCopy(output, plaintext.Length, tag, 0, _tagSize);
    }

    public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[]? associatedData = null)
    {
        var gcm = Cipher(false, nonce, associatedData);
        var input = new byte[ciphertext.Length + tag.Length];
        Buffer.BlockCopy(ciphertext, 0, input, 0, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, input, ciphertext.Length, tag.Length);
        var output = new byte[gcm.GetOutputSize(input.Length)];
        try
        {
            var n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
            gcm.DoFinal(output, n);
        }
        catch (InvalidCipherTextException ex) { throw new CryptographicException("The authentication tag does not match.", ex); }
        Buffer.BlockCopy(output, 0, plaintext, 0, ciphertext.Length);
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}

public static class Rfc2898Extensions
{
    extension(Rfc2898DeriveBytes)
    {
        /// <summary>The static PBKDF2 of .NET 6, over the instance API that net48 has.</summary>
        public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var kdf = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
            return kdf.GetBytes(outputLength);
        }
    }
}
