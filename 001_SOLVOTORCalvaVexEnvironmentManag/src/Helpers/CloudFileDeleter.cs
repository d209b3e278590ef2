/*
 * Deletes a file share directory tree. Every file and directory deletion is queued as a work item,
 * and a consumer runs these items in parallel while a background loop logs progress. Files are
 * queued as soon as they are listed. A directory is queued only after all its children have
 * finished, so it is empty when it is deleted. A dry run walks and counts everything but deletes
 * nothing.
 */
using Dasync.Collections;
using Microsoft.Azure.Storage.File;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace SOLVOTOR.CalvaVex.Environment.Management.Helpers;

internal static class CloudFileDeleter
{
    private static readonly TimeSpan DefaultProgressInterval = TimeSpan.FromSeconds(5);

    public static async Task DeleteDirectoryAsync(CloudFileDirectory directory, bool contentsOnly = false, Action<string>? log = null, bool dryRun = false, int maxParallelTasks = 50, TimeSpan? progressInterval = null)
    {
        BlockingCollection<Func<Task>> queue = new BlockingCollection<Func<Task>>();
        int filesDeleted = 0;
        int dirsDeleted = 0;

        log?.Invoke($"Deleting {(contentsOnly ? "contents of " : string.Empty)}{directory.Uri.LocalPath}{(dryRun ? " (dry run)" : string.Empty)}...");

        Task processingTask = Task.Run(async () =>
        {
            IEnumerable<Func<Task>>? tasks = queue.GetConsumingEnumerable();

            // Runs up to maxParallelTasks items at once and ends only after CompleteAdding has
            // been called and the queue is empty.
            await tasks.ParallelForEachAsync(t => t(), maxParallelTasks);
        });

        Task logTask = Task.Run(async () =>
        {
            while (!processingTask.IsCompleted)
            {
                // Logs only when the delay wins the race, so the pass that sees processing finish
                // stays silent.
                if (await Task.WhenAny(processingTask, Task.Delay(progressInterval ?? DefaultProgressInterval)) != processingTask)
                {
                    log?.Invoke($"Progress: Deleted {filesDeleted} files and {dirsDeleted} directories. Queued {queue.Count} deletions.");
                }
            }
        });

        Stopwatch sw = Stopwatch.StartNew();

        // Awaiting this waits until every queued deletion has finished, including the top
        // directory's own, so nothing is added to the queue after CompleteAdding. A failed
        // deletion fails it; the queue is still completed, so the consumer and the log loop end.
        try
        {
            await DeleteDirAsync(directory, contentsOnly);
        }
        finally
        {
            queue.CompleteAdding();
        }

        await processingTask;
        await logTask;

        sw.Stop();

        log?.Invoke($"Done! deleted {filesDeleted} files and {dirsDeleted} directories in {sw.Elapsed}");

        // Lists entries synchronously and returns a task that completes once this directory is
        // deleted, or, with contentsOnly, once all its children are deleted. For example, with two
        // files and a subfolder holding one file, three file deletions are queued, then the
        // subfolder, then this directory.
        Task DeleteDirAsync(CloudFileDirectory directory, bool contentsOnly = false)
        {
            List<Task> fileDeleteTasks = new List<Task>();

            foreach (var fileItem in directory.ListFilesAndDirectories())
            {
                if (fileItem is CloudFile cloudFile)
                {
                    // A completion source per file lets the parent wait on a delete that runs
                    // later from the queue.
                    TaskCompletionSource fileDeleteTcs = new TaskCompletionSource();
                    fileDeleteTasks.Add(fileDeleteTcs.Task);

                    queue.Add(async () =>
                    {
                        try
                        {
                            if (!dryRun)
                            {
                                await cloudFile.DeleteAsync();
                            }

                            Interlocked.Increment(ref filesDeleted);
                            fileDeleteTcs.SetResult();
                        }
                        catch (Exception e)
                        {
                            // A failed delete fails the parent's wait instead of leaving it pending.
                            fileDeleteTcs.SetException(e);
                        }
                    });
                }
                else if (fileItem is CloudFileDirectory cloudFileDirectory)
                {
                    // Subdirectories are always deleted whole; contentsOnly applies only to the
                    // top level.
                    Task dirDeleteTask = DeleteDirAsync(cloudFileDirectory);
                    fileDeleteTasks.Add(dirDeleteTask);
                }
            }

            if (contentsOnly)
            {
                return Task.WhenAll(fileDeleteTasks);
            }

            TaskCompletionSource dirDeleteTcs = new TaskCompletionSource();
            Func<Task>? deleteDirTask = null;

            // Once every child task has completed, a continuation queues this directory's own
            // delete. If a child failed, this directory fails with it and is not deleted.
            Task.WhenAll(fileDeleteTasks).ContinueWith(children => queue.Add(deleteDirTask ??= async () =>
            {
                try
                {
                    await children;
                    if (!dryRun)
                    {
                        await directory.DeleteAsync();
                    }

                    Interlocked.Increment(ref dirsDeleted);
                    dirDeleteTcs.SetResult();
                }
                catch (Exception e)
                {
                    dirDeleteTcs.SetException(e);
                }
            }));

            return dirDeleteTcs.Task;
        }
    }
}
