/*
 * Builds a zip archive in memory, one CSV entry per table plus a JSON metadata entry, then copies
 * it to a file. Write calls must run one after another because a create-mode archive allows only
 * one open entry stream. SaveAsync must come last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.Models;
using CsvHelper;
using Newtonsoft.Json;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.Zip;

internal sealed class ZipArchiveCsvWriter : IDisposable
{
    private readonly MemoryStream memoryStream;
    private readonly ZipArchive zipArchive;

    public ZipArchiveCsvWriter()
    {
        memoryStream = new MemoryStream();
        // leaveOpen is true, so disposing the archive writes its central directory but leaves
        // memoryStream readable for SaveAsync to copy.
        zipArchive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true);
    }

    public void Dispose()
    {
        zipArchive.Dispose();
        memoryStream.Dispose();
    }

    public async Task WriteAsync(string table, IAsyncEnumerable<List<string>> rows)
    {
        var entry = zipArchive.CreateEntry($"{table}.csv");
        // The await using declarations dispose csv, writer and entry stream in reverse order when
        // the method returns, which flushes the rows into the entry.
        await using var entryStream = entry.Open();
        await using var sw = new StreamWriter(entryStream);
        await using var csv = new CsvWriter(sw, CultureInfo.InvariantCulture);

        await foreach (var row in rows)
        {
            foreach (var field in row)
            {
                csv.WriteField(field);
            }

            await csv.NextRecordAsync();
        }
    }

    public async Task WriteMetadataAsync(ExportMetadata exportMetadata)
    {
        var entryMetadata = zipArchive.CreateEntry("metadata.json");
        await using var entryStreamMetadata = entryMetadata.Open();
        await using var swMetadata = new StreamWriter(entryStreamMetadata);
        var serializerMetadata = new JsonSerializer()
        {
            Culture = CultureInfo.InvariantCulture,
            Formatting = Formatting.Indented
        };

        serializerMetadata.Serialize(swMetadata, exportMetadata);
    }

    public async Task SaveAsync(string file)
    {
        await using var zipFile = new FileStream(file, FileMode.Create);
        // Closing the archive here completes its bytes in memoryStream, and no entries can be
        // added afterwards.
        zipArchive.Dispose();
        memoryStream.Seek(0, SeekOrigin.Begin);
        await memoryStream.CopyToAsync(zipFile);
    }
}
