/*
 * Normalizes paths to forward-slash form and turns text fields into dates, numbers and byte sizes,
 * returning null when a value does not parse.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Parsing;

internal static class ResourceParser
{
    /// <summary>
    /// Example: "a\b\c.xml" becomes "/a/b/c.xml"; a path that already starts with '/' only gets its
    /// backslashes replaced.
    /// </summary>
    public static string ConvertPath(string path)
    {
        var locationPath = path.Replace('\\', '/');
        if (!locationPath.StartsWith('/'))
        {
            locationPath = $"/{locationPath}";
        }

        return locationPath;
    }

    public static string GetParentPath(string path)
    {
        var parentPath = ConvertPath(Path.GetDirectoryName(path)!);
        // A top-level item such as "/c.xml" or "c.xml" yields "/", which is returned as empty. For
        // a root path GetDirectoryName returns null, and ConvertPath then throws.
        return parentPath != "/" ? parentPath : string.Empty;
    }

    public static int GetTreeDepth(string relativePath)
    {
        // Counts slashes, so "/a/b/c.xml" has depth 3.
        return relativePath.Count(c => c == '/');
    }

    public static DateTime? ParseDate(string date)
    {
        // Empty input gives DateTime.MinValue, whereas unparseable text gives null.
        if (string.IsNullOrEmpty(date))
        {
            return DateTime.MinValue;
        }

        if (date.Contains('T'))
        {
            if (!DateTime.TryParse(date, out var result))
            {
                return null;
            }

            return result;
        }
        else
        {
            if (!DateTime.TryParseExact(date, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var result))
            {
                return null;
            }

            return result;
        }
    }

    public static double? ParseDouble(string value)
    {
        if (!double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
        {
            return null;
        }

        return result;
    }

    public static int? ParseInt(string value)
    {
        if (!int.TryParse(value, out var result))
        {
            return null;
        }

        return result;
    }

    public static long? ParseSize(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // A comma becomes a decimal point because ParseDouble's NumberStyles.Any treats ',' as a
        // thousands separator. Example: "1,5 MB" becomes "1.5MB", then 1.5 × 1048576 = 1572864.
        value = value.Replace(',', '.').Replace(" ", "");
        var multiplier = 1;

        if (value.Contains("kb", StringComparison.InvariantCultureIgnoreCase))
        {
            multiplier = 1024;
            value = value.Replace("kb", "", StringComparison.InvariantCultureIgnoreCase);
        }
        else if (value.Contains("mb", StringComparison.InvariantCultureIgnoreCase))
        {
            multiplier = 1024 * 1024;
            value = value.Replace("mb", "", StringComparison.InvariantCultureIgnoreCase);
        }

        // The cast truncates, and a failed parse stays null; an unknown suffix such as "gb" fails
        // to parse and gives null.
        return (long?)(ParseDouble(value) * multiplier);
    }
}
