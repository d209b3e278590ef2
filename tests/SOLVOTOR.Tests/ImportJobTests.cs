/*
 * Importing a dropzone environment into a deployment's environment (job 8), through
 * ImportEnvironmentCommandHandler joined with the real EnvironmentImporter, DataLocator,
 * PostgresLocator, MyCpClient and TenantFinder, against the cloud stand-in and PostgreSQL. Tenant
 * delta's share is used by these tests alone, since the data.xml import reads every environment of
 * a share.
 */
using Microsoft.Azure.Storage.Blob;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SOLVOTOR.CalvaVex.Environment.Management;
using SOLVOTOR.CalvaVex.Environment.Management.Azure;
using SOLVOTOR.CalvaVex.Environment.Management.Commands.ImportEnvironment;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit;
using SOLVOTOR.CalvaVex.Environment.Management.Migration;
using SOLVOTOR.CalvaVex.Environment.Management.Migration.Exceptions;
using SOLVOTOR.MyCP.SDK;
using Xunit;
using static SOLVOTOR.Tests.TenantDataJobsTests;
using static SOLVOTOR.Tests.TestDatabase;

namespace SOLVOTOR.Tests;

/// <summary>
/// Shares the "database" collection with the other PostgreSQL tests, so a CleanAllAsync there
/// cannot empty these rows during an import.
/// </summary>
[Collection("database")]
public class ImportJobTests
{
    private readonly AzureClient _azure = new(StandIn.AzureOptions);
    /// <summary>
    /// These two are assigned in the constructor because a field initializer cannot read the
    /// instance field _azure.
    /// </summary>
    private readonly DataLocator _dataLocator;
    private readonly ImportEnvironmentCommandHandler _handler;
    /// <summary>
    /// Fresh ids for each test, because xUnit builds a new instance for each test. They are used in
    /// the dropzone's data.xml and files and in the expected paths.
    /// </summary>
    private readonly Guid _asset = Guid.NewGuid();
    private readonly Guid _brokenInfoAsset = Guid.NewGuid();
    private readonly Guid _ghostAsset = Guid.NewGuid();

    public ImportJobTests()
    {
        _dataLocator = new DataLocator(_azure);
        // The importer and the test helpers share one DataLocator, so both resolve the same
        // destination directory and dropzone container.
        var importer = new EnvironmentImporter(_dataLocator, new PostgresLocator(_azure), NullLoggerFactory.Instance);
        _handler = new ImportEnvironmentCommandHandler(new MyCpClient(Options.Create(StandIn.MyCpOptions)), new TenantFinder(_azure),
            importer, NullLogger<ImportEnvironmentCommandHandler>.Instance);
    }

    [Fact]
    public async Task ImportCopiesTheDropzoneAndFillsTheDatabaseFromDataXml()
    {
        const string environment = "cp_del_006";
        var deployment = Guid.Parse("de910e00-0000-4000-8000-000000000006");
        var destination = await PrepareDestinationAsync(environment);
        var (dropzone, container) = await PrepareDropzoneAsync(deployment);
        var options = new TransferOptions(ServiceSide: true);

        // A copy of the dropzone record that names a folder with no data, which the handler
        // rejects with ImportException.
        var invalid = dropzone with { EnvironmentName = "no-such-folder" };
        await Assert.ThrowsAsync<ImportException>(() => _handler.ExecuteAsync(new ImportEnvironmentCommand { DeploymentGuid = deployment, DropzoneEnvironment = invalid, TransferOptions = options }));
        // A row with broken info whose file exists, and a ghost row whose file does not: a dry run leaves both.
        await InsertFileRowAsync("assets", environment, Guid.NewGuid(), "/old.png");
        // When this runs, the environment holds only the /old.png row, so only that row gets the
        // broken info; the /vanished.png row inserted next keeps its default.
        await ExecuteAsync("UPDATE assets SET info = 'half-written xmp' WHERE environment = $1", environment);
        await InsertFileRowAsync("assets", environment, Guid.NewGuid(), "/vanished.png");
        // Snapshot of the rows, to compare after the dry run.
        var before = await QueryAsync("SELECT uuid, path, info FROM assets WHERE environment = $1 ORDER BY path", environment);
        await _handler.ExecuteAsync(new ImportEnvironmentCommand { DeploymentGuid = deployment, DropzoneEnvironment = dropzone, TransferOptions = options, DryRun = true });
        Assert.Equal(before, await QueryAsync("SELECT uuid, path, info FROM assets WHERE environment = $1 ORDER BY path", environment));
        // The destination still holds exactly its seeded files, so a dry run copies nothing.
        Assert.Equal(new[] { "Resources/Assets/old.png", "Resources/Users/data.xml", "config/environment_settings.xml" }, ListFiles(destination));
        // The MIGRATE marker in the dropzone also survives a dry run.
        Assert.True(await container.GetBlockBlobReference("source-env/MIGRATE").ExistsAsync());
        // Another environment that the name would match as a LIKE pattern keeps its row and info.
        await InsertFileRowAsync("assets", "cpxdelx006", Guid.NewGuid(), "/old.png");
        // Uses the literal name with every underscore replaced by 'x', so a LIKE match on
        // cp_del_006 would catch it.
        await ExecuteAsync("UPDATE assets SET info = 'half-written xmp' WHERE environment = 'cpxdelx006'");

        var result = await _handler.ExecuteAsync(new ImportEnvironmentCommand { DeploymentGuid = deployment, DropzoneEnvironment = dropzone, TransferOptions = options });

        // The expected listing shows what the import does to the destination. old.png is gone. The
        // history file under Private_Data and the Previews file are not copied, and g.png has no
        // file to copy. Custom data is copied, while the MIGRATE marker stays behind. Users and
        // settings files are present.
        Assert.Equal(new[]
        {
            $"Cache_Data/Assets/{_asset}/info.txt", $"Cache_Data/Assets/{_brokenInfoAsset}/info.txt", "Custom/readme.txt",
            $"Private_Data/Assets/{_asset}/fileInfo.xml", "Resources/Assets/b.png", "Resources/Assets/data.xml", "Resources/Assets/img/a.png",
            "Resources/Users/data.xml", "config/environment_settings.xml",
        }.Order(StringComparer.Ordinal), ListFiles(destination));
        var users = await destination.GetFileReference("Resources/Users/data.xml").DownloadTextAsync();
        Assert.Contains("name=\"importer\"", users);
        // The destination's own user and password are still there next to the dropzone's user, so
        // the users file is merged rather than overwritten.
        Assert.Contains("name=\"cp_del_006\" password=\"kept\"", users);
        Assert.Contains("closed=\"False\"", await destination.GetFileReference("config/environment_settings.xml").DownloadTextAsync());
        // Ordered by type and then by path. /b.png sorts before /img/a.png, so the broken-info
        // asset comes first and the folder row comes last.
        var rows = await QueryAsync("SELECT uuid, type, info FROM assets WHERE environment = $1 ORDER BY type, path", environment);
        // Its cache info.txt held "broken", yet the row's info is null.
        Assert.Equal(new object?[] { _brokenInfoAsset, 0, null }, rows[0]);
        Assert.Equal(new object?[] { _asset, 0, "Clipping path" }, rows[1]);
        Assert.Equal(new object?[] { 1 }, new[] { rows[2][1] });
        // Three rows: the two assets with files and the /img folder. The ghost asset with no file
        // gets no row, and the old and vanished rows were replaced.
        Assert.Equal(3, rows.Count);
        Assert.Equal(new object?[] { "half-written xmp" }, Assert.Single(await QueryAsync("SELECT info FROM assets WHERE environment = 'cpxdelx006'")));
        // After a real import the MIGRATE marker is gone and exactly one blob starts with
        // MIGRATE_DONE_.
        Assert.False(await container.GetBlockBlobReference("source-env/MIGRATE").ExistsAsync());
        Assert.Single(container.ListBlobs("source-env/MIGRATE_DONE_", useFlatBlobListing: true));
        // The handler's result carries its log lines, and the last stage writes this line.
        Assert.Contains(result.Log, line => line.Contains("Finished import at"));
    }

    [Fact]
    public async Task ImportFillsTheDatabaseFromEnvironmentCdbWithAClientSideCopy()
    {
        // A name with hyphens and no underscores.
        const string environment = "cp-del-007";
        var deployment = Guid.Parse("de910e00-0000-4000-8000-000000000007");
        var destination = await PrepareDestinationAsync(environment);
        var (dropzone, container) = await PrepareDropzoneAsync(deployment);
        // The DB export of another environment whose rows name the dropzone's files.
        var source = NewEnvironmentName("cp-src");
        // The uuid and path match a file in the dropzone, so the exported row names a file that is
        // really copied.
        await InsertFileRowAsync("assets", source, _asset, "/img/a.png");
        var export = await new DatabaseCsvExporter(ConnectionString).ExportAsync(Directory.CreateTempSubdirectory().FullName, source);
        // Uploading the export as environment.cdb puts it next to the dropzone's data.xml.
        await container.GetBlockBlobReference("source-env/environment.cdb").UploadFromFileAsync(export);
        // ServiceSide false selects the client-side copy. The dry run still writes no rows.
        await _handler.ExecuteAsync(new ImportEnvironmentCommand { DeploymentGuid = deployment, DropzoneEnvironment = dropzone, TransferOptions = new TransferOptions(ServiceSide: false), DryRun = true });
        Assert.Equal(0, await CountAsync("assets", environment));

        await _handler.ExecuteAsync(new ImportEnvironmentCommand { DeploymentGuid = deployment, DropzoneEnvironment = dropzone, TransferOptions = new TransferOptions(ServiceSide: false) });

        Assert.Contains("Resources/Assets/img/a.png", ListFiles(destination));
        // The file is copied with its content intact.
        Assert.Equal("png a", await destination.GetFileReference("Resources/Assets/img/a.png").DownloadTextAsync());
        // A single row, whose uuid and path come from the export, even though data.xml lists three
        // assets.
        Assert.Equal(new object?[] { _asset, "/img/a.png" }, Assert.Single(await QueryAsync("SELECT uuid, path FROM assets WHERE environment = $1", environment)));
    }

    /// <summary>
    /// Resets the environment's database rows and destination directory, then seeds a users file,
    /// an old asset and a settings file. The tests then check which of these an import keeps,
    /// replaces or removes.
    /// </summary>
    private async Task<Microsoft.Azure.Storage.File.CloudFileDirectory> PrepareDestinationAsync(string environment)
    {
        // The destination always lies on tenant delta's share.
        var delta = await new TenantFinder(_azure).GetTenantAsync("delta");
        var destination = await _dataLocator.GetEnvironmentDirectoryAsync(new SaasEnvironment(delta, environment));
        await new Cleaner(ConnectionString, NullLogger<Cleaner>.Instance).CleanEnvironmentAsync(environment);
        // A directory left by an earlier run is deleted so that the listings compare against the
        // seeded files only.
        if (await destination.ExistsAsync())
            await SOLVOTOR.CalvaVex.Environment.Management.Helpers.CloudFileDeleter.DeleteDirectoryAsync(destination);
        // The password "kept" is what the import test looks for to show that this user survives.
        await UploadAsync(destination, "Resources/Users/data.xml", $"<Users><items><item name=\"{environment}\" password=\"kept\" /></items></Users>");
        await UploadAsync(destination, "Resources/Assets/old.png", "old");
        await UploadAsync(destination, "config/environment_settings.xml", "<settings closed=\"False\" />");
        return destination;
    }

    private async Task<(DropzoneEnvironment, CloudBlobContainer)> PrepareDropzoneAsync(Guid deployment)
    {
        // Creates or returns the deployment's dropzone, with the environment renamed to
        // source-env, which all the uploads below use as their prefix.
        var dropzone = await new DropZoneCreator(_azure, NullLogger<DropZoneCreator>.Instance).CreateDropZoneAsync(deployment, Region.WestEurope) with { EnvironmentName = "source-env" };
        var container = await _dataLocator.GetDropzoneAsync(dropzone);
        // Deletes every blob in the container so files or a MIGRATE_DONE_ marker left by an
        // earlier run cannot change the results.
        foreach (var blob in container.ListBlobs(useFlatBlobListing: true).OfType<CloudBlob>())
            await blob.DeleteAsync();

        // Keys are paths under source-env/. The ghost asset is listed in data.xml but has no file,
        // the broken-info asset has a preview file, and MIGRATE is an empty marker file.
        var files = new Dictionary<string, string>
        {
            ["Resources/Users/data.xml"] = "<Users><items><item name=\"importer\" /></items></Users>",
            ["config/environment_settings.xml"] = "<settings closed=\"False\" />",
            ["Resources/Assets/data.xml"] = $@"<Assets><items>
                <item id=""{_asset}"" name=""a.png"" relativePath=""img\a.png"" />
                <item id=""{_brokenInfoAsset}"" name=""b.png"" relativePath=""b.png"" />
                <item id=""{_ghostAsset}"" name=""g.png"" relativePath=""g.png"" /></items></Assets>",
            ["Resources/Assets/img/a.png"] = "png a",
            ["Resources/Assets/b.png"] = "png b",
            [$"Private_Data/Assets/{_asset}/fileInfo.xml"] = @"<fileInfo fileSize=""1 kb"" />",
            [$"Private_Data/Assets/{_asset}/history/v1.xml"] = "<history />",
            [$"Cache_Data/Assets/{_asset}/info.txt"] = "Clipping path",
            [$"Cache_Data/Assets/{_brokenInfoAsset}/info.txt"] = "broken",
            [$"Cache_Data/Assets/{_brokenInfoAsset}/Previews/p.png"] = "preview",
            ["Custom/readme.txt"] = "other data",
            ["MIGRATE"] = "",
        };
        foreach (var (path, text) in files)
            await container.GetBlockBlobReference("source-env/" + path).UploadTextAsync(text);
        return (dropzone, container);
    }
}
