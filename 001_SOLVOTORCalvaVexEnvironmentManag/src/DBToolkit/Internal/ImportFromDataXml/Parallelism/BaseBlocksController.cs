/*
 * Chains seven dataflow blocks into one pipeline: environment names become data files, then
 * resources, which are batched, enriched, batched again, deduplicated and inserted. Callers Post
 * environment names, call Complete, then await GetResult, which takes one output from the insert
 * block. Completion travels down the links and every block's fault is logged. The link handles are
 * kept so a stage can be detached.
 */
using System.Threading.Tasks.Dataflow;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources.Abstraction;
using Microsoft.Extensions.Logging;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Parallelism;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

internal sealed class BaseBlocksController<TResource>
    where TResource : Resource
{
    /// <summary>
    /// PropagateCompletion makes completing or faulting one block complete the next. Without it the
    /// batch blocks would never flush a last partial batch, and GetResult would wait forever.
    /// </summary>
    public readonly DataflowLinkOptions DataflowLinkOptions = new() { PropagateCompletion = true };

    public BaseBlocksController(
        TransformManyBlock<string, DataFile> getDataFilesBlock,
        TransformManyBlock<DataFile, TResource> parseDataFileBlock,
        BatchBlock<TResource> batchAfterParseDataFileBlock,
        TransformManyBlock<IEnumerable<TResource>, TResource> parseFileInfoBlock,
        BatchBlock<TResource> batchAfterParseFileInfoBlock,
        TransformBlock<IEnumerable<TResource>, IEnumerable<TResource>> removeDuplicationsBlock,
        TransformBlock<IEnumerable<TResource>, IEnumerable<TResource>> sqlInsertBlock,
        ILogger logger)
    {
        GetDataFilesBlock = getDataFilesBlock;
        ParseDataFileBlock = parseDataFileBlock;
        BatchAfterParseDataFileBlock = batchAfterParseDataFileBlock;
        ParseFileInfoBlock = parseFileInfoBlock;
        BatchAfterParseFileInfoBlock = batchAfterParseFileInfoBlock;
        RemoveDuplicationsBlock = removeDuplicationsBlock;
        SqlInsertBlock = sqlInsertBlock;

        // Each block links to the next exactly once, so every item follows a single path from
        // GetDataFilesBlock to SqlInsertBlock.
        GetDataFilesToParseDataFileLink = GetDataFilesBlock.LinkTo(ParseDataFileBlock, DataflowLinkOptions);
        ParseDataFileToBatchAfterParseDataFileLink = ParseDataFileBlock.LinkTo(BatchAfterParseDataFileBlock, DataflowLinkOptions);
        BatchAfterParseDataFileToParseFileInfoLink = BatchAfterParseDataFileBlock.LinkTo(ParseFileInfoBlock, DataflowLinkOptions);
        ParseFileInfoToBatchAfterParseFileInfoLink = ParseFileInfoBlock.LinkTo(BatchAfterParseFileInfoBlock, DataflowLinkOptions);
        BatchAfterParseFileInfoToRemoveDuplicationsLink = BatchAfterParseFileInfoBlock.LinkTo(RemoveDuplicationsBlock, DataflowLinkOptions);
        RemoveDuplicationsToSqlInsertLink = RemoveDuplicationsBlock.LinkTo(SqlInsertBlock, DataflowLinkOptions);

        InitializationBlock = GetDataFilesBlock;
        // ReceiveAsync takes a single item from SqlInsertBlock, so GetResult yields the first
        // batch inserted, not all of them. Replacing Completion changes what GetResult returns.
        Completion = async () => await ReceiveAsync(SqlInsertBlock);
        Logger = logger;
        BindLogUnhandledExceptions();
    }

    // blocks to use in public methods
    public TransformManyBlock<string, DataFile> GetDataFilesBlock { get; set; }
    public TransformManyBlock<DataFile, TResource> ParseDataFileBlock { get; set; }
    public BatchBlock<TResource> BatchAfterParseDataFileBlock { get; set; }
    public TransformManyBlock<IEnumerable<TResource>, TResource> ParseFileInfoBlock { get; set; }
    public BatchBlock<TResource> BatchAfterParseFileInfoBlock { get; set; }
    public TransformBlock<IEnumerable<TResource>, IEnumerable<TResource>> RemoveDuplicationsBlock { get; set; }

    public TransformBlock<IEnumerable<TResource>, IEnumerable<TResource>> SqlInsertBlock { get; set; }

    // links
    public IDisposable GetDataFilesToParseDataFileLink { get; set; }
    public IDisposable ParseDataFileToBatchAfterParseDataFileLink { get; set; }
    public IDisposable BatchAfterParseDataFileToParseFileInfoLink { get; set; }
    public IDisposable ParseFileInfoToBatchAfterParseFileInfoLink { get; set; }
    public IDisposable BatchAfterParseFileInfoToRemoveDuplicationsLink { get; set; }
    public IDisposable RemoveDuplicationsToSqlInsertLink { get; set; }

    // blocks for internal use of public methods
    private TransformManyBlock<string, DataFile> InitializationBlock { get; }
    public Func<Task<IEnumerable<TResource>>> Completion { get; set; }
    private ILogger Logger { get; }

    /// <summary>
    /// Post's return value is ignored, so a name posted after Complete is declined and dropped
    /// without notice.
    /// </summary>
    public void Post(string environmentName)
    {
        InitializationBlock.Post(environmentName);
    }

    /// <summary>
    /// Marks the end of input; through the propagated links the insert block completes once every
    /// earlier stage drains.
    /// </summary>
    public void Complete()
    {
        InitializationBlock.Complete();
    }

    public async Task<IEnumerable<TResource>> GetResult()
    {
        return await Completion.Invoke();
    }

    // helper functions
    public void LogUnhandledExceptions(Task t)
    {
        if (t.IsFaulted)
        {
            Logger.LogCritical("Unhandled exception in one of the blocks: {exception}", t.Exception);
        }
    }

    private void BindLogUnhandledExceptions()
    {
        // Faults propagate down the links, so one failing block also faults each later block, and
        // a single error can be logged several times.
        GetDataFilesBlock.Completion.ContinueWith(LogUnhandledExceptions);
        ParseDataFileBlock.Completion.ContinueWith(LogUnhandledExceptions);
        BatchAfterParseDataFileBlock.Completion.ContinueWith(LogUnhandledExceptions);
        ParseFileInfoBlock.Completion.ContinueWith(LogUnhandledExceptions);
        BatchAfterParseFileInfoBlock.Completion.ContinueWith(LogUnhandledExceptions);
        RemoveDuplicationsBlock.Completion.ContinueWith(LogUnhandledExceptions);
        SqlInsertBlock.Completion.ContinueWith(LogUnhandledExceptions);
    }

    /// <summary>
    /// When the block completes without providing an item, ReceiveAsync throws
    /// InvalidOperationException, which becomes an empty result; a block that faulted rethrows its
    /// fault instead.
    /// </summary>
    public static async Task<IEnumerable<TResource>> ReceiveAsync(ISourceBlock<IEnumerable<TResource>> completionBlock)
    {
        try
        {
            return await completionBlock.ReceiveAsync();
        }
        catch (InvalidOperationException)
        {
            await completionBlock.Completion;
            return Enumerable.Empty<TResource>();
        }
    }
}
