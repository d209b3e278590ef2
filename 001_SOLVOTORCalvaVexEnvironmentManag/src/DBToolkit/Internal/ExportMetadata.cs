/*
 * Holds the migration version, export environment, UTC creation time and database server name that
 * are written into an export zip.
 */
using System.Text.RegularExpressions;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal;

internal sealed class ExportMetadata
{
    public ExportMetadata(string migrationVersion, string environment, string sqlConnectionString)
    {
        MigrationVersion = migrationVersion;
        MigrationDateTime = DateTime.UtcNow;
        Environment = environment;
        DbServer = GetDbServer(sqlConnectionString);
    }

    public string MigrationVersion { get; set; }
    public DateTime MigrationDateTime { get; set; }
    public string Environment { get; set; }
    public string DbServer { get; set; }

    /// <summary>
    /// Takes the text after "server=" up to the next semicolon or the end, ignoring case, so
    /// "Server=db1;Port=5432;" and "Port=5432;Server=db1" give "db1"; without a match DbServer is empty.
    /// </summary>
    private static string GetDbServer(string sqlConnectionString)
    {
        var regex = new Regex("server=([^;]+)", RegexOptions.IgnoreCase);
        var match = regex.Match(sqlConnectionString);
        return match.Groups[1].Value;
    }
}
