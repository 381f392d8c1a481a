using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace ExpressGuard.Core.Config;

/// <summary>
/// Passwords the GUI stores for the service. The file is DPAPI-protected with
/// LocalMachine scope, so the key is tied to the computer, and it is locked down
/// with a DACL granting only Administrators and SYSTEM.
///</summary>
public static class CredentialStore
{
    /// <summary>
    /// Fixed entropy mixed into DPAPI; changing this string makes every existing file unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ExpressGuard.Credentials.v2");

    public static Dictionary<string, string> Load(string? path = null)
    {
        path ??= Paths.CredentialFile;
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return result;

        // Throws CryptographicException when the file was protected on another machine or with
        // other entropy; Load lets it propagate, and Has and TryGet catch it.
        byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.LocalMachine);
        try
        {
            // A file holding JSON null yields an empty set rather than failing.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(plain) ?? new();
            // Copies into a case-insensitive dictionary, so keys differing only in case collapse
            // to one entry, the last one read winning.
            foreach (var (key, value) in dict) result[key] = value;
        }
        finally
        {
            // Wipes the decrypted JSON bytes; the strings already built from them stay in memory.
            CryptographicOperations.ZeroMemory(plain);
        }
        return result;
    }

    public static void Save(IReadOnlyDictionary<string, string> entries, string? path = null)
    {
        path ??= Paths.CredentialFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(entries);
        try
        {
            // Only the protected bytes reach disk; the plain JSON never does.
            byte[] protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, protectedBytes);
            // The ACL is applied to the temp file before the move, so the real path never holds a
            // loosely permitted copy. A false return is ignored and the save still goes ahead.
            RestrictToAdministrators(temp);
            // Replacing in one move means a crash leaves either the old file or the new one, never
            // a half-written file.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Replaces the file's ACL with one that grants full control to Administrators and
    /// SYSTEM only, without inheritance. Returns false when the ACL could not be applied,
    /// e.g. the file is missing, the process is not elevated, or not on Windows.
    /// </summary>
    public static bool RestrictToAdministrators(string file)
    {
        try
        {
            var info = new FileInfo(file);
            var acl = new FileSecurity();
            acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            acl.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                FileSystemRights.FullControl, AccessControlType.Allow));
            acl.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl, AccessControlType.Allow));
            info.SetAccessControl(acl);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or PlatformNotSupportedException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Read-modify-write with no lock; two concurrent writers can lose one another's change.
    /// </summary>
    public static void Set(string key, string secret, string? path = null)
    {
        var all = Load(path);
        all[key] = secret;
        Save(all, path);
    }

    public static void Remove(string key, string? path = null)
    {
        var all = Load(path);
        // Skips rewriting the file when the key was absent.
        if (all.Remove(key))
            Save(all, path);
    }

    /// <summary>
    /// True when a non-empty password or key is stored for this entry; false also
    /// when the stored passwords cannot be read.
    /// </summary>
    public static bool Has(string key, string? path = null)
    {
        try
        {
            // An empty stored string counts as not stored.
            return Load(path).TryGetValue(key, out var value) && value.Length > 0;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or JsonException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the stored secret, or null with a human-readable reason when none is
    /// stored for the key or the file cannot be read.
    /// </summary>
    public static string? TryGet(string key, out string? error, string? path = null)
    {
        error = null;
        try
        {
            if (Load(path).TryGetValue(key, out var value) && value.Length > 0)
                return value;
            error = "No password or key is stored for this entry. Edit it and enter it.";
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or JsonException or UnauthorizedAccessException)
        {
            error = "The stored passwords could not be read (the file is from another computer, or this Windows account may not read it). Run as an administrator and enter them again.";
        }

        return null;
    }
}
