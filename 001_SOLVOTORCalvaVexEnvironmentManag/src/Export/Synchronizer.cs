/*
 * Prepares an exported environment folder and mirrors it to a cloud dropzone with the AzCopy tool.
 * SyncEnvironmentWithDropzone first gets the dropzone link for the environment id, writes the
 * report and repairs the data XML files. It then obtains the AzCopy executable and builds the
 * destination URL and argument list. It runs the tool to completion while streaming its output to
 * the console, and finally removes the executable. The repair runs before the sync, so the
 * repaired files are the ones uploaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using CliFx.Infrastructure;

namespace SOLVOTOR.CalvaVex.Environment.Management.Export;

public sealed class Synchronizer
{
	private readonly IConsole _console;

	public Synchronizer(IConsole console)
	{
		_console = console;
	}

	public async Task SyncEnvironmentWithDropzone(
		string environmentRootDirectoryPath,
		string environmentId,
		bool includeHistoryXml,
		double transferRateLimit)
	{
		if (!Directory.Exists(environmentRootDirectoryPath) || string.IsNullOrEmpty(environmentId))
		{
			await _console.Output.WriteLineAsync("Invalid input parameters.").ConfigureAwait(false);
			return;
		}

		var urlDropzoneLink = await Helper.GetUrlDropzoneLink(environmentId, _console).ConfigureAwait(false);
		await Helper.GenerateReport(environmentRootDirectoryPath, _console).ConfigureAwait(false);

		var dataXmlFixer = new DataXmlFixer(_console);
		await dataXmlFixer.FixDataXmlFiles(environmentRootDirectoryPath).ConfigureAwait(false);

		var azcopyPath = await AzCopyHelper.PrepareAzCopyExecutableAsync(_console).ConfigureAwait(false);
		if (string.IsNullOrEmpty(azcopyPath))
		{
			return;
		}

		// The folder name becomes the path segment before the query: for a root ending in env01
		// and a link of the form base?query, the result is base/env01?query.
		var fullDropzoneUrl = await ConstructFullDropzoneUrl(environmentRootDirectoryPath, urlDropzoneLink)
			.ConfigureAwait(false);

		var args = ConstructArguments(environmentRootDirectoryPath, fullDropzoneUrl, includeHistoryXml,
			transferRateLimit);

		using var azCopyProcess = AzCopyHelper.StartAzCopyProcess(azcopyPath, args, ProcessOutputHandler, ProcessErrorHandler);
		await azCopyProcess.WaitForExitAsync()
			.ConfigureAwait(false);

		AzCopyHelper.CleanUpAzCopyExecutable(azcopyPath);
	}

	private static List<string> ConstructArguments(string environmentRootDirectoryPath, string fullDropzoneUrl,
		bool includeHistoryXml, double transferRateLimit)
	{
		var args = new List<string> { "sync", environmentRootDirectoryPath, fullDropzoneUrl };

		if (!includeHistoryXml)
		{
			// Without the history option, paths containing /history/ and ending in xml are left
			// out of the sync.
			args.Add(@"--exclude-regex=.*\/history\/.*.xml");
		}

		if (transferRateLimit > 0)
		{
			args.Add("--cap-mbps");
			args.Add(transferRateLimit.ToString(CultureInfo.InvariantCulture));
		}

		// --delete-destination=true makes AzCopy remove blobs that no longer exist locally, so the
		// destination mirrors the folder; --put-md5 stores a hash for each uploaded file.
		const string azCopyCommandFlags = "--from-to=LocalBlob --put-md5 --delete-destination=true";
		args.AddRange(azCopyCommandFlags.Split(' '));

		return args;
	}

	private async Task<string> ConstructFullDropzoneUrl(string environmentRootDirectoryPath, string urlDropzoneLink)
	{
		environmentRootDirectoryPath = environmentRootDirectoryPath.TrimEnd(Path.DirectorySeparatorChar);
		var environmentName = Path.GetFileName(environmentRootDirectoryPath);
		var parts = urlDropzoneLink.Split('?');

		if (parts.Length != 2)
		{
			await _console.Output.WriteLineAsync("Invalid baseDropzoneUrl format.").ConfigureAwait(false);
			return string.Empty;
		}

		var baseDropzoneUrl = parts[0];
		var urlParameters = parts[1];

		return $"{baseDropzoneUrl.TrimEnd('/')}/{environmentName}?{urlParameters}";
	}

	private void ProcessOutputHandler(object sender, DataReceivedEventArgs e)
	{
		if (e.Data != null)
		{
			_ = _console.Output.WriteLineAsync(e.Data);
		}
	}

	private void ProcessErrorHandler(object sender, DataReceivedEventArgs e)
	{
		if (e.Data != null)
		{
			_ = _console.Output.WriteLineAsync("Error: " + e.Data);
		}
	}
}
