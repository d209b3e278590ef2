/*
 * Imports one resource type from per-environment XML data files into a PostgreSQL table through a
 * single dataflow pipeline. The pipeline lists data files per environment, parses their items into
 * resources, adds details from each resource's info file, drops duplicates and bulk-copies the
 * rows. Execute posts only environments with no rows yet, waits for the pipeline, adds folder rows
 * and then saves the error report. ExecuteDryRun relinks the pipeline so parsing and duplicate
 * detection still run and report, but no info files are read and nothing is written. Subclasses
 * supply the type-specific XML fields and the extra SQL columns.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks.Dataflow;
using System.Xml.Linq;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Folders;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources.Abstraction;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Parallelism;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Parsing;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Reporting;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Abstraction;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Models;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.ImportFromDataXml.Sources;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Resources.Abstraction;

internal abstract class BaseMigrator<TResource> : IMigrator
    where TResource : Resource, new()
{
    /// <summary>
    /// Matches "data.xml" and numbered variants such as "data2.xml" or "data15.xml"; the optional
    /// digit group later becomes the file's index.
    /// </summary>
    private const string dataXmlRegex = @"^data(\d*)\.xml$";
    /// <summary>
    /// Index slots reserved per data file, so item positions from different files stay distinct
    /// only while each file holds fewer than 10,000 items.
    /// </summary>
    private const int dataFileMaxTheoreticalCapacity = 10_000;

    /// <summary>
    /// Protected so subclass hooks can relink or replace blocks before Execute or ExecuteDryRun
    /// posts any environment.
    /// </summary>
    protected readonly BaseBlocksController<TResource> BlockController;

    private readonly ErrorReporter errorReporter;
    private readonly IFolderExporter folderExporter;
    private readonly ILogger logger;
    private readonly Source source;
    private readonly string sqlConnectionString;

    protected BaseMigrator(MigratorConfig config, IFolderExporter folderExporter)
    {
        logger = config.Logger;
        sqlConnectionString = config.SqlConnectionString;
        source = config.Source;
        errorReporter = config.ErrorReporter;
        // The BaseBlocksController property builds a new set of blocks on every read, so it is
        // read once here and every method shares that instance.
        BlockController = BaseBlocksController;
        this.folderExporter = folderExporter;
    }

    /// <summary>
    /// Subclasses append their own columns here, in the same order their
    /// ExportResourceSpecificInformationToSqlAsync writes values after the seven base values.
    /// </summary>
    protected virtual string TableColumns => "Uuid, Environment, Name, Path, Parent_Path, Tree_depth, Type";

    /// <summary>
    /// Serves both as the PostgreSQL table name and as the folder name under each environment's
    /// Resources and Private_Data directories.
    /// </summary>
    protected static string ResourceName => typeof(TResource).Name + "s";

    protected IShareClient ShareClient => source.Client;

    /// <summary>
    /// The stages in order: environment names to data files, files to parsed resources, batches of
    /// 100 for info-file lookup, then one batch holding everything. Because that batch is only
    /// emitted at completion, duplicate removal and the single SQL copy see the whole run at once.
    /// </summary>
    private BaseBlocksController<TResource> BaseBlocksController =>
        new(
            new TransformManyBlock<string, DataFile>(
                async environment => await GetDataFiles(environment),
                ParallelismDefinition.NormalParallelism),
            new TransformManyBlock<DataFile, TResource>(
                async dataFile => await ParseDataFile(dataFile),
                ParallelismDefinition.ExtremeParallelism),
            new BatchBlock<TResource>(100, ParallelismDefinition.GroupingDataflowBlockOptions),
            new TransformManyBlock<IEnumerable<TResource>, TResource>(
                async resources => await GetAdditionalFileInfo(resources),
                ParallelismDefinition.ExtremeParallelism),
            new BatchBlock<TResource>(int.MaxValue, ParallelismDefinition.GroupingDataflowBlockOptions),
            new TransformBlock<IEnumerable<TResource>, IEnumerable<TResource>>(
                resources => RemoveDuplications(resources)),
            new TransformBlock<IEnumerable<TResource>, IEnumerable<TResource>>(
                async resources => await ExportToSql(resources)),
            logger);

    public async Task Execute()
    {
        // The subclass hook runs before any environment is posted, so relinking cannot race with
        // data already flowing.
        ModifyBlockControllerForSpecificResource();

        var environments = await GetEnvironmentList();
        // Environments that already have rows in the table are skipped, so a rerun imports only
        // new ones.
        environments = await FilterEnvironments(environments);
        foreach (var environment in environments) BlockController.Post(environment);
        // Completing the input lets the unbounded batch block flush its single batch, without
        // which GetResult would not finish.
        BlockController.Complete();

        var resources = await BlockController.GetResult();

        // Only the environments actually posted are passed on, so folder rows are added just for
        // those imported in this run.
        await ExportFolders(environments, resources);

        errorReporter.Save();
    }

    public async Task ExecuteDryRun()
    {
        // Unlike Execute, the dry run does not filter out already imported environments, so every
        // environment is parsed and reported.
        ModifyBlockControllerForDryRun();

        foreach (var environment in await GetEnvironmentList()) BlockController.Post(environment);
        BlockController.Complete();
        await BlockController.GetResult();
        errorReporter.Save();
    }

    protected virtual void ModifyBlockControllerForSpecificResource()
    {
    }

    protected virtual void ModifyBlockControllerForDryRun()
    {
        // The links from parsing through to SQL insert are disposed so the file-info and export
        // stages receive nothing.
        BlockController.ParseDataFileToBatchAfterParseDataFileLink.Dispose();
        BlockController.BatchAfterParseDataFileToParseFileInfoLink.Dispose();
        BlockController.ParseFileInfoToBatchAfterParseFileInfoLink.Dispose();
        BlockController.BatchAfterParseFileInfoToRemoveDuplicationsLink.Dispose();
        BlockController.RemoveDuplicationsToSqlInsertLink.Dispose();

        // A fresh unbounded batch replaces the 100-item batch, so duplicate removal still sees
        // every parsed resource in one batch.
        BlockController.BatchAfterParseDataFileBlock =
            new BatchBlock<TResource>(int.MaxValue, ParallelismDefinition.GroupingDataflowBlockOptions);
        BlockController.ParseDataFileBlock.LinkTo(BlockController.BatchAfterParseDataFileBlock,
            BlockController.DataflowLinkOptions);
        BlockController.BatchAfterParseDataFileBlock.LinkTo(BlockController.RemoveDuplicationsBlock,
            BlockController.DataflowLinkOptions);
        // Completion now reads the duplicate-removal output directly, because the SQL block is no
        // longer fed.
        BlockController.Completion = async () => await BaseBlocksController<TResource>.ReceiveAsync(BlockController.RemoveDuplicationsBlock);
    }

    private async Task<IEnumerable<string>> GetEnvironmentList()
    {
        logger.LogTrace("Getting environments for {DataConnection}", source);
        var entries = await ShareClient.GetDirectoryClient("Environments").GetFilesAndDirectoriesAsync();
        // Only subdirectories of "Environments" count; each directory name is used as an
        // environment name.
        return entries
            .Where(environmentEntry => environmentEntry.IsDirectory)
            .Select(environment => environment.Name);
    }

    private async Task<IEnumerable<string>> FilterEnvironments(IEnumerable<string> environments)
    {
        // The comparison ignores case, so a directory "dev" is treated as imported when the table
        // holds "Dev".
        var exportedEnvironments = new HashSet<string>(await GetExportedEnvironments(), StringComparer.OrdinalIgnoreCase);
        // The filter is lazy and reevaluated on each enumeration, but always against the same set
        // built above.
        var filteredEnvironments = environments.Where(environment => !exportedEnvironments.Contains(environment));
        logger.LogInformation("Exporting environments: {Environments}", string.Join(", ", filteredEnvironments));
        return filteredEnvironments;
    }

    private async Task<IEnumerable<string>> GetExportedEnvironments()
    {
        await using var connection = new NpgsqlConnection(sqlConnectionString);
        await connection.OpenAsync();
        // GROUP BY yields each environment that already has at least one row in this resource
        // type's table, once.
        await using var command = new NpgsqlCommand("SELECT environment FROM " + ResourceName + " GROUP BY environment;", connection);
        await using var reader = await command.ExecuteReaderAsync();

        var environments = new List<string>();
        while (await reader.ReadAsync())
            environments.Add(reader.GetString(0));

        return environments;
    }

    #region 1. Data file extraction to environments

    private async Task<IEnumerable<DataFile>> GetDataFiles(string environmentName)
    {
        logger.LogTrace("Getting data files for {EnvironmentName}", environmentName);
        var fileQueryPath = $"Environments/{environmentName}/Resources/{ResourceName}";
        var environmentFolderClient = ShareClient.GetDirectoryClient(fileQueryPath);
        IEnumerable<FileOrDirectoryEntry> files;
        try
        {
            files = await environmentFolderClient.GetFilesAndDirectoriesAsync();
        }
        catch (global::Azure.RequestFailedException e) when (e.Status == 404)
        {
            logger.LogWarning("Resource type {resourceName} does not exist for environment {environmentName}", ResourceName,
                environmentName);
            return new List<DataFile>();
        }
        catch (DirectoryNotFoundException)
        {
            logger.LogWarning("Resource type {resourceName} does not exist for environment {environmentName}", ResourceName,
                environmentName);
            return new List<DataFile>();
        }

        // Directories and files not matching the data-file pattern are dropped.
        return files
            .Where(IsDataFile)
            .Select(f => new DataFile(f.Name, environmentName)).ToList();
    }

    private static bool IsDataFile(FileOrDirectoryEntry fileOrDirectoryEntry)
    {
        return
            !fileOrDirectoryEntry.IsDirectory &&
            Regex.IsMatch(fileOrDirectoryEntry.Name, dataXmlRegex);
    }

    private static int GetDataFileIndex(DataFile dataFile)
    {
        // The first group holds the digits after "data": "data3.xml" gives "3", while "data.xml"
        // gives an empty string, which maps to 1.
        var stringIndex = Regex.Match(dataFile.Name, dataXmlRegex).Groups[1].Value;
        return stringIndex switch
        {
            var _ when stringIndex == string.Empty => 1,
            _ => int.Parse(stringIndex, CultureInfo.InvariantCulture)
        };
    }

    #endregion

    #region 2. Data file parsing, extracting resources and resource information

    private async Task<IEnumerable<TResource>> ParseDataFile(DataFile dataFile)
    {
        logger.LogTrace("Parsing datafile {Name} for environment {EnvironmentName}", dataFile.Name, dataFile.Environment);
        var filePath = $"Environments/{dataFile.Environment}/Resources/{ResourceName}";
        var fileClient = ShareClient.GetDirectoryClient(filePath).GetFileClient(dataFile.Name);
        // The download is outside the try, so only failures while checking length, loading or
        // parsing below are reported as a broken file.
        var file = await fileClient.DownloadAsync();

        try
        {
            // Content of two bytes or fewer is treated as empty, reported and skipped without
            // trying to load it as XML.
            if (file.Value.ContentLength <= 2)
            {
                logger.LogError("Empty data.xml file {Name} in the environment {EnvironmentName}", dataFile.Name, dataFile.Environment);
                errorReporter.Report(source.TenantName, dataFile.Environment, ResourceName, dataFile.Name, "Empty data.xml file", null, null,
                    "ignored");
                return new List<TResource>();
            }

            var document = await XDocument.LoadAsync(file.Value.Content, LoadOptions.None, CancellationToken.None);
            var resources = ParseDataFileContent(dataFile, document);

            return resources;
        }
        catch (Exception)
        {
            logger.LogError("Broken data.xml file {Name} in the environment {EnvironmentName}", dataFile.Name, dataFile.Environment);
            errorReporter.Report(source.TenantName, dataFile.Environment, ResourceName, dataFile.Name, "Broken data.xml file", null,
                null, "ignored");
            return new List<TResource>();
        }
    }

    private IEnumerable<TResource> ParseDataFileContent(DataFile dataFile, XDocument xmlDocument)
    {
        var dataFileIndex = GetDataFileIndex(dataFile);
        var resources = new List<TResource>();
        // Items are taken from anywhere in the document, and their position in this list feeds the
        // ordering index.
        var items = xmlDocument.Descendants("item").ToList();
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];

            string relativePath;
            string parentPath;
            string id;
            try
            {
                // A missing relativePath or id attribute raises a NullReferenceException through
                // the null-forgiving access, caught below as a broken item.
                relativePath = ResourceParser.ConvertPath(item.Attribute("relativePath")!.Value);
                parentPath = ResourceParser.GetParentPath(relativePath);
                id = item.Attribute("id")!.Value;
            }
            catch (NullReferenceException)
            {
                logger.LogError("Broken item at datafile {Name} at the environment {EnvironmentName}", dataFile.Name,
                    dataFile.Environment);
                errorReporter.Report(source.TenantName, dataFile.Environment, ResourceName, dataFile.Name, "Broken item at datafile", null,
                    null, "ignored");
                continue;
            }

            // A path equal to its own parent, or a blank one, cannot be placed in the tree, so the
            // item is skipped.
            if (string.IsNullOrWhiteSpace(relativePath) || relativePath == parentPath)
            {
                logger.LogError("Incorrect relative path for item {Id} at datafile {Name} at the environment {EnvironmentName}", id,
                    dataFile.Name, dataFile.Environment);
                errorReporter.Report(source.TenantName, dataFile.Environment, ResourceName, dataFile.Name, "Incorrect relative path",
                    relativePath, id, "ignored");
                continue;
            }

            if (!Guid.TryParse(id, out var resourceId))
            {
                logger.LogError("Couldn't parse resource id '{Id}' as Guid at datafile {Name} at the environment {EnvironmentName}", id,
                    dataFile.Name, dataFile.Environment);
                errorReporter.Report(source.TenantName, dataFile.Environment, ResourceName, dataFile.Name, "Non-guid id", relativePath,
                    id, "ignored");
                continue;
            }

            // Combines file and position, e.g. item 5 in "data3.xml" gives 3 * 10000 + 5 = 30005;
            // the long cast avoids int overflow. Rejected items still use up their position.
            var datafileAbsoluteIndex = dataFileIndex * (long)dataFileMaxTheoreticalCapacity + index;

            var name = item.Attribute("name")?.Value;
            if (string.IsNullOrEmpty(name))
            {
                logger.LogError("Incorrect name for item {Id} at datafile {Name} at the environment {EnvironmentName}", id,
                    dataFile.Name, dataFile.Environment);
                errorReporter.Report(source.TenantName, dataFile.Environment, ResourceName, dataFile.Name, "Incorrect name",
                    relativePath, id, "ignored");
                continue;
            }

            var resource = new TResource
            {
                Id = resourceId,
                Name = name,
                ParentPath = parentPath,
                RelativePath = relativePath,
                TreeDepth = ResourceParser.GetTreeDepth(relativePath),
                Type = (int)ResourceType.File,
                DataFile = dataFile,
                DatafileRelativeIndex = datafileAbsoluteIndex
            };

            // The subclass hook runs after the common fields are set, so it can read them.
            AddResourceSpecificBasicInformation(resource, item);

            resources.Add(resource);
        }

        return resources;
    }

    protected abstract void AddResourceSpecificBasicInformation(TResource resource, XElement datafileEntry);

    #endregion

    #region 3. Obtaining additional information about resources

    private async Task<IEnumerable<TResource>> GetAdditionalFileInfo(IEnumerable<TResource> resources)
    {
        foreach (var resource in resources)
        {
            // Each resource's optional info file lives under Private_Data in a folder named by its
            // id.
            var path =
                $"Environments/{resource.DataFile.Environment}/Private_Data/{ResourceName}/{resource.Id}";
            FileDownload file;

            try
            {
                file = await ShareClient.GetDirectoryClient(path).GetFileClient("fileInfo.xml").DownloadAsync();
            }
            catch (Exception)
            {
                // A missing or failed download is not reported; the resource goes on without
                // extended information.
                continue;
            }

            // Empty or broken info files are reported, but only the file is ignored; the resource
            // itself is still returned.
            if (file.Value.ContentLength <= 2)
            {
                logger.LogWarning("Empty fileInfo.xml file for resource {Id} in datafile {DatafileName} in the environment {EnvironmentName}",
                    resource.Id, resource.DataFile.Name, resource.DataFile.Environment);
                errorReporter.Report(source.TenantName, resource.DataFile.Environment, ResourceName, resource.DataFile.Name,
                    "Empty fileInfo.xml file", resource.RelativePath, resource.Id.ToString(), "ignored");
                continue;
            }

            XDocument document;
            try
            {
                document = await XDocument.LoadAsync(file.Value.Content, LoadOptions.None, CancellationToken.None);
            }
            catch (Exception)
            {
                logger.LogWarning("Broken fileInfo.xml file for resource {Id} in datafile {DatafileName} in the environment {EnvironmentName}",
                    resource.Id, resource.DataFile.Name, resource.DataFile.Environment);
                errorReporter.Report(source.TenantName, resource.DataFile.Environment, ResourceName, resource.DataFile.Name,
                    "Broken fileInfo.xml file", resource.RelativePath, resource.Id.ToString(), "ignored");
                continue;
            }

            if (document.Root == null) continue;

            AddResourceSpecificExtendedInformation(resource, document);
        }

        // Every input resource is returned, whether or not extended information was added.
        return resources;
    }

    protected abstract void AddResourceSpecificExtendedInformation(TResource resource, XDocument xmlDocument);

    #endregion

    #region 4. Removing duplicated names and paths

    private IEnumerable<TResource> RemoveDuplications(IEnumerable<TResource> resources)
    {
        // The first pass is materialized because GetUniqueItems is lazy and enumerates its input
        // twice; otherwise the id pass and its reports would run again.
        List<TResource> uniqueResourcesById = [.. GetUniqueItems(resources, resource => $@"{resource.DataFile.Environment} --- {resource.Id}", "by id")];
        // The path pass compares lowercased paths per environment, so "/A/b" and "/a/B" count as
        // duplicates. ToList runs the iterator once here, so each duplicate is reported only once.
        return GetUniqueItems(uniqueResourcesById, resource => resource.DataFile.Environment + " --- " + resource.RelativePath.ToLowerInvariant(), "by path").ToList();
    }

    /// <summary>
    /// Basically this method removes duplications of <see cref="BaseMigrator{IResource}"/>'s inherited classes
    /// </summary>
    /// <param name="resources">List of resources</param>
    /// <returns>List of resources without duplications</returns>
    private IEnumerable<TResource> GetUniqueItems(IEnumerable<TResource> resources, Func<TResource, string> keySelector, string reason)
    {
        // Per key, holds the lowest index seen and how many resources share the key.
        var uniqueDictionary = new Dictionary<string, (long FileIndex, int DuplicationsCount)>();

        foreach (var resource in resources)
        {
            var key = keySelector(resource);
            if (!uniqueDictionary.ContainsKey(key))
            {
                uniqueDictionary.Add(key, (resource.DatafileRelativeIndex, 1));
            }
            else
            {
                var currentCount = uniqueDictionary[key].DuplicationsCount;
                var minimumIndex = Math.Min(uniqueDictionary[key].FileIndex, resource.DatafileRelativeIndex);
                // Example: one id at 10002 (item 2 of "data.xml") and at 30000 (item 0 of
                // "data3.xml") becomes (10002, 2).
                uniqueDictionary[key] = (minimumIndex, currentCount + 1);
            }
        }


        // The second pass keeps the resource holding the lowest index, so the earliest file and
        // position wins.
        foreach (var resource in resources)
        {
            var currentFileIndex = uniqueDictionary[keySelector(resource)].FileIndex;
            var duplicationsCount = uniqueDictionary[keySelector(resource)].DuplicationsCount;
            if (currentFileIndex == resource.DatafileRelativeIndex)
            {
                // The kept copy is still reported as "exported" so every member of a duplicate
                // group appears in the report.
                if (duplicationsCount > 1)
                {
                    logger.LogTrace("Duplication {0}", keySelector(resource));
                    errorReporter.Report(source.TenantName, resource.DataFile.Environment, ResourceName,
                        resource.DataFile.Name, "Duplication " + reason, resource.RelativePath, resource.Id.ToString(), "exported");
                }
                yield return resource;
            }
            else
            {
                logger.LogTrace("Duplication {0}", keySelector(resource));
                errorReporter.Report(source.TenantName, resource.DataFile.Environment, ResourceName, resource.DataFile.Name, "Duplication " + reason,
                    resource.RelativePath, resource.Id.ToString(), "ignored");
            }
        }
    }

    #endregion

    #region 5. Exporting resources to DBToolkit

    private async Task<IEnumerable<TResource>> ExportToSql(IEnumerable<TResource> resources)
    {
        // Each call opens its own connection, so the resource export and the later folder export
        // are separate COPY operations.
        await using var connection = new NpgsqlConnection(sqlConnectionString);
        await connection.OpenAsync();
        await using var writer =
            await connection.BeginBinaryImportAsync(
                $"COPY {ResourceName} ({TableColumns}) FROM STDIN (FORMAT BINARY)");

        // Rows are copied in data-file order; folder rows all carry index 0.
        resources = resources.OrderBy(resource => resource.DatafileRelativeIndex);

        foreach (var resource in resources)
        {
            // Values must follow the TableColumns order exactly, since binary COPY matches them by
            // position.
            await writer.StartRowAsync();
            // Id and Type are non-null value types, so they skip the null handling in Write.
            await writer.WriteAsync(resource.Id, NpgsqlDbType.Uuid);
            await Write(writer, resource.DataFile.Environment, NpgsqlDbType.Varchar);
            await Write(writer, resource.Name, NpgsqlDbType.Varchar);
            await Write(writer, resource.RelativePath, NpgsqlDbType.Varchar);
            await Write(writer, resource.ParentPath, NpgsqlDbType.Varchar);
            await Write(writer, resource.TreeDepth, NpgsqlDbType.Integer);
            await writer.WriteAsync(resource.Type, NpgsqlDbType.Integer);

            await ExportResourceSpecificInformationToSqlAsync(resource, writer);
        }

        // Without CompleteAsync, disposing the importer cancels the COPY and no rows are stored.
        await writer.CompleteAsync();

        // The sorted, lazy sequence is returned, so it is sorted again each time it is enumerated.
        return resources;
    }

    protected static async Task Write(NpgsqlBinaryImporter writer, object? value, NpgsqlDbType type)
    {
        if (value is null)
        {
            await writer.WriteNullAsync();
        }
        else
        {
            // NUL characters are stripped because PostgreSQL text values cannot contain them.
            if (value is string stringValue) value = stringValue.Replace("\0", "");
            await writer.WriteAsync(value, type);
        }
    }

    protected abstract Task ExportResourceSpecificInformationToSqlAsync(TResource resource, NpgsqlBinaryImporter writer);

    #endregion

    private async Task ExportFolders(IEnumerable<string> environments, IEnumerable<TResource> resources)
    {
        // The exporter returns folder paths, which are then turned into folder rows for this
        // resource table.
        var existingEnvironmentsFoldersCollection = await folderExporter.ExportAsync(environments, resources);
        // For example, "Environments/Dev/Resources/{ResourceName}/a/b" gives environment "Dev" and
        // relative path "/a/b"; the path keeps its leading slash like item paths.
        var folderRegex = $@"^Environments\/([^/]+)\/Resources\/{ResourceName}(\/.*)$";
        var folders = existingEnvironmentsFoldersCollection
            .Select(folder => Regex.Match(folder, folderRegex))
            .Select(match => new { Environment = match.Groups[1].Value, RelativePath = match.Groups[2].Value })
            .Select(folderInfo => new TResource
            {
                DataFile = new DataFile("", folderInfo.Environment),
                DatafileRelativeIndex = 0,
                Id = Guid.NewGuid(),
                Name = Path.GetFileName(folderInfo.RelativePath),
                ParentPath = ResourceParser.GetParentPath(folderInfo.RelativePath),
                RelativePath = folderInfo.RelativePath,
                TreeDepth = ResourceParser.GetTreeDepth(folderInfo.RelativePath),
                Type = (int)ResourceType.Folder
            });

        // Folder rows skip duplicate removal and info-file lookup, and go straight to the same
        // binary copy.
        await ExportToSql(folders);
    }
}
