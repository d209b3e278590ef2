/*
 * Migrates assets through the paged-resource pipeline and adds info, point-of-interest and subject
 * columns. The dataflow is rewired so parsed assets are grouped in batches of 100. Each batch's
 * info.txt files are then downloaded from the file share, and all enriched assets are gathered
 * into one batch before duplicate removal. Subject and point of interest come from the extended
 * XML, and the info text comes from storage.
 */
using System.Threading.Tasks.Dataflow;
using System.Xml.Linq;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Resources.Abstraction;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Parallelism;
using Npgsql;
using NpgsqlTypes;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Resources;

internal sealed class AssetsMigrator : CpoPagedResourceMigrator<Asset>
{
    public AssetsMigrator(MigratorConfig config) : base(config)
    {
    }

    /// <summary>
    /// The order must match the Write calls in ExportResourceSpecificInformationToSqlAsync: info,
    /// point-of-interest data, then subject, after the base columns.
    /// </summary>
    protected override string TableColumns => base.TableColumns + ", Info, Poi_Data, Poi_Subject";

    /// <summary>
    /// Assets take nothing extra from the data-file entry, because their fields come from the
    /// extended XML and from storage.
    /// </summary>
    protected override void AddResourceSpecificBasicInformation(Asset resource, XElement datafileEntry)
    {
    }

    protected override void AddResourceSpecificExtendedInformation(Asset resource, XDocument xmlDocument)
    {
        base.AddResourceSpecificExtendedInformation(resource, xmlDocument);
        // ToString keeps the whole element, tags included, not just its text; a missing element
        // leaves the property null.
        resource.Subject = xmlDocument.Root!.Element("subject")?.ToString();
        resource.PointOfInterest = xmlDocument.Root!.Element("pointOfInterest")?.ToString();
    }

    protected override async Task ExportResourceSpecificInformationToSqlAsync(Asset resource,
        NpgsqlBinaryImporter writer)
    {
        // The base values are written first so that each row lines up with TableColumns, which
        // appends these three columns after the base list.
        await base.ExportResourceSpecificInformationToSqlAsync(resource, writer);
        await Write(writer, resource.AssetInfo, NpgsqlDbType.Text);
        await Write(writer, resource.PointOfInterest, NpgsqlDbType.Text);
        await Write(writer, resource.Subject, NpgsqlDbType.Text);
    }

    protected override void ModifyBlockControllerForSpecificResource()
    {
        // Both default links out of file-info parsing are dropped so that the storage lookup can
        // be placed between parsing and duplicate removal.
        BlockController.ParseFileInfoToBatchAfterParseFileInfoLink.Dispose();
        BlockController.BatchAfterParseFileInfoToRemoveDuplicationsLink.Dispose();

        // A batch size of 100 limits how many downloads one getInfoBlock call makes, because
        // GetAssetInfo awaits each file in turn.
        BlockController.BatchAfterParseFileInfoBlock = new(100, ParallelismDefinition.GroupingDataflowBlockOptions);
        var getInfoBlock = new TransformManyBlock<IEnumerable<Asset>, Asset>(async resources =>
        {
            return await GetAssetInfo(resources);
        }, ParallelismDefinition.ExtremeParallelism);
        // With a batch size of int.MaxValue this block emits a single batch holding every asset
        // only when it completes, so duplicate removal sees the whole set at once.
        var batch4RemoveDuplicationsBlock = new BatchBlock<Asset>(int.MaxValue, ParallelismDefinition.GroupingDataflowBlockOptions);
        BlockController.ParseFileInfoBlock.LinkTo(BlockController.BatchAfterParseFileInfoBlock,
            BlockController.DataflowLinkOptions);
        BlockController.BatchAfterParseFileInfoBlock.LinkTo(getInfoBlock, BlockController.DataflowLinkOptions);
        getInfoBlock.LinkTo(batch4RemoveDuplicationsBlock, BlockController.DataflowLinkOptions);
        batch4RemoveDuplicationsBlock.LinkTo(BlockController.RemoveDuplicationsBlock,
            BlockController.DataflowLinkOptions);
        // Faults from the info download stage, such as an exception that escapes GetAssetInfo, go
        // to the controller's logging.
        getInfoBlock.Completion.ContinueWith(BlockController.LogUnhandledExceptions);
    }

    /// <summary>
    /// For each asset, downloads Environments/{environment}/Cache_Data/{ResourceName}/{id}/info.txt
    /// and stores its text in AssetInfo. It changes the assets in place and returns the same
    /// sequence.
    /// </summary>
    private async Task<IEnumerable<Asset>> GetAssetInfo(IEnumerable<Asset> resources)
    {
        foreach (var resource in resources)
        {
            var folderCacheData = $"Environments/{resource.DataFile.Environment}/Cache_Data/{ResourceName}/{resource.Id}";
            Storage.Models.FileDownload file;
            // Example: if one file in a batch of 100 is missing, only that asset's AssetInfo stays
            // null, and the other 99 still get their text.
            try
            {
                file = await ShareClient.GetDirectoryClient(folderCacheData).GetFileClient("info.txt").DownloadAsync();
            }
            catch (Exception)
            {
                // The file may have been deleted without us knowing about it.
                // Proceed without information.
                continue;
            }

            using var stream = new StreamReader(file.Value.Content);
            resource.AssetInfo = await stream.ReadToEndAsync();
        }

        return resources;
    }
}
