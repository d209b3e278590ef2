/*
 * The jobs that run against PostgreSQL alone: CSV zip export and import (12), deleting environment
 * rows (13), deleting the rows of a ghost-record report (15) and the data.xml import from a local
 * folder (16).
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging.Abstractions;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.ImportFromDataXml;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.ImportFromDataXml.Sources;
using Xunit;
using static SOLVOTOR.Tests.TestDatabase;

namespace SOLVOTOR.Tests;

/// <summary>
/// Sharing the xUnit collection name "database" makes xUnit run these tests one after another with
/// the other classes in that collection instead of in parallel. That matters because they all use
/// one PostgreSQL database, and CleanAllAsync below empties whole tables.
/// </summary>
[Collection("database")]
public class DatabaseJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own temporary
    /// directory for zips, reports and share folders.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("db-jobs-").FullName;

    /// <summary>
    /// Deletes the test's directory recursively, including whatever the test wrote into it; xUnit
    /// calls this after each test.
    /// </summary>
    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task CsvExportImportsBackUnderAnotherEnvironmentName()
    {
        // The underscore is a single-character wildcard in SQL LIKE. Replacing every underscore in
        // the name with 'x' gives a different environment that a LIKE comparison on this name
        // would still match.
        var source = NewEnvironmentName("Export_");
        // An environment that the name would match as a LIKE pattern is not exported.
        await InsertFileRowAsync("assets", source.Replace('_', 'x'), Guid.NewGuid(), "/other.png");
        // The uuid is kept so the row imported under the new environment can be checked to carry
        // the same uuid.
        var asset = Guid.NewGuid();
        // The values test the CSV round trip. The file_size is beyond the int range, resolution is
        // a fractional real, and info holds both quotes and a comma, so it needs CSV quoting.
        // meta_data is left null, which the read-back expects.
        await ExecuteAsync(
            "INSERT INTO assets (uuid, environment, name, path, parent_path, tree_depth, type, timestamp_file_info_refreshed, file_size, is_legacy_record, resolution, info) " +
            "VALUES ($1, $2, 'a.png', '/img/a.png', '/img', 2, 0, $3, 123456789012, true, 72.5, 'some \"info\", with comma')",
            asset, source, new DateTime(2024, 5, 6, 7, 8, 9));
        // One row in each of the other three tables, so the import is checked to carry every table
        // and not only assets.
        await InsertFileRowAsync("documents", source, Guid.NewGuid(), "/d.pdf");
        await InsertFileRowAsync("fonts", source, Guid.NewGuid(), "/f.ttf");
        await InsertFileRowAsync("templates", source, Guid.NewGuid(), "/t.json");
        var exporter = new DatabaseCsvExporter(ConnectionString);

        // Returns the path of the zip it wrote into the given directory. Its name is the
        // environment name plus the fixed suffix asserted below, so it does not depend on the
        // current time.
        var zip = await exporter.ExportAsync(_directory, source);
        var target = NewEnvironmentName("Import");
        // Reads back the same zip and writes its rows under the target name, so the source rows
        // and the imported rows can sit side by side.
        await exporter.ImportAsync(zip, target);
        // The import has closed the zip file it read.
        Assert.DoesNotContain(Directory.GetFiles("/proc/self/fd"), fd => { try { return new FileInfo(fd).LinkTarget == zip; } catch (IOException) { return false; } });

        // Checked after the import, so the import did not rename or move the zip.
        Assert.Equal(Path.Combine(_directory, source + "_20240101000000_Initial.zip"), zip);
        var imported = await QueryAsync(
            "SELECT uuid, name, path, parent_path, tree_depth, timestamp_file_info_refreshed, file_size, is_legacy_record, resolution, info, meta_data FROM assets WHERE environment = $1",
            target);
        // Each expected element must have the same CLR type as the column reader returns, because
        // boxed values are compared with Equals. A float 72.5f matches a real column where a
        // double 72.5 would not, and 123456789012L matches a bigint.
        Assert.Equal(new object?[] { asset, "a.png", "/img/a.png", "/img", 2, new DateTime(2024, 5, 6, 7, 8, 9), 123456789012L, true, 72.5f, "some \"info\", with comma", null },
            Assert.Single(imported));
        foreach (var table in new[] { "documents", "fonts", "templates" })
            Assert.Equal(1, await CountAsync(table, target));
        // Besides the per-table CSV files, the archive carries a metadata.json entry.
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Contains(archive.Entries, entry => entry.Name == "metadata.json");

        // An export without templates still imports.
        var withoutTemplates = Path.Combine(_directory, "without-templates.zip");
        // Works on a copy so the original export stays unchanged.
        File.Copy(zip, withoutTemplates);
        // Update mode allows deleting an entry, and disposing the archive writes the change back
        // to the file before the import reads it. The null-forgiving GetEntry would throw if the
        // export had no templates.csv, so this also checks that the entry exists.
        using (var archive = ZipFile.Open(withoutTemplates, ZipArchiveMode.Update))
            archive.GetEntry("templates.csv")!.Delete();
        // A third name, so these rows do not mix with the earlier import's rows.
        var third = NewEnvironmentName("NoTemplates");
        await exporter.ImportAsync(withoutTemplates, third);
        Assert.Equal(1, await CountAsync("assets", third));
        Assert.Equal(0, await CountAsync("templates", third));
    }

    [Fact]
    public async Task CleanerRemovesOneEnvironmentInAnyCaseThenEverything()
    {
        // The kept name differs only where the cleaned name has underscores, so a LIKE-based
        // delete would remove both.
        var cleaned = NewEnvironmentName("Clean_");
        // An environment that the cleaned name would match as a LIKE pattern.
        var kept = cleaned.Replace('_', 'x');
        // Each table gets one row for the cleaned environment and one for the look-alike
        // environment.
        foreach (var table in new[] { "assets", "fonts", "documents", "templates" })
        {
            await InsertFileRowAsync(table, cleaned, Guid.NewGuid(), "/x");
            await InsertFileRowAsync(table, kept, Guid.NewGuid(), "/x");
        }
        // Only the cleaned environment gets a template_collections row, so the check on the kept
        // environment below leaves that table out.
        await ExecuteAsync("INSERT INTO template_collections (uuid, environment, name) VALUES ($1, $2, 'c')", Guid.NewGuid(), cleaned);
        var cleaner = new Cleaner(ConnectionString, NullLogger<Cleaner>.Instance);

        // The name is passed in upper case. The cleaner must match environments regardless of
        // case, yet still treat underscores literally so the kept rows survive.
        await cleaner.CleanEnvironmentAsync(cleaned.ToUpperInvariant());

        foreach (var table in new[] { "assets", "fonts", "documents", "templates", "template_collections" })
            Assert.Equal(0, await CountAsync(table, cleaned));
        foreach (var table in new[] { "assets", "fonts", "documents", "templates" })
            Assert.Equal(1, await CountAsync(table, kept));

        // Removes every row from all five tables, including rows other tests left behind.
        await cleaner.CleanAllAsync();

        // The table names come from the fixed array, so interpolating them into the SQL only ever
        // builds these five queries.
        foreach (var table in new[] { "assets", "fonts", "documents", "templates", "template_collections" })
            Assert.Empty(await QueryAsync($"SELECT 1 FROM {table}"));
    }

    [Fact]
    public async Task GhostRecordsCleanerDeletesExactlyTheReportedRows()
    {
        var environment = NewEnvironmentName("Ghost_");
        var ghosts = new[] { Guid.NewGuid(), Guid.NewGuid() };
        // The same record in an environment that the name would match as a LIKE pattern stays.
        var lookalike = environment.Replace('_', 'x');
        // The look-alike row reuses the first ghost's uuid and path. A delete keyed on uuid alone,
        // or on a LIKE match of the environment, would also remove it.
        await InsertFileRowAsync("assets", lookalike, ghosts[0], $"/{ghosts[0]}.png");
        var alive = Guid.NewGuid();
        // Three rows in the environment: the two ghosts named in the report and one row the report
        // leaves out.
        foreach (var uuid in ghosts.Append(alive))
            await InsertFileRowAsync("assets", environment, uuid, $"/{uuid}.png");
        var document = Guid.NewGuid();
        // The report has no documents.csv, so this row must be left alone.
        await InsertFileRowAsync("documents", environment, document, "/d.pdf");
        // A report in the detector's form: upper-case header, quoted values; no documents or
        // fonts entry.
        var report = Path.Combine(_directory, "report.zip");
        // The writer is declared inside the archive's using block, so it is disposed and flushed
        // first, before the archive is disposed and written to disk.
        using (var archive = ZipFile.Open(report, ZipArchiveMode.Create))
        {
            await using var writer = new StreamWriter(archive.CreateEntry("assets.csv").Open());
            await writer.WriteLineAsync("ID,UUID,ENVIRONMENT,PATH");
            foreach (var uuid in ghosts)
                await writer.WriteLineAsync($"\"\"\"1\"\"\",\"\"\"{uuid}\"\"\",\"\"\"{environment.ToUpperInvariant()}\"\"\",\"\"\"/{uuid}.png\"\"\"");
        }

        // Takes only the report's path and reads the rows to delete from it.
        await new GhostRecordsCleaner(ConnectionString).Clean(report);

        // Only the row left out of the report remains in this environment.
        Assert.Equal(new object?[] { alive }, Assert.Single(await QueryAsync("SELECT uuid FROM assets WHERE environment = $1", environment)));
        Assert.Equal(1, await CountAsync("documents", environment));
        Assert.Equal(1, await CountAsync("assets", lookalike));
    }

    [Fact]
    public async Task DataXmlImporterImportsALocalFolderForRealOrAsADryRun()
    {
        // Environment names are lower case, as DataFile keeps them and as they are on the share.
        var environment = NewEnvironmentName("xml");
        // LocalSource reads the share from disk, with one folder per environment under
        // Environments.
        var root = Path.Combine(_directory, "share");
        var envRoot = Path.Combine(root, "Environments", environment);
        var asset = Guid.NewGuid();
        var font = Guid.NewGuid();
        var duplicate = Guid.NewGuid();
        // Holds five items: a valid one, two with the same id, one whose id is not a guid, and one
        // with neither id nor path. Only the valid one and the first duplicate become file rows;
        // the other cases are written to the error report.
        Write(Path.Combine(envRoot, "Resources", "Assets", "data.xml"),
            $@"<Assets><items>
                 <item id=""{asset}"" name=""a.png"" relativePath=""img\a.png"" />
                 <item id=""{duplicate}"" name=""b.png"" relativePath=""img\b.png"" />
                 <item id=""{duplicate}"" name=""b2.png"" relativePath=""img\b2.png"" />
                 <item id=""not-a-guid"" name=""c.png"" relativePath=""img\c.png"" />
                 <item name=""broken.png"" />
               </items></Assets>");
        // No item lies under img/sub, so the folder row /img/sub asserted below can only come from
        // this directory on disk.
        Directory.CreateDirectory(Path.Combine(envRoot, "Resources", "Assets", "img", "sub"));
        // The per-asset fileInfo.xml supplies the row's metadata. The size "1,5 MB" is read with a
        // comma decimal as 1.5 × 1024 × 1024 = 1572864 bytes, and the subject element is stored as
        // raw XML in poi_subject.
        Write(Path.Combine(envRoot, "Private_Data", "Assets", asset.ToString(), "fileInfo.xml"),
            @"<fileInfo fileSize=""1,5 MB"" fileIndexed=""2024-05-06 07:08:09"" numPages=""1"" resolution=""300"" width=""10.5"" height=""20""><subject>sea</subject></fileInfo>");
        // The text of the cache's info.txt goes into the info column.
        Write(Path.Combine(envRoot, "Cache_Data", "Assets", asset.ToString(), "info.txt"), "Clipping path");
        Write(Path.Combine(envRoot, "Resources", "Fonts", "data.xml"),
            $@"<Fonts><items><item id=""{font}"" name=""f.ttf"" relativePath=""f.ttf"" family=""Serif"" style=""Bold"" /></items></Fonts>");
        // No Documents or Templates folder: the import must still complete.
        var errors = new FileInfo(Path.Combine(_directory, "errors.csv"));
        var importer = new DataXmlImporter(NullLogger<DataXmlImporter>.Instance, NullLoggerFactory.Instance);

        // A dry run writes no rows. Its error report is deleted so that the checks below read only
        // the report of the real run.
        await importer.ExecuteAsync(ConnectionString, new LocalSource(root), errors, dryRun: true);
        Assert.Equal(0, await CountAsync("assets", environment));
        errors.Delete();

        await importer.ExecuteAsync(ConnectionString, new LocalSource(root), errors, dryRun: false);

        // Ordering by type puts file rows (type 0) before folder rows (type 1). Within each type,
        // ordering by path puts /img/a.png before /img/b.png.
        var assets = await QueryAsync(
            "SELECT uuid, name, path, parent_path, tree_depth, type, file_size, timestamp_file_info_refreshed, width, poi_subject, info FROM assets WHERE environment = $1 ORDER BY type, path",
            environment);
        // Two files (a.png and the first b.png) plus two folders (/img and /img/sub); the non-guid
        // and broken items give no rows.
        Assert.Equal(4, assets.Count);
        Assert.Equal(new object?[] { asset, "a.png", "/img/a.png", "/img", 2, 0, 1572864L, new DateTime(2024, 5, 6, 7, 8, 9), 10.5f, "<subject>sea</subject>", "Clipping path" }, assets[0]);
        // Compares uuid, name, path and type; the slice [..3] takes the first three columns and
        // [5] adds the type. The first item with the duplicate id, b.png, wins over b2.png.
        Assert.Equal(new object?[] { duplicate, "b.png", "/img/b.png", 0 }, assets[1][..3].Append(assets[1][5]));
        Assert.Equal(new[] { "/img", "/img/sub" }, assets.Where(row => (int)row[5]! == 1).Select(row => (string)row[2]!));
        Assert.Equal(new object?[] { font, "Serif", "Bold" },
            Assert.Single(await QueryAsync("SELECT uuid, family, style FROM fonts WHERE environment = $1", environment)));
        var report = File.ReadAllText(errors.FullName);
        // Reported by the assets migrator, and saved once although the two migrators after it save too.
        Assert.Single(report.Split('\n'), line => line.Contains("Non-guid id"));
        // The item with no id or path is reported under this text.
        Assert.Contains("Broken item at datafile", report);
        Assert.Contains("Duplication by id", report);

        // A second run skips the environment that is already imported.
        await importer.ExecuteAsync(ConnectionString, new LocalSource(root), errors, dryRun: false);
        // The count is unchanged, so the rows were not written a second time.
        Assert.Equal(4, await CountAsync("assets", environment));

        // A failing stage fails the import instead of importing nothing: here the data file of an
        // upper-case environment folder, read under the lower-cased name this disk does not have.
        var mixedCase = Path.Combine(_directory, "mixed-case");
        // The folder name has upper-case letters. On a case-sensitive disk the lower-cased path
        // does not exist, which makes the fonts stage fail.
        Write(Path.Combine(mixedCase, "Environments", "Upper-" + environment, "Resources", "Fonts", "data.xml"), "<Fonts><items /></Fonts>");
        // ThrowsAnyAsync also accepts derived exception types. GetBaseException follows the inner
        // exceptions down to the first cause, which must be the missing-directory error.
        var failure = await Assert.ThrowsAnyAsync<Exception>(() => importer.ExecuteAsync(ConnectionString, new LocalSource(mixedCase), errors, dryRun: false));
        Assert.IsType<DirectoryNotFoundException>(failure.GetBaseException());
    }

    private static void Write(string path, string text)
    {
        // File.WriteAllText does not create missing folders, so the parent chain is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
}
