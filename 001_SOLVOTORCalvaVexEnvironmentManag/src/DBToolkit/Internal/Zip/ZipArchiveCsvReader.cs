/*
 * Reads named CSV entries from a zip as lazy row streams. The header row comes first, then each
 * data row with exactly as many fields as the header has.
 */
using CsvHelper;
using System.Globalization;
using System.IO.Compression;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.Zip;

internal sealed class ZipArchiveCsvReader : IDisposable
{
    private readonly ZipArchive zipArchive;

    public ZipArchiveCsvReader(string path)
    {
        zipArchive = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read, false);
    }

    public void Dispose()
    {
        zipArchive.Dispose();
    }

    /// <summary>
    /// The entry lookup runs at call time and only row reading is deferred, so callers can catch a
    /// missing table here. The two-argument overload returns null instead when mandatory is false.
    /// </summary>
    public IAsyncEnumerable<IEnumerable<string>> ReadAsync(string table)
    {
        var entry = zipArchive.GetEntry(table + ".csv");

        if (entry == null)
        {
            throw new ArgumentException("Table '" + table + "' does not exist");
        }

        return ReadRowsFromEntryAsync(entry);
    }

    public IAsyncEnumerable<IEnumerable<string>> ReadAsync(string table, bool mandatory)
    {
        var entry = zipArchive.GetEntry(table + ".csv");

        if (entry != null)
        {
            return ReadRowsFromEntryAsync(entry);
        }

        return mandatory ? throw new ArgumentException("Table '" + table + "' does not exist") : null;
    }

    private static async IAsyncEnumerable<IEnumerable<string>> ReadRowsFromEntryAsync(ZipArchiveEntry entry)
    {
        await using var stream = entry.Open();
        using var reader = new StreamReader(stream);
        using var csv = new CsvReader(reader, CultureInfo.InvariantCulture);

        // The first read plus ReadHeader consume the header line, which is yielded first so
        // consumers see the column names before any data.
        await csv.ReadAsync();
        csv.ReadHeader();
        yield return csv.HeaderRecord;

        while (await csv.ReadAsync())
        {
            var row = new List<string>();
            for (var i = 0; i < csv.HeaderRecord.Length; i++)
            {
                row.Add(csv.GetField(i));
            }

            yield return row;
        }
    }
}
