/*
 * The jobs on tenant data in the file shares and dropzones, through the real classes joined as the
 * handlers join them (AzureClient, DataLocator, PostgresLocator, MyCpClient, TenantFinder), against
 * the cloud stand-in and PostgreSQL: the dropzone, ghost-record reports (14), the data.xml import
 * from a share (16), the export to environment.cdb (7) and the clean-up (6).
 */
using System.IO.Compression;
using Microsoft.Azure.Storage.File;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SOLVOTOR.CalvaVex.Environment.Management;
using SOLVOTOR.CalvaVex.Environment.Management.Azure;
using SOLVOTOR.CalvaVex.Environment.Management.Commands.CleanEnvironment;
using SOLVOTOR.CalvaVex.Environment.Management.Commands.ExportFromDatabase;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.ImportFromDataXml;
using SOLVOTOR.CalvaVex.Environment.Management.Migration;
using SOLVOTOR.MyCP.SDK;
using Xunit;
using static SOLVOTOR.Tests.TestDatabase;

namespace SOLVOTOR.Tests;

/// <summary>
/// Joining the "database" collection keeps these tests from running in parallel with the other
/// tests of that collection, which share the PostgreSQL rows.
/// </summary>
[Collection("database")]
public class TenantDataJobsTests : IDisposable
{
    private readonly AzureClient _azure = new(StandIn.AzureOptions);
    private readonly MyCpClient _myCp = new(Options.Create(StandIn.MyCpOptions));
    private readonly DataLocator _dataLocator;
    private readonly TenantFinder _tenantFinder;
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temporary directory,
    /// which Dispose deletes.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("tenant-data-").FullName;

    /// <summary>
    /// DataLocator and TenantFinder are built on the one AzureClient, as the handlers join them.
    /// </summary>
    public TenantDataJobsTests()
    {
        _dataLocator = new DataLocator(_azure);
        _tenantFinder = new TenantFinder(_azure);
    }

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task DropZoneIsTheDeploymentsContainerInTheRegionsMigrationAccount()
    {
        var creator = new DropZoneCreator(_azure, NullLogger<DropZoneCreator>.Instance);
        var deployment = Guid.NewGuid();

        // A dry run returns the planned dropzone without creating anything. It is the deployment
        // id as container in the region's migration account, stmigwesteurope for West Europe.
        var planned = await creator.CreateDropZoneAsync(deployment, Region.WestEurope, dryRun: true);
        Assert.Equal(new DropzoneEnvironment("stmigwesteurope", deployment.ToString()), planned);
        var container = await _dataLocator.GetDropzoneAsync(planned);
        Assert.False(await container.ExistsAsync());

        await creator.CreateDropZoneAsync(deployment, Region.WestEurope);
        Assert.True(await container.ExistsAsync());
        // A marker blob in the new container shows whether a repeated create replaces or empties
        // an existing container.
        await container.GetBlockBlobReference("cp-drp-001/MIGRATE").UploadTextAsync("");

        // Creating the same dropzone again returns the same value and leaves the existing
        // container and its blobs in place.
        Assert.Equal(planned, await creator.CreateDropZoneAsync(deployment, Region.WestEurope));
        Assert.True(await container.GetBlockBlobReference("cp-drp-001/MIGRATE").ExistsAsync());
    }

    [Fact]
    public async Task GhostRecordsDetectorReportsRowsWhoseFilesAreMissing()
    {
        var alpha = await _tenantFinder.GetTenantAsync("alpha");
        // The prefix holds an underscore, a LIKE wildcard. The row inserted next, whose name has
        // 'x' in its place, would match an unescaped pattern.
        var environment = NewEnvironmentName("cp-gho_");
        // A row of an environment that the name would match as a LIKE pattern is not reported.
        await InsertFileRowAsync("assets", environment.Replace('_', 'x'), Guid.NewGuid(), "/img/other.png");
        var environmentDir = await _dataLocator.GetEnvironmentDirectoryAsync(new SaasEnvironment(alpha, environment));
        var present = Guid.NewGuid();
        var missing = Guid.NewGuid();
        var document = Guid.NewGuid();
        var missingFont = Guid.NewGuid();
        // Four rows in three tables: the asset and the document get files, while the second asset
        // and the font have none.
        await InsertFileRowAsync("assets", environment, present, "/img/a.png");
        await InsertFileRowAsync("assets", environment, missing, "/img/gone.png");
        await InsertFileRowAsync("documents", environment, document, "/d.pdf");
        await InsertFileRowAsync("fonts", environment, missingFont, "/f.ttf");
        // Stored with other letter case than the detector asks for, as Azure Files allows.
        await UploadAsync(environmentDir, "Resources/Assets/img/a.png", "png");
        await UploadAsync(environmentDir, "Resources/Documents/d.pdf", "pdf");
        // The detector reads the share through its own connection string and the share name, apart
        // from the DataLocator.
        var connectionString = await _dataLocator.GetFileShareConnectionString(alpha);

        // Create returns the path of a zip archive with one CSV for each table that has rows whose
        // files are missing.
        var report = await new GhostRecordsDetector(ConnectionString, connectionString, "share-alpha").Create(_directory, environment);

        using (var archive = ZipFile.OpenRead(report))
        {
            // Documents has no entry because its only file exists. Fonts has one because f.ttf was
            // never uploaded.
            Assert.Equal(new[] { "assets.csv", "fonts.csv" }, archive.Entries.Select(entry => entry.Name).Order());
            var assets = new StreamReader(archive.GetEntry("assets.csv")!.Open()).ReadToEnd();
            Assert.Contains(missing.ToString(), assets);
            Assert.DoesNotContain(present.ToString(), assets);
        }

        await UploadAsync(environmentDir, "Resources/Assets/img/gone.png", "png");
        await UploadAsync(environmentDir, "Resources/Fonts/f.ttf", "ttf");
        // Once every file exists, Create returns null instead of writing an empty report.
        Assert.Null(await new GhostRecordsDetector(ConnectionString, connectionString, "share-alpha").Create(_directory, environment));
    }

    [Fact]
    public async Task DataXmlImporterImportsATenantShare()
    {
        // Tenant beta's share is used by this test alone, as the importer reads every environment in it.
        var beta = await _tenantFinder.GetTenantAsync("beta");
        var environment = NewEnvironmentName("cp-xml");
        var environmentDir = await _dataLocator.GetEnvironmentDirectoryAsync(new SaasEnvironment(beta, environment));
        var asset = Guid.NewGuid();
        var font = Guid.NewGuid();
        // One item has a valid id and one has the id "bad". The second is expected to land in the
        // error file and not in the table.
        await UploadAsync(environmentDir, "Resources/Assets/data.xml",
            $@"<Assets><items><item id=""{asset}"" name=""a.png"" relativePath=""img\a.png"" /><item id=""bad"" name=""b.png"" relativePath=""b.png"" /></items></Assets>");
        await UploadAsync(environmentDir, "Resources/Assets/img/a.png", "png");
        // The fileInfo.xml under the asset's id carries the size and width that the importer
        // stores. Here "2 kb" is expected as 2048 bytes (2 × 1024), and the width 3 is expected as
        // a float.
        await UploadAsync(environmentDir, $"Private_Data/Assets/{asset}/fileInfo.xml", @"<fileInfo fileSize=""2 kb"" width=""3"" />");
        // The text of Cache_Data's info.txt for the asset is expected in the info column.
        await UploadAsync(environmentDir, $"Cache_Data/Assets/{asset}/info.txt", "Clipping path");
        await UploadAsync(environmentDir, "Resources/Fonts/data.xml",
            $@"<Fonts><items><item id=""{font}"" name=""f.ttf"" relativePath=""f.ttf"" family=""Sans"" /></items></Fonts>");
        var errors = new FileInfo(Path.Combine(_directory, "errors.csv"));

        // The source covers all of tenant beta's share. With dryRun false, the rows are written to
        // PostgreSQL.
        await new DataXmlImporter(NullLogger<DataXmlImporter>.Instance, NullLoggerFactory.Instance)
            .ExecuteAsync(ConnectionString, await _dataLocator.GetDataXmlImporterSourceAsync(beta), errors, dryRun: false);

        // Ordering by type puts the file row (type 0) first and the row for its folder "/img"
        // (type 1) second.
        var assets = await QueryAsync("SELECT uuid, path, type, file_size, width, info FROM assets WHERE environment = $1 ORDER BY type", environment);
        Assert.Equal(new object?[] { asset, "/img/a.png", 0, 2048L, 3f, "Clipping path" }, assets[0]);
        Assert.Equal(new object?[] { "/img", 1 }, new[] { assets[1][1], assets[1][2] });
        // Only two asset rows exist: the file and its folder. The item with id "bad" was not
        // imported.
        Assert.Equal(2, assets.Count);
        Assert.Equal(new object?[] { font, "Sans" }, Assert.Single(await QueryAsync("SELECT uuid, family FROM fonts WHERE environment = $1", environment)));
        // The skipped item is written to the error file as a non-guid id.
        Assert.Contains("Non-guid id", File.ReadAllText(errors.FullName));
    }

    [Fact]
    public async Task ExportFromDatabaseWritesEnvironmentCdbIntoTheEnvironmentDirectory()
    {
        const string environment = "cp-acm-001";
        var handler = new ExportFromDatabaseCommandHandler(_myCp, _tenantFinder, NullLogger<ExportFromDatabaseCommandHandler>.Instance,
            new PostgresLocator(_azure), _dataLocator);
        // The environment name is fixed, so rows left by earlier runs are cleaned away before
        // seeding.
        await new Cleaner(ConnectionString, NullLogger<Cleaner>.Instance).CleanEnvironmentAsync(environment);
        var asset = Guid.NewGuid();
        await InsertFileRowAsync("assets", environment, asset, "/img/a.png");
        await InsertFileRowAsync("fonts", environment, Guid.NewGuid(), "/f.ttf");
        var alpha = await _tenantFinder.GetTenantAsync("alpha");
        var environmentDir = await _dataLocator.GetEnvironmentDirectoryAsync(new SaasEnvironment(alpha, environment));
        await UploadAsync(environmentDir, "Resources/Users/data.xml", "<Users />");

        // An environment name that is not linked to the deployment fails with a plain Exception
        // before anything is exported.
        var wrongName = await Assert.ThrowsAsync<Exception>(() => handler.ExecuteAsync(
            new ExportFromDatabaseCommand(StandIn.AcmeProductionDeployment, "cp-acm-999")));
        Assert.Contains("is not linked", wrongName.Message);
        // The dry run leaves no environment.cdb in the environment directory.
        await handler.ExecuteAsync(new ExportFromDatabaseCommand(StandIn.AcmeProductionDeployment, environment) { DryRun = true });
        Assert.False(await environmentDir.GetFileReference("environment.cdb").ExistsAsync());

        var result = await handler.ExecuteAsync(new ExportFromDatabaseCommand(StandIn.AcmeProductionDeployment, environment));

        // The log names the share URL that the file was uploaded to.
        Assert.Contains(result.Log, line => line.Contains("Finished uploading to https://stalphadata.file.core.windows.net/share-alpha/Environments/cp-acm-001/environment.cdb"));
        var exported = Path.Combine(_directory, "environment.cdb");
        await environmentDir.GetFileReference("environment.cdb").DownloadToFileAsync(exported, FileMode.Create);
        var check = NewEnvironmentName("cp-chk");
        // Importing the exported file into a fresh environment name checks that the rows survive
        // the round trip.
        await new DatabaseCsvExporter(ConnectionString).ImportAsync(exported, check);
        Assert.Equal(new object?[] { asset, "/img/a.png" }, Assert.Single(await QueryAsync("SELECT uuid, path FROM assets WHERE environment = $1", check)));
        Assert.Equal(1, await CountAsync("fonts", check));
    }

    [Fact]
    public async Task CleanEnvironmentDeletesFilesAndRowsButKeepsTheUsers()
    {
        const string environment = "cp-acm-003";
        var deployment = Guid.Parse("de910e00-0000-4000-8000-000000000003");
        var alpha = await _tenantFinder.GetTenantAsync("alpha");
        var environmentDir = await _dataLocator.GetEnvironmentDirectoryAsync(new SaasEnvironment(alpha, environment));
        const string users = "<Users><items><item id=\"1\" name=\"admin\" /></items></Users>";
        await UploadAsync(environmentDir, "Resources/Users/data.xml", users);
        await UploadAsync(environmentDir, "Resources/Assets/data.xml", "<Assets />");
        await UploadAsync(environmentDir, "Cache_Data/Assets/x/info.txt", "info");
        await InsertFileRowAsync("assets", environment, Guid.NewGuid(), "/a.png");
        var handler = new CleanEnvironmentCommandHandler(_myCp, _tenantFinder,
            new EnvironmentCleaner(_dataLocator, NullLoggerFactory.Instance, new PostgresLocator(_azure)), NullLogger<CleanEnvironmentCommandHandler>.Instance);

        // The dry run changes neither the files nor the rows.
        await handler.ExecuteAsync(new CleanEnvironmentCommand(deployment, environment) { DryRun = true });
        Assert.Equal(new[] { "Cache_Data/Assets/x/info.txt", "Resources/Assets/data.xml", "Resources/Users/data.xml" }, ListFiles(environmentDir));
        Assert.Equal(1, await CountAsync("assets", environment));
        // A read-only file cannot be deleted: the clean fails instead of waiting forever, and the users are written back.
        var readOnly = environmentDir.GetFileReference("Cache_Data/Assets/x/info.txt");
        // Marking the file read-only makes its deletion fail, so the clean stops with an error.
        readOnly.Properties.NtfsAttributes = CloudFileNtfsAttributes.ReadOnly;
        await readOnly.SetPropertiesAsync();
        await Assert.ThrowsAsync<Microsoft.Azure.Storage.StorageException>(() => handler.ExecuteAsync(new CleanEnvironmentCommand(deployment, environment)));
        // The failed clean had already deleted Resources/Assets/data.xml. The users file is
        // present again and the read-only file remains.
        Assert.Equal(new[] { "Cache_Data/Assets/x/info.txt", "Resources/Users/data.xml" }, ListFiles(environmentDir));
        // The file is made normal again so that the next clean can delete it.
        readOnly.Properties.NtfsAttributes = CloudFileNtfsAttributes.Normal;
        await readOnly.SetPropertiesAsync();

        var result = await handler.ExecuteAsync(new CleanEnvironmentCommand(deployment, environment));

        // A successful clean leaves only the users file, which is written back after everything
        // else is deleted.
        Assert.Equal(new[] { "Resources/Users/data.xml" }, ListFiles(environmentDir));
        var restored = await environmentDir.GetFileReference("Resources/Users/data.xml").DownloadTextAsync();
        // The written-back file may start with a byte order mark and be formatted differently, so
        // both sides are compared as unformatted XML.
        Assert.Equal(users, System.Xml.Linq.XElement.Parse(restored.TrimStart('\uFEFF')).ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
        Assert.Equal(0, await CountAsync("assets", environment));
        Assert.Contains(result.Log, line => line.Contains("Finished cleaning 'cp-acm-003'!"));
    }

    /// <summary>
    /// Azure Files requires every parent directory to exist before a file is uploaded. The loop
    /// walks up through Parent and pushes each directory on a stack. The foreach then yields them
    /// in pop order, which creates them from the outermost down.
    /// </summary>
    internal static async Task UploadAsync(CloudFileDirectory directory, string relativePath, string text)
    {
        var file = directory.GetFileReference(relativePath);
        var parents = new Stack<CloudFileDirectory>();
        for (var parent = file.Parent; parent is not null; parent = parent.Parent)
            parents.Push(parent);
        foreach (var parent in parents)
            await parent.CreateIfNotExistsAsync();
        await file.UploadTextAsync(text);
    }

    /// <summary>
    /// Recurses into each subdirectory and builds paths relative to the starting directory with '/'
    /// between parts. The ordinal sort of the flattened list gives a fixed order, and empty
    /// directories contribute nothing.
    /// </summary>
    internal static List<string> ListFiles(CloudFileDirectory directory, string prefix = "") =>
        directory.ListFilesAndDirectories().SelectMany(item => item switch
        {
            CloudFileDirectory child => ListFiles(child, $"{prefix}{child.Name}/"),
            CloudFile file => new List<string> { prefix + file.Name },
            _ => new List<string>(),
        }).Order(StringComparer.Ordinal).ToList();
}
