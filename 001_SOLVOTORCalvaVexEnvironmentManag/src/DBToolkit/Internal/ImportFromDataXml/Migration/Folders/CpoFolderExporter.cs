/*
 * Lists every folder below each environment's resource folder in a file share. Root paths go into
 * a shared queue. A fixed number of workers take folders from it, list their contents and queue
 * each subfolder they find. A shared count of busy workers and the queue together tell the caller
 * when to return the collected list.
 */
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources.Abstraction;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Abstraction;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Folders;

internal sealed class CpoFolderExporter(ILogger logger, IShareClient shareClient, int threadsCount, string resourceName) : IFolderExporter
{
	private readonly ILogger logger = logger;
	private readonly IShareClient shareClient = shareClient;
	private readonly int threads = threadsCount;
	private readonly string resourceName = resourceName;

	private readonly ConcurrentBag<string> foldersList = new();
	private readonly ConcurrentQueue<string> foldersQueue = new();
	private readonly List<Task> tasks = new();
	/// <summary>
	/// Number of workers currently holding work; changed only through Interlocked and read by
	/// MonitorTasks.
	/// </summary>
	private int activeTasks = 0;

	public async Task<IEnumerable<string>> ExportAsync(IEnumerable<string> environments, IEnumerable<Resource> _)
	{
		var stopwatch = new Stopwatch();
		stopwatch.Start();

		// For environment A and resource name X the walk starts at Environments/A/Resources/X.
		// These roots are queued but not added to the result; only folders below them are.
		var folders = environments.Select(environment => $"Environments/{environment}/Resources/{resourceName}");

		foreach (var folder in folders)
		{
			foldersQueue.Enqueue(folder);
		}

		for (var i = 0; i < threads; i++)
		{
			tasks.Add(Task.Run(ProcessDirAsync));
		}

		await MonitorTasks();

		stopwatch.Stop();
		logger.LogInformation("Exported {FolderCount} folders", foldersList.Count);
		logger.LogTrace("Folder export complete in {Elapsed}", stopwatch.Elapsed);

		return foldersList;
	}

	private async Task MonitorTasks()
	{
		// Polls every 100 ms and returns once the queue is empty and then no worker counts itself
		// busy. The queue is read first: a worker counts itself before it takes a folder.
		do
		{
			await Task.Delay(100);
		} while (!foldersQueue.IsEmpty || activeTasks != 0);
	}

	private async Task ProcessDirAsync()
	{
		bool isTaskActive = false;
		string folder;

		while (true)
		{
			// A worker counts itself busy before it looks for a folder, so no folder is ever held
			// by a worker that the monitor does not count
			if (!isTaskActive)
			{
				isTaskActive = true;
				Interlocked.Increment(ref activeTasks);
			}

			// Wait for work
			if (!foldersQueue.TryDequeue(out folder))
			{
				// A worker stays counted across consecutive folders and leaves the count only when
				// it finds the queue empty. If no other worker is busy then, the walk is done and
				// the worker ends; else it polls again once a second.
				isTaskActive = false;
				if (Interlocked.Decrement(ref activeTasks) == 0) return;

				// Wait until new tasks are added
				await Task.Delay(1000);
				continue;
			}

			try
			{
				var directoryClient = shareClient.GetDirectoryClient(folder);
				var directories = await directoryClient.GetFilesAndDirectoriesAsync();

				foreach (var item in directories)
				{
					if (item.IsDirectory)
					{
						var newFolder = $"{folder}/{item.Name}";
						foldersQueue.Enqueue(newFolder);
						foldersList.Add(newFolder);
						logger.LogTrace("Exported folder {Folder}", $"{foldersList.Count} ---- {newFolder}");
					}
				}
			}
			catch (Exception e)
			{
				// If something failed (a missing folder, or any other error while listing it), log it
				// and continue with the next folder, so the worker never dies while counted as busy
				logger.LogWarning(e, "Could not list folder {Folder}", folder);
				continue;
			}
		}
	}
}
