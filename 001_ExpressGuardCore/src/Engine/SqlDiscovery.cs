using System.Data.Sql;
using Microsoft.Win32;

namespace ExpressGuard.Core.Engine;

/// <summary>Find SQL Server instances on this machine and on the network. We enumerate;
/// nobody types connection strings unless they want to.</summary>
public sealed record FoundInstance(string Server, string Version, bool IsLocal);

public static class SqlDiscovery
{
    public static IReadOnlyList<FoundInstance> FindLocal()
    {
        var found = new List<FoundInstance>();
        // Both registry views are read so that 32-bit and 64-bit installs are both found;
        // duplicates across views are skipped.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var names = hive.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                if (names is null) continue;
                foreach (var instance in names.GetValueNames())
                {
                    var server = LocalServerName(instance);
                    // The first view to list a name wins, so its version is the one kept.
                    if (found.Any(f => f.Server.Equals(server, StringComparison.OrdinalIgnoreCase))) continue;
                    var version = "";
                    // The value is the instance's setup key name, which is where its version is
                    // stored.
                    if (names.GetValue(instance) is string mid)
                    {
                        using var setup = hive.OpenSubKey($@"SOFTWARE\Microsoft\Microsoft SQL Server\{mid}\Setup");
                        version = setup?.GetValue("Version") as string ?? "";
                    }
                    found.Add(new FoundInstance(server, version, IsLocal: true));
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException
                                           or UnauthorizedAccessException or IOException) { }
        }
        return found;
    }

    public static string LocalServerName(string instanceName) =>
        instanceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "." : @".\" + instanceName;

    /// <summary>What SQL Server Browser sees on the network. Best user experience, but
    /// SQLBrowser is disabled by default and the enumeration can take seconds, so this
    /// runs off-thread and callers degrade gracefully when it returns nothing.</summary>
    public static Task<IReadOnlyList<FoundInstance>> FindNetworkAsync() => Task.Run<IReadOnlyList<FoundInstance>>(() =>
    {
        var found = new List<FoundInstance>();
        try
        {
            foreach (System.Data.DataRow row in SqlDataSourceEnumerator.Instance.GetDataSources().Rows)
            {
                var machine = Convert.ToString(row["ServerName"]) ?? "";
                // Rows without a machine name can't be connected to, so they are dropped.
                if (machine.Length == 0) continue;
                var instance = row["InstanceName"] is DBNull ? "" : Convert.ToString(row["InstanceName"]) ?? "";
                var version = row["Version"] is DBNull ? "" : Convert.ToString(row["Version"]) ?? "";
                found.Add(new FoundInstance(instance.Length > 0 ? machine + @"\" + instance : machine,
                                            version, IsLocal: false));
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException
                                       or System.Data.Common.DbException or PlatformNotSupportedException
                                       or TimeoutException or NotImplementedException) { }
        return found;
    });

    /// <summary>
    /// Is this connection target this machine? Local means a localhost alias, machine name,
    /// or the machine's fully-qualified name (with or without a \instance and ,port).
    /// 'dnsName' is the machine's full DNS name, which may be null when it isn't known.
    /// </summary>
    public static bool IsLocalServer(string server, string machineName, string? dnsName = null)
    {
        var host = (server ?? "").Trim();
        // The "tcp:" prefix is stripped first, so "tcp:." is still recognized as local.
        if (host.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) host = host[4..];
        // The instance and port are cut off, so "HOST\SQL,1433" compares as "HOST".
        var cut = host.IndexOfAny(['\\', ',']);
        if (cut >= 0) host = host[..cut];
        host = host.Trim();
        // An empty target counts as local.
        if (host.Length == 0) return true;
        if (host.ToLowerInvariant() is "." or "(local)" or "localhost" or "127.0.0.1" or "::1" or "[::1]") return true;
        if (host.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase)) return true;
        if (!host.Equals(machineName, StringComparison.OrdinalIgnoreCase))
        {
            var isDns = dnsName is not null && host.Equals(dnsName, StringComparison.OrdinalIgnoreCase);
            // A name that starts with the machine name plus a dot counts as that machine's fully
            // qualified name even when dnsName is unknown.
            if (!isDns && !host.StartsWith(machineName + ".", StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    /// <summary>Capability heuristic when we cannot probe: compressed native backups are
    /// assumed supported on every edition except Express.</summary>
    public static bool SupportsBackupCompression(string serverInfo) =>
        !serverInfo.Contains("Express", StringComparison.OrdinalIgnoreCase);
}
