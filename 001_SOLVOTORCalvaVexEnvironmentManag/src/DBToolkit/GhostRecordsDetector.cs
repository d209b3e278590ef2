/*
 * Finds records whose files are absent from a file share and writes them to a report zip. Rows of
 * assets, documents and fonts flow through a dataflow pipeline. A batch block groups them by 100,
 * a transform block checks up to 128 batches against the share at once and passes on only the
 * missing records, and a final batch block holds every result until completion. Create completes
 * the pipeline, so an instance can produce only one report.
 */
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.Azure;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.Database;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.Models;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.Zip;
using Dasync.Collections;
using System.Threading.Tasks.Dataflow;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit;

public sealed class GhostRecordsDetector
{
    private readonly string shareName;
    private readonly BatchBlock<GhostRecord> recordBatchBlock;
    private readonly BatchBlock<GhostRecord> ghostRecordsBlock;
    private readonly DataAccessLayer dataAccessLayer;
    private readonly AzureShareClient shareClient;

    public GhostRecordsDetector(string sqlConnectionString, string storageConnectionString, string shareName)
    {
        this.shareName = shareName;
        shareClient = new AzureShareClient(storageConnectionString, shareName);
        dataAccessLayer = new DataAccessLayer(sqlConnectionString);

        // The last block's size of int.MaxValue means it never fills, so it releases its single
        // batch only when completion arrives.
        recordBatchBlock = new BatchBlock<GhostRecord>(100);
        var checkBlock = new TransformManyBlock<IEnumerable<GhostRecord>, GhostRecord>(Check,
            new ExecutionDataflowBlockOptions
            {
                MaxDegreeOfParallelism = 128
            });
        ghostRecordsBlock = new BatchBlock<GhostRecord>(int.MaxValue);

        recordBatchBlock.LinkTo(checkBlock, new DataflowLinkOptions
        {
            PropagateCompletion = true
        });

        checkBlock.LinkTo(ghostRecordsBlock, new DataflowLinkOptions
        {
            PropagateCompletion = true
        });
    }

    public async Task<string> Create(string directory, string environment = null, string file = null)
    {
        await PostRecordsForTable("assets", environment);
        await PostRecordsForTable("documents", environment);
        await PostRecordsForTable("fonts", environment);

        // Completion flows through both links. It pushes the partial last batch of
        // recordBatchBlock into Check and makes ghostRecordsBlock emit everything it gathered as
        // one batch.
        recordBatchBlock.Complete();

        List<GhostRecord> ghostRecords;

        try
        {
            // When no record is missing, ghostRecordsBlock completes without a batch and
            // ReceiveAsync throws InvalidOperationException, so no report is saved and null is
            // returned. When a check failed, ghostRecordsBlock faulted instead, and awaiting its
            // completion rethrows that failure.
            ghostRecords = (await ghostRecordsBlock.ReceiveAsync()).ToList();
        }
        catch (InvalidOperationException)
        {
            await ghostRecordsBlock.Completion;
            return null;
        }
        using var zipArchiveCsvWriter = new ZipArchiveCsvWriter();
        await CreateReport(ghostRecords, zipArchiveCsvWriter);

        file = !string.IsNullOrEmpty(file) ? file : shareName + ".zip";

        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var path = Path.Combine(directory, file);
        await zipArchiveCsvWriter.SaveAsync(path);

        return path;
    }

    private async Task PostRecordsForTable(string resource, string environment = null)
    {
        var rows = dataAccessLayer.GetResourceRowsAsync(resource, environment);
        var iterator = rows.GetAsyncEnumerator();
        await iterator.MoveNextAsync();

        // The first row is the header. Each name is cut at its first colon and upper-cased, so
        // "path:text" becomes "PATH" and the lookups below match regardless of case.
        var header = iterator.Current.Select(item => item.Split(':')[0].ToUpperInvariant()).ToList();
        var environmentIndex = header.IndexOf("ENVIRONMENT");
        var pathIndex = header.IndexOf("PATH");

        while (await iterator.MoveNextAsync())
        {
            var record = iterator.Current;
            // This BatchBlock has no capacity limit, so Post accepts every record. Quotes are
            // trimmed so the values can form a share path.
            recordBatchBlock.Post(new GhostRecord
            {
                Columns = record,
                Header = header,
                Environment = record[environmentIndex].Trim('"'),
                Path = record[pathIndex].Trim('"'),
                ResourceType = resource
            });
        }
    }

    private async Task<IEnumerable<GhostRecord>> Check(IEnumerable<GhostRecord> records)
    {
        var ghostRecords = new List<GhostRecord>();

        foreach (var record in records)
        {
            // The stored path is appended with no separator, so environment "dev", type "assets"
            // and path "/img/a.png" give "/Environments/dev/Resources/assets/img/a.png". Records
            // within one batch are checked one after another.
            var path = $"/Environments/{record.Environment}/Resources/{record.ResourceType}{record.Path}";
            if (!await shareClient.CheckExistence(path))
            {
                ghostRecords.Add(record);
            }
        }

        return ghostRecords;
    }

    private static async Task CreateReport(IReadOnlyCollection<GhostRecord> ghostRecords,
                                           ZipArchiveCsvWriter zipArchiveCsvWriter)
    {
        await WriteResources("assets", ghostRecords, zipArchiveCsvWriter);
        await WriteResources("documents", ghostRecords, zipArchiveCsvWriter);
        await WriteResources("fonts", ghostRecords, zipArchiveCsvWriter);
    }

    private static async Task WriteResources(string resourceType,
                                             IEnumerable<GhostRecord> ghostRecords,
                                             ZipArchiveCsvWriter zipArchiveCsvWriter)
    {
        ghostRecords = ghostRecords.Where(record => record.ResourceType == resourceType).ToList();
        if (ghostRecords.Any())
        {
            // The header comes from the first record of this type, since all records of one type
            // were read from the same table. Types with no ghost records get no entry.
            var rows = new[]
            {
                ghostRecords.First().Header
            };
            var rowAsync = rows.Concat(ghostRecords.Select(record => record.Columns)).ToAsyncEnumerable();
            await zipArchiveCsvWriter.WriteAsync(resourceType, rowAsync);
        }
    }
}
