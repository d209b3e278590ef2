/*
 * Deletes the records listed in a ghost record report zip, one table at a time, through the data
 * access layer.
 */
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.Database;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.Zip;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit;

public sealed class GhostRecordsCleaner
{
    private readonly DataAccessLayer dataAccessLayer;

    public GhostRecordsCleaner(string sqlConnectionString)
    {
        dataAccessLayer = new DataAccessLayer(sqlConnectionString);
    }

    public async Task Clean(string file)
    {
        using var reader = new ZipArchiveCsvReader(file);

        await CleanupResource(reader, "assets");
        await CleanupResource(reader, "documents");
        await CleanupResource(reader, "fonts");
    }

    private async Task CleanupResource(ZipArchiveCsvReader reader, string resource)
    {
        IAsyncEnumerable<IEnumerable<string>> rows;

        // ReadAsync throws ArgumentException at call time when the entry is absent, because only
        // its row iteration is deferred. A report has no entry for a table without ghost records,
        // so that table is skipped.
        try
        {
            rows = reader.ReadAsync(resource);
        }
        catch (ArgumentException)
        {
            return;
        }

        await dataAccessLayer.DeleteGhostRecordsAsync(resource, rows);
    }
}
