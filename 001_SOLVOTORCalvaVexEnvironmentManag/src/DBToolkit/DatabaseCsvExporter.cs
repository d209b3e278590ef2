/*
 * Dumps one environment's assets, documents, fonts and, when present, templates into a zip of CSV
 * entries, adds a metadata record, and loads such a zip back through the same data access layer.
 * Export writes every table first, then fetches the migration version, then writes the metadata
 * and saves. That version names both the default file and the metadata. Import reads the same
 * entries in the same order, and templates are optional on both sides.
 */
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.Database;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.Zip;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit;

public sealed class DatabaseCsvExporter
{
    private readonly DataAccessLayer dataAccessLayer;
    private readonly string sqlConnectionString;

    /// <summary>
    /// The connection string is kept as well as handed to the data access layer, because the export
    /// metadata later pulls the server name out of it.
    /// </summary>
    public DatabaseCsvExporter(string sqlConnectionString)
    {
        this.sqlConnectionString = sqlConnectionString;
        dataAccessLayer = new DataAccessLayer(sqlConnectionString);
    }

    public async Task<string> ExportAsync(string directory, string environment, string fileName = null)
    {
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var zipArchiveCsvWriter = new ZipArchiveCsvWriter();
        await ExportAllAsync(zipArchiveCsvWriter, environment);
        var migrationVersion = await dataAccessLayer.GetMigrationVersionAsync();

        // With environment "prod" and migration version "42" the default name is "prod_42.zip"; a
        // caller-supplied name is used as given, with no extension added.
        fileName = string.IsNullOrEmpty(fileName)
                       ? environment + "_" + migrationVersion + ".zip"
                       : fileName;
        var exportPath = Path.Combine(directory, fileName);

        await zipArchiveCsvWriter.WriteMetadataAsync(new ExportMetadata(migrationVersion, environment, sqlConnectionString));
        await zipArchiveCsvWriter.SaveAsync(exportPath);

        return exportPath;
    }

    /// <summary>
    /// A missing assets, documents or fonts entry makes ReadAsync throw ArgumentException before
    /// that table is written, although the tables before it have already been passed to
    /// WriteRowsAsync.
    /// </summary>
    public async Task ImportAsync(string file, string environmentName = null)
    {
        using var zipArchiveCsvReader = new ZipArchiveCsvReader(file);
        await ImportAllAsync(zipArchiveCsvReader, environmentName);
    }

    private async Task ExportAllAsync(ZipArchiveCsvWriter zipArchiveCsvWriter, string environment)
    {
        await zipArchiveCsvWriter.WriteAsync("assets", await dataAccessLayer.GetRowsAsync("assets", environment));
        await zipArchiveCsvWriter.WriteAsync("documents",
                                             await dataAccessLayer.GetRowsAsync("documents", environment));
        await zipArchiveCsvWriter.WriteAsync("fonts", await dataAccessLayer.GetRowsAsync("fonts", environment));
        // A null result means no templates entry is written, so an export may lack templates.csv;
        // ImportAllAsync matches this by reading templates as not mandatory.
        var rows = await dataAccessLayer.GetRowsAsync("templates", environment, false);
        if (rows != null)
        {
            await zipArchiveCsvWriter.WriteAsync("templates", rows);
        }
    }

    private async Task ImportAllAsync(ZipArchiveCsvReader zipArchiveCsvReader, string environmentName = null)
    {
        await dataAccessLayer.WriteRowsAsync("assets", zipArchiveCsvReader.ReadAsync("assets"), environmentName);
        await dataAccessLayer.WriteRowsAsync("documents", zipArchiveCsvReader.ReadAsync("documents"), environmentName);
        await dataAccessLayer.WriteRowsAsync("fonts", zipArchiveCsvReader.ReadAsync("fonts"), environmentName);
        var templateRows = zipArchiveCsvReader.ReadAsync("templates", false);
        if (templateRows != null)
        {
            await dataAccessLayer.WriteRowsAsync("templates", templateRows, environmentName);
        }
    }
}
