/*
 * Moves one environment from a blob drop zone into a file-share environment and its Postgres
 * database, in a fixed order driven by ExecuteAsync. PrepareAsync first resolves and checks the
 * source blob directory, the destination file directory and the DB connection string. It keeps
 * them in fields that the Source, Destination and DbConnectionString properties read back, and
 * those properties throw if read earlier. The destination files and DB rows are then deleted,
 * directories are copied one at a time through TransferManager with filters for private and cache
 * data, and the DB is loaded from either a CSV export or data.xml. Broken asset info and ghost
 * records are then cleaned, the environment unlocked, the drop zone's MIGRATE marker renamed, and
 * per-directory sizes and times logged. A dry run still calls every step, with its logs and local
 * reports, but changes nothing in the share, the drop zone or the DB.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using ByteSizeLib;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.ImportFromDataXml;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.ImportFromDataXml.Sources;
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;
using SOLVOTOR.CalvaVex.Environment.Management.Migration.Exceptions;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.DataMovement;
using Microsoft.Azure.Storage.File;
using Microsoft.Extensions.Logging;
using Polly;

namespace SOLVOTOR.CalvaVex.Environment.Management.Migration;

internal sealed class Import
{
    /// <summary>
    /// Top-level directory names used in both source and destination; CopyOtherDataAsync matches
    /// them case-sensitively, so a source folder spelt 'resources' would not be skipped there.
    /// </summary>
    private const string cacheDataDirectory = "Cache_Data";
    private const string privateDataDirectory = "Private_Data";
    private const string configDirectory = "config";
    private const string resourcesDirectory = "Resources";

    private readonly IDataLocator dataLocator;
    private readonly DropzoneEnvironment dropzoneEnvironment;
    /// <summary>
    /// When true, copies return zero results and the DB writes and admin merge are skipped; the flag
    /// is also handed to the deleter, the lock helper and the data.xml importer.
    /// </summary>
    private readonly bool dryRun;
    /// <summary>
    /// Optional sink for progress text; it may be null, which is why every write goes through Log
    /// or log?.Invoke.
    /// </summary>
    private readonly System.Action<string> log;
    private readonly ILoggerFactory loggerFactory;
    private readonly IPostgresLocator postgresLocator;
    private readonly SaasEnvironment saasEnvironment;
    private readonly TransferOptions transferOptions;

    /// <summary>
    /// These four stay null until PrepareAsync fills them, the admin XML only when admin
    /// credentials are retained; the matching properties below throw MissingPreparedDataException
    /// on any earlier read.
    /// </summary>
    private string? dbConnectionString;
    private CloudFileDirectory? destination;
    private XmlElement? environmentAdminUserXml;
    private CloudBlobDirectory? source;

    public Import(
        DropzoneEnvironment dropzoneEnvironment,
        SaasEnvironment saasEnvironment,
        TransferOptions transferOptions,
        System.Action<string> log,
        bool dryRun,
        IDataLocator dataLocator,
        IPostgresLocator postgresLocator,
        ILoggerFactory loggerFactory)
    {
        this.dropzoneEnvironment = dropzoneEnvironment.ValidatedNotNull(nameof(dropzoneEnvironment));
        this.saasEnvironment = saasEnvironment.ValidatedNotNull(nameof(saasEnvironment));
        this.transferOptions = transferOptions.ValidatedNotNull(nameof(transferOptions));
        this.log = log;
        this.dryRun = dryRun;
        this.dataLocator = dataLocator;
        this.loggerFactory = loggerFactory;
        this.postgresLocator = postgresLocator.ValidatedNotNull(nameof(postgresLocator));
    }

    private bool RetainAdminCredentials => transferOptions.RetainAdminCredentials;

    private CloudFileDirectory Destination => destination ?? throw MissingPreparedDataException.Create(nameof(destination));
    private CloudBlobDirectory Source => source ?? throw MissingPreparedDataException.Create(nameof(source));
    private string DbConnectionString => dbConnectionString ?? throw MissingPreparedDataException.Create(nameof(dbConnectionString));
    /// <summary>
    /// Points at environment.cdb directly under the source directory; ImportToDatabaseAsync uses
    /// its existence to choose the CSV import over data.xml.
    /// </summary>
    private CloudBlob DbExportBlob => Source.GetBlobReference(RelativeFilePathToFile_EnvironmentCdb);
    private XmlElement EnvironmentAdminUserXml => environmentAdminUserXml ?? throw MissingPreparedDataException.Create(nameof(environmentAdminUserXml));

    public async Task ExecuteAsync()
    {
        Log($"Importing dropzone '{dropzoneEnvironment}' to '{saasEnvironment.EnvironmentName}' on tenant '{saasEnvironment.Tenant.Name}'");

        var totalStopwatch = Stopwatch.StartNew();

        // Must run first: it sets the fields every later step reads and, when admin credentials
        // are retained, reads the admin user from the destination before CleanDestinationAsync
        // deletes it.
        await PrepareAsync();

        var deleteStopwatch = Stopwatch.StartNew();
        await CleanDestinationAsync();
        deleteStopwatch.Stop();

        var copyStopwatch = Stopwatch.StartNew();
        var transferResults = await ImportNewDataAsync();
        copyStopwatch.Stop();

        totalStopwatch.Stop();

        // Totals add up every TransferResult, including zero entries for skipped or dry-run
        // directories; e.g. config at 2 MB and 30 files plus Resources at 10 MB and 400 files
        // report 12 MB and 430 files.
        Log(string.Join(
            System.Environment.NewLine,
            $"Finished import at {DateTime.UtcNow:u}",
            $"from {dropzoneEnvironment}",
            $"to {saasEnvironment.EnvironmentName} on {saasEnvironment.Tenant.Environment.ShortName} tenant {saasEnvironment.Tenant.Name}",
            string.Empty,
            $"Total time: {totalStopwatch.Elapsed}",
            $"Time spent deleting: {deleteStopwatch.Elapsed}",
            $"Time spent copying: {copyStopwatch.Elapsed}",
            $"Total size: {ByteSize.FromBytes(transferResults.Sum(tr => tr.Bytes))}",
            $"Total files: {transferResults.Sum(tr => tr.Files)}",
            string.Empty,
            "Transfer details:",
            string.Join(System.Environment.NewLine, transferResults.Select(tr => tr.ToString()))));
    }

    private static Task<bool> IsValidEnvironmentAsync(CloudBlobDirectory sourceDir)
    {
        // this is the absolute minimum SOLVOTOR requires for an environment — not a sufficient check but at least a basic one
        return sourceDir.GetBlobReference("Resources/Users/data.xml").ExistsAsync();
    }

    /// <summary>
    /// The order matters: config is copied before locking, Resources before the admin merge so the
    /// merge is not overwritten, and cache data before the DB steps so CleanUpOfBrokenInfoForAssets
    /// can delete freshly copied previews. No finally unlocks the environment, so an exception
    /// between lock and unlock leaves it locked.
    /// </summary>
    private async Task<List<TransferResult>> ImportNewDataAsync()
    {
        var transferResults = new List<TransferResult>();

        transferResults.Add(await CopyDirectoryAsync(configDirectory));

        await LockDestinationAsync();

        transferResults.Add(await CopyDirectoryAsync(resourcesDirectory));
        await RestoreAdminCredentialsAsync();

        transferResults.AddRange(await CopyOtherDataAsync());

        transferResults.Add(await CopyPrivateDataAsync());

        transferResults.Add(await CopyCacheDataAsync());

        await ImportToDatabaseAsync();
        await CleanUpOfBrokenInfoForAssets();
        await CleanUpOfGhostRecords();
        await UnlockDestinationAsync();

        await RenameMigrateFileNameAsync();

        return transferResults;
    }

    /// <summary>
    /// Replaces the drop zone marker blob '&lt;environment&gt;/MIGRATE' with an empty blob named
    /// MIGRATE_DONE_ plus the UTC time as yyyyMMddHHmmss; the old blob is deleted before the new
    /// one is uploaded, and if no MIGRATE blob exists, or in a dry run, nothing is written.
    /// </summary>
    private async Task RenameMigrateFileNameAsync()
    {
        var container = await dataLocator.GetDropzoneAsync(dropzoneEnvironment);
        CloudBlockBlob sourceBlob = container.GetBlockBlobReference(ResolveBlob(RelativePathToMigrateFile));
        CloudBlockBlob targetBlob = container.GetBlockBlobReference(ResolveBlob($"MIGRATE_DONE_{DateTime.UtcNow:yyyyMMddHHmmss}"));

        if (!dryRun && await sourceBlob.ExistsAsync())
        {
            await sourceBlob.DeleteAsync();
            await targetBlob.UploadTextAsync(string.Empty);
            Log($"'{RelativePathToMigrateFile}' file name is successfully updated.");
        }
    }

    /// <summary>
    /// Builds a blob name under the drop zone environment folder with Path.Combine; a null
    /// EnvironmentName combines with an empty string, so 'MIGRATE' stays at the container root.
    /// </summary>
    private string ResolveBlob(string relativePath) =>
        Path.Combine(dropzoneEnvironment.EnvironmentName ?? string.Empty, relativePath);

    /// <summary>
    /// The detector is given the DB connection string, the tenant's file share connection string
    /// and a share named 'share-' plus the tenant name, e.g. 'share-t1' for tenant t1, and returns
    /// a report file path.
    /// </summary>
    private async Task CleanUpOfGhostRecords()
    {
        Log($"Getting of ghost records report for the environment '{saasEnvironment.EnvironmentName}' from the DB...");

        string connectionStringFileShare = await dataLocator.GetFileShareConnectionString(saasEnvironment.Tenant);
        string fileShareName = $"share-{saasEnvironment.Tenant.Name}";

        var ghostRecordsDetector = new GhostRecordsDetector(DbConnectionString, connectionStringFileShare, fileShareName);
        var filePath = await ghostRecordsDetector.Create("C:\\SolvotorOperations", saasEnvironment.EnvironmentName, saasEnvironment.EnvironmentName + ".zip");

        // A null or empty path means no report was produced, so the cleaner never runs and no
        // finish message is logged.
        if (!string.IsNullOrEmpty(filePath))
        {
            var ghostRecordsCleaner = new GhostRecordsCleaner(DbConnectionString);
            if (!dryRun) await ghostRecordsCleaner.Clean(filePath);
            Log($"Finished cleaning up of ghost records for the environment '{saasEnvironment.EnvironmentName}' in the DB");
        }
    }

    /// <summary>
    /// Works from the list of asset Guids the DB reports as having broken info: their copied
    /// preview folders are deleted first, then the info field is nulled in the DB (not in a dry
    /// run) and a CSV of the ids is written. An empty list skips all three.
    /// </summary>
    private async Task CleanUpOfBrokenInfoForAssets()
    {
        var brokenInfoAssetsIds = await DBHelper.GetListOfBrokenInfoAssetsIdAsync(saasEnvironment.EnvironmentName!, DbConnectionString, log);

        if (brokenInfoAssetsIds.Count > 0)
        {
            Log($"Cleaning up of broken info for assets for environment '{saasEnvironment.EnvironmentName}' from the DB...");

            await CleanDestinationCacheDataPreviewsFoldersForBrokenAssetsInfoAsync(brokenInfoAssetsIds);
            if (!dryRun) await DBHelper.UpdateAssetsInfoFieldInDatabaseToNullAsync(saasEnvironment.EnvironmentName!, DbConnectionString, log);
            CSVHelper.CreateCSVFileOfBrokenAssetsId(brokenInfoAssetsIds, saasEnvironment.EnvironmentName!);

            Log($"Finished cleaning up of broken info for assets for environment '{saasEnvironment.EnvironmentName}' from the DB");
        }
    }

    /// <summary>
    /// Prefers the environment.cdb export when it exists in the source; otherwise it falls back to
    /// importing data.xml through the tenant's importer source.
    /// </summary>
    private async Task ImportToDatabaseAsync()
    {
        Log("Importing to DB...");

        if (await DbExportBlob.ExistsAsync())
        {
            await ImportDbExportFileAsync();
        }
        else
        {
            await ImportFromDataXmlAsync();
        }
    }

    private async Task ImportDbExportFileAsync()
    {
        Log($"Importing DB export from '{DbExportBlob.Uri}'...");

        var dbImporter = new DatabaseCsvExporter(DbConnectionString);
        // GetTempFileName creates an empty file, which OpenOrCreate then opens for the blob's
        // content.
        var tempFile = Path.GetTempFileName();

        try
        {
            await DbExportBlob.DownloadToFileAsync(tempFile, FileMode.OpenOrCreate);
            if (!dryRun) await dbImporter.ImportAsync(tempFile, saasEnvironment.EnvironmentName!);
        }
        finally
        {
            try
            {
                // Retries only IOException, waiting 1, 2 and 3 seconds between four attempts in
                // all; any other exception, or a fourth failure, lands in the catch, which only
                // logs, so a leftover temp file never fails the import.
                Policy
                    .Handle<IOException>()
                    .WaitAndRetry(3, attempt => TimeSpan.FromSeconds(attempt))
                    .Execute(() =>
                    {
                        File.Delete(tempFile);
                    });
            }
            catch (Exception ex)
            {
                Log($"Could not delete temp file with DB export ({ex.Message})");
            }
        }

        Log("Finished importing DB export");
    }

    private async Task ImportFromDataXmlAsync()
    {
        Log("Importing data.xml into DB...");

        var dataXmlImporter = new DataXmlImporter(loggerFactory.CreateLogger<DataXmlImporter>(), loggerFactory);
        Source dataXmlSource = await dataLocator.GetDataXmlImporterSourceAsync(saasEnvironment.Tenant);
        // The importer gets a new temp file for its error log and the dry-run flag.
        var errorLogPath = new FileInfo(Path.GetTempFileName());
        await dataXmlImporter.ExecuteAsync(DbConnectionString, dataXmlSource, errorLogPath, dryRun);

        Log("Finished importing data.xml");
    }

    /// <summary>
    /// Deletes the whole destination directory tree, up to 50 deletions at once, before clearing the
    /// environment's DB rows; both steps receive or check dryRun.
    /// </summary>
    private async Task CleanDestinationAsync()
    {
        await CloudFileDeleter.DeleteDirectoryAsync(Destination, log: log, dryRun: dryRun, maxParallelTasks: 50);

        await CleanDatabaseAsync();
    }

    private async Task CleanDatabaseAsync()
    {
        Log($"Cleaning environment '{saasEnvironment.EnvironmentName}' from the DB...");

        // The cleaner is built even in a dry run, but only CleanEnvironmentAsync touches the DB,
        // and it is skipped then.
        var cleaner = new Cleaner(DbConnectionString, loggerFactory.CreateLogger<Cleaner>());
        if (dryRun)
        {
            log?.Invoke("Skipping cleaning the environment from the DB for dry run");
        }
        else
        {
            await cleaner.CleanEnvironmentAsync(saasEnvironment.EnvironmentName!);
        }

        Log($"Finished cleaning environment '{saasEnvironment.EnvironmentName}' from the DB");
    }

    /// <summary>
    /// For each broken asset id the folder Cache_Data/Assets/&lt;id&gt;/Previews is deleted only if
    /// it exists in the destination; ids without such a folder are passed over silently.
    /// </summary>
    private async Task CleanDestinationCacheDataPreviewsFoldersForBrokenAssetsInfoAsync(List<Guid> listOfBrokenInfoAssetsId)
    {
        Log($"Started deleting CacheData previews folders for broken assets info for environment '{saasEnvironment.EnvironmentName}'...");

        foreach (var brokenInfoAssetsId in listOfBrokenInfoAssetsId)
        {
            if (Destination.GetDirectoryReference($"{cacheDataDirectory}/Assets/{brokenInfoAssetsId}/Previews").Exists())
            {
                await CloudFileDeleter.DeleteDirectoryAsync(Destination.GetDirectoryReference($"{cacheDataDirectory}/Assets/{brokenInfoAssetsId}/Previews"), log: log, dryRun: dryRun, maxParallelTasks: 50);
                Log($"Deleted CacheData previews folder for broken assets info for environment '{saasEnvironment.EnvironmentName}' and assetId {brokenInfoAssetsId}.");
            }
        }

        Log($"Finished deleting CacheData previews folders for broken assets info for environment '{saasEnvironment.EnvironmentName}'.");
    }

    private async Task LockDestinationAsync()
    {
        Log("Locking destination environment...");
        // dryRun is passed on to the helper along with the lock state.
        await PublisherXmlHelper.SetEnvironmentLockAsync(Destination, lockEnvironment: true, dryRun);
    }

    private async Task UnlockDestinationAsync()
    {
        Log("Unlocking destination environment...");
        await PublisherXmlHelper.SetEnvironmentLockAsync(Destination, lockEnvironment: false, dryRun);
    }

    /// <summary>
    /// Copies every top-level source folder except the four handled by their own steps. ListBlobs
    /// without flat listing returns immediate children, and only CloudBlobDirectory entries are
    /// kept, so loose files at the source root are not copied. E.g. source folders config,
    /// Resources and Fonts yield one copy, for Fonts.
    /// </summary>
    private async Task<List<TransferResult>> CopyOtherDataAsync()
    {
        string[] directoriesToSkip =
        {
            configDirectory, resourcesDirectory, cacheDataDirectory, privateDataDirectory
        };

        var transferResults = new List<TransferResult>();

        foreach (var directoryToTransfer in Source.ListBlobs()
                     .OfType<CloudBlobDirectory>()
                     .Select(d => d.GetName())
                     .Where(name => !directoriesToSkip.Contains(name)))
        {
            transferResults.Add(await CopyDirectoryAsync(directoryToTransfer));
        }

        return transferResults;
    }

    private async Task RestoreAdminCredentialsAsync()
    {
        // Skipped when credentials are not retained, in which case EnvironmentAdminUserXml was
        // never stored, and in a dry run, where Resources was not copied.
        if (!RetainAdminCredentials || dryRun)
        {
            return;
        }

        Log("Merging environment admin user into imported data...");

        // only override admin user after import
        await PublisherXmlHelper.MergeInUserAsync(Destination, EnvironmentAdminUserXml);
    }

    private async Task PrepareAsync()
    {
        // The source is checked before the destination and connection string are fetched, so an
        // invalid drop zone throws ImportException before anything else is looked up.
        source = await GetValidatedSourceAsync();
        destination = await dataLocator.GetEnvironmentDirectoryAsync(saasEnvironment);
        dbConnectionString = await postgresLocator.GetPostgresAppConnectionStringAsync(saasEnvironment.Tenant);

        if (RetainAdminCredentials)
        {
            await StoreAdminCredentialsAsync();
        }
    }

    /// <summary>
    /// Looks up the admin user in the destination's current data via GetUserAsync with the
    /// environment name; a missing user throws ImportException before anything is deleted, because
    /// PrepareAsync runs before CleanDestinationAsync.
    /// </summary>
    private async Task StoreAdminCredentialsAsync()
    {
        Log("Finding environment admin user credentials...");

        var environmentName = saasEnvironment.EnvironmentName!;
        var environmentAdminUserXml = await PublisherXmlHelper.GetUserAsync(Destination, environmentName);
        this.environmentAdminUserXml = environmentAdminUserXml ?? throw new ImportException("Could not find environment admin user in destination environment.");

        Log("Found environment admin credentials");
    }

    private void Log(string message)
    {
        log?.Invoke(message);
    }

    /// <summary>
    /// With None no copy starts, and a zero result keeps a Private_Data row in the report.
    /// Otherwise the callback is asked per file with the destination file: AllExceptHistory skips
    /// any whose name contains 'history/' in any case, and an unknown strategy throws
    /// ImportException during the transfer.
    /// </summary>
    private async Task<TransferResult> CopyPrivateDataAsync()
    {
        if (transferOptions.PrivateData == PrivateDataTransferStrategy.None)
        {
            Log("Skipping transferring private data");
            return TransferResult.Zero(privateDataDirectory);
        }

        return await CopyDirectoryAsync(privateDataDirectory, (_, d) => transferOptions.PrivateData switch
        {
            PrivateDataTransferStrategy.All => Task.FromResult(true),
            PrivateDataTransferStrategy.None => Task.FromResult(false),
            PrivateDataTransferStrategy.AllExceptHistory => Task.FromResult(!((CloudFile)d).Name.Contains("history/", StringComparison.InvariantCultureIgnoreCase)),
            _ => throw new ImportException("Unsupported private data transfer strategy")
        });
    }

    /// <summary>
    /// Same shape as private data: AllExceptDocuments skips destination files whose name starts
    /// with 'Documents/' in any case, e.g. 'documents/a.pdf' is skipped while
    /// 'Assets/Documents/a.pdf' is copied.
    /// </summary>
    private async Task<TransferResult> CopyCacheDataAsync()
    {
        if (transferOptions.CacheData == CacheDataTransferStrategy.None)
        {
            Log("Skipping transferring cache data");
            return TransferResult.Zero(cacheDataDirectory);
        }

        return await CopyDirectoryAsync(cacheDataDirectory, (_, d) => transferOptions.CacheData switch
        {
            CacheDataTransferStrategy.All => Task.FromResult(true),
            CacheDataTransferStrategy.None => Task.FromResult(false),
            CacheDataTransferStrategy.AllExceptDocuments => Task.FromResult(!((CloudFile)d).Name.StartsWith("Documents/", StringComparison.InvariantCultureIgnoreCase)),
            _ => throw new ImportException("Unsupported cache transfer strategy")
        });
    }

    /// <summary>
    /// Source and destination subdirectories share the same name, so the drop zone layout is
    /// mirrored one top-level folder at a time.
    /// </summary>
    private async Task<TransferResult> CopyDirectoryAsync(string directoryName, ShouldTransferCallbackAsync? shouldTransferCallbackAsync = null)
    {
        Log($"Transferring '{directoryName}'...");

        var transferResult = await CopyEnvironmentSubdirectoryAsync(
            sourceDir: Source.GetDirectoryReference(directoryName),
            destinationDir: Destination.GetDirectoryReference(directoryName),
            shouldTransferCallbackAsync: shouldTransferCallbackAsync);

        Log($"Finished transferring '{directoryName}'!");

        return transferResult;
    }

    private async Task<CloudBlobDirectory> GetValidatedSourceAsync()
    {
        var container = await dataLocator.GetDropzoneAsync(dropzoneEnvironment);
        // The source is the environment's folder in the drop zone container; a null
        // EnvironmentName uses the container root.
        var sourceDir = container.GetDirectoryReference(dropzoneEnvironment.EnvironmentName ?? string.Empty);

        if (!await IsValidEnvironmentAsync(sourceDir))
        {
            throw new ImportException($"Source '{sourceDir.Uri}' is not a valid SOLVOTOR environment!");
        }

        return sourceDir;
    }

    private async Task<TransferResult> CopyEnvironmentSubdirectoryAsync(
        CloudBlobDirectory sourceDir,
        CloudFileDirectory destinationDir,
        ShouldTransferCallbackAsync? shouldTransferCallbackAsync = null)
    {
        // In a dry run nothing is copied and a zero result is returned under the source folder's
        // name.
        if (dryRun)
        {
            Log($"Skipping transfer of '{sourceDir.Uri.LocalPath}' (dry run)");
            return TransferResult.Zero(sourceDir.GetName());
        }

        Log($"Starting transfer of '{sourceDir.Uri.LocalPath}'...");

        var stopwatch = Stopwatch.StartNew();

        // ServiceSide lets the storage service perform the copy asynchronously; otherwise SyncCopy
        // reads and writes the data through this process.
        var copyMethod = transferOptions.ServiceSide ? CopyMethod.ServiceSideAsyncCopy : CopyMethod.SyncCopy;
        var progressRecorder = new ProgressRecorder();
        var options = new DirectoryTransferContext { ProgressHandler = progressRecorder, ShouldTransferCallbackAsync = shouldTransferCallbackAsync };
        // Copies recursively with no cancellation; the context routes per-file filter decisions to
        // the callback and status updates to the recorder.
        var transfer = TransferManager.CopyDirectoryAsync(sourceDir, destinationDir, copyMethod, new CopyDirectoryOptions { Recursive = true }, options, CancellationToken.None);

        // TaskHelper waits on the single transfer and is given a 5-second interval and a callback
        // that logs the elapsed time with the latest recorded counts.
        await TaskHelper.WhenAllWithProgress(
            new[] { transfer },
            _ => Log($"Transfer progress after {stopwatch.Elapsed}: {progressRecorder}"),
            TimeSpan.FromSeconds(5));

        stopwatch.Stop();

        Log($"Transfer completed in '{stopwatch.Elapsed}': {progressRecorder}");

        // Bytes and file count come from the last status the recorder received, so files skipped
        // by the filter or failed are not counted as transferred.
        return new TransferResult(sourceDir.GetName(), progressRecorder.Progress.BytesTransferred, progressRecorder.Progress.NumberOfFilesTransferred, stopwatch.Elapsed);
    }

    /// <summary>
    /// Keeps only the most recent TransferStatus reported by the transfer; each report replaces the
    /// previous one, so no summing happens here.
    /// </summary>
    private sealed class ProgressRecorder : IProgress<TransferStatus>
    {
        public TransferStatus Progress { get; private set; } = new();

        public void Report(TransferStatus reportedProgress)
        {
            Progress = reportedProgress;
        }

        public override string ToString()
        {
            return string.Join("; ",
                $"Transferred: {ByteSize.FromBytes(Progress.BytesTransferred)}",
                $"Files: {Progress.NumberOfFilesTransferred} ",
                $"Skipped: {Progress.NumberOfFilesSkipped}",
                $"Failed: {Progress.NumberOfFilesFailed}");
        }
    }

    /// <summary>
    /// One row of the final report per copied directory; Zero stands for a directory skipped by
    /// strategy or by dry run.
    /// </summary>
    private sealed record TransferResult(string Directory, long Bytes, long Files, TimeSpan Time)
    {
        public static TransferResult Zero(string directory) => new(directory, 0, 0, TimeSpan.Zero);

        public override string ToString()
        {
            return $"{Directory}: Size: {ByteSize.FromBytes(Bytes)}, Files: {Files}, Time: {Time}";
        }
    }

    /// <summary>
    /// environment.cdb decides the DB import path, and MIGRATE is the drop zone marker renamed once
    /// the import finishes.
    /// </summary>
    private const string RelativeFilePathToFile_EnvironmentCdb = "environment.cdb";
    private const string RelativePathToMigrateFile = "MIGRATE";
}
