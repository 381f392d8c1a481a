/*
 * Builds and parses backup filenames of the form database_yyyyMMdd_HHmmss_KIND plus an extension
 * and an optional encrypted suffix. For joins a sanitized database name, the UTC time, the kind
 * and a normalized extension. Parse reverses this with one regex. The regex and NormalizeExtension
 * reject the same extensions (.egz, .partial, .tmp, .json).
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ExpressGuard.Core.Config;

namespace ExpressGuard.Core.Engine;

public static class FileNames
{
    public const string EncryptedSuffix = ".egz";
    public const string DefaultExtension = ".bak";

    /// <summary>
    /// The db group is greedy, so underscores inside a database name stay in db. The lookahead
    /// rejects reserved extensions in any case.
    /// </summary>
    private static readonly Regex Pattern = new(@"^(?<db>.+)_(?<t>\d{8}_\d{6})_(?<k>FULL|DIFF|LOG)(?<ext>\.(?!(?i:egz|partial|tmp|json)(?:\.|$))[A-Za-z0-9]{1,8})(?<enc>\.egz)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Filename-safe form of an identifier.</summary>
    public static string Sanitize(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
            sb.Append(Path.GetInvalidFileNameChars().Contains(c) || c is ',' or ' ' ? '_' : c);
        // Spaces are already replaced, so this trims only outer dots: "..db." becomes "db".
        var clean = sb.ToString().Trim('.', ' ');
        // Empty input or all dots yields "_", so a name never starts with a bare underscore
        // separator.
        return clean.Length == 0 ? "_" : clean;
    }

    /// <summary>Naming: db_yyyyMMdd_HHmmss_{FULL|DIFF|LOG}.bak[.egz].</summary>
    public static string For(string database, BackupKind kind, DateTime utc, bool encrypted = false, string extension = DefaultExtension)
        => $"{Sanitize(database)}_{utc.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}_{kind.ToString().ToUpperInvariant()}{NormalizeExtension(extension, DefaultExtension)}{(encrypted ? EncryptedSuffix : "")}";

    /// <summary>Normalizes configured backup extensions.</summary>
    public static string NormalizeExtension(string? text, string fallback)
    {
        var ext = (text ?? "").Trim();
        // Accepts "bak" as well as ".bak".
        if (ext.Length > 0 && ext[0] != '.') ext = "." + ext;
        // Empty text, or more than eight letters or digits, falls back.
        if (!Regex.IsMatch(ext, @"^\.[A-Za-z0-9]{1,8}$")) return fallback;
        if (ext.Equals(EncryptedSuffix, StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".partial", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".json", StringComparison.OrdinalIgnoreCase)) return fallback;
        // Lowercases, so "BAK" becomes ".bak".
        return ext.ToLowerInvariant();
    }

    /// <summary>Inverse of For(): recovers database, UTC timestamp, kind and encryption flag from a backup filename.</summary>
    public static ParsedName? Parse(string fileName)
    {
        var m = Pattern.Match(Path.GetFileName(fileName));
        if (!m.Success) return null;
        // Regex-valid but impossible times, such as month 13, fail here and return null; the
        // result has Utc kind.
        if (!DateTime.TryParseExact(m.Groups["t"].Value, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)) return null;
        return new ParsedName(m.Groups["db"].Value, t, Enum.Parse<BackupKind>(m.Groups["k"].Value, true), m.Groups["enc"].Success);
    }
}

public sealed record ParsedName(string Database, DateTime TimeUtc, BackupKind Kind, bool Encrypted);
