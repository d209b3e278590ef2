/*
 * Migrates templates through a shortened pipeline in which parsed data-file entries go straight
 * into one batch of all items and then to the SQL insert. File-info parsing and duplicate removal
 * are skipped. Templates add no columns or extended data; only their relative path gets a .json
 * suffix. In a dry run the same batch is received directly as the result, and the insert block is
 * never linked.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Folders;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Resources.Abstraction;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Parallelism;
using Npgsql;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Resources;

[ExcludeFromCodeCoverage] // Templates are a legacy funcionality and have been ignored since legacy version.
internal sealed class TemplatesMigrator : BaseMigrator<Template>
{
    public TemplatesMigrator(MigratorConfig config) : base(config, new CalvavexFolderExporter())
    {
    }

    protected override void ModifyBlockControllerForSpecificResource()
    {
        // Every default link is disposed, so nothing flows into file-info parsing, duplicate
        // removal or the default insert link.
        BlockController.ParseDataFileToBatchAfterParseDataFileLink.Dispose();
        BlockController.BatchAfterParseDataFileToParseFileInfoLink.Dispose();
        BlockController.ParseFileInfoToBatchAfterParseFileInfoLink.Dispose();
        BlockController.BatchAfterParseFileInfoToRemoveDuplicationsLink.Dispose();
        BlockController.RemoveDuplicationsToSqlInsertLink.Dispose();

        // With a batch size of int.MaxValue, one batch holding every template is emitted only
        // after parsing completes.
        BlockController.BatchAfterParseDataFileBlock = new(int.MaxValue, ParallelismDefinition.GroupingDataflowBlockOptions);
        BlockController.ParseDataFileBlock.LinkTo(BlockController.BatchAfterParseDataFileBlock, BlockController.DataflowLinkOptions);
        BlockController.BatchAfterParseDataFileBlock.LinkTo(BlockController.SqlInsertBlock, BlockController.DataflowLinkOptions);
    }
    
    protected override void ModifyBlockControllerForDryRun()
    {
        // This is the same rewiring as the normal run without the link to SqlInsertBlock, so no
        // rows are written.
        BlockController.ParseDataFileToBatchAfterParseDataFileLink.Dispose();
        BlockController.BatchAfterParseDataFileToParseFileInfoLink.Dispose();
        BlockController.ParseFileInfoToBatchAfterParseFileInfoLink.Dispose();
        BlockController.BatchAfterParseFileInfoToRemoveDuplicationsLink.Dispose();
        BlockController.RemoveDuplicationsToSqlInsertLink.Dispose();

        BlockController.BatchAfterParseDataFileBlock = new(int.MaxValue, ParallelismDefinition.GroupingDataflowBlockOptions);
        BlockController.ParseDataFileBlock.LinkTo(BlockController.BatchAfterParseDataFileBlock, BlockController.DataflowLinkOptions);

        // Return all resources regardless of SqlInsertBlock, which is never linked
        BlockController.Completion = async () =>
            await BaseBlocksController<Template>.ReceiveAsync(BlockController.BatchAfterParseDataFileBlock);
    }

    /// <summary>
    /// Example: a relative path of folder/item becomes folder/item.json.
    /// </summary>
    protected override void AddResourceSpecificBasicInformation(Template resource, XElement datafileEntry)
    {
        // Append Json extension to this resource properties, as we will be fetching them
        resource.RelativePath += ".json";
    }

    /// <summary>
    /// Templates keep no extended XML data, so this override ignores the document.
    /// </summary>
    protected override void AddResourceSpecificExtendedInformation(Template resource, XDocument xmlDocument)
    {
    }

    /// <summary>
    /// Writes no extra values, which matches the base TableColumns because this class does not
    /// extend them.
    /// </summary>
    protected override Task ExportResourceSpecificInformationToSqlAsync(Template resource, NpgsqlBinaryImporter writer)
    {
        return Task.CompletedTask;
    }
}
