/*
 * Writes a plain-text report on an exported environment folder and echoes progress to the console.
 * CreateEnvironmentReport opens the report file and records the file count and total byte size
 * found by walking the whole tree. It then hands the same writer to the validation pass, which
 * reads every XML file in each resource directory listed in Constants.Resources. Each file is
 * checked for relativePath values containing a colon or runs of backslashes, and for Assets, for
 * item names without an extension. Findings are only written to the report; no file is changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using CliFx.Infrastructure;

namespace SOLVOTOR.CalvaVex.Environment.Management.Export;

internal sealed class Reporter
{
	private readonly IConsole _console;

	public Reporter(IConsole console)
	{
		_console = console;
	}

	internal async Task CreateEnvironmentReport(
		string environmentRootDirectoryPath,
		string pathToReport,
		string environmentName)
	{
		var stopwatch = System.Diagnostics.Stopwatch.StartNew();
		// The false argument overwrites any existing report at this path. The writer stays open
		// until the method returns, so the validation pass writes into the same file.
		await using var writer = new StreamWriter(pathToReport, false);

		await writer.WriteLineAsync($"{stopwatch.Elapsed}: Report for environment {environmentName}.")
			.ConfigureAwait(false);

		await _console.Output.WriteLineAsync("Start calculating statistics for environment: " + environmentName +
		                                     " ...")
			.ConfigureAwait(false);

		var (numberOfFiles, totalSize) = CalculateNumberAndSizeOfFilesInEnvironment(environmentRootDirectoryPath);

		// The estimate uses integer division: 30,000 files give 30,000 / 100 = 300, then 300 / 60
		// = 5 minutes, and any count below 6,000 shows 0.
		await writer.WriteLineAsync(
				$"Total number of files in environment: {numberOfFiles}. " +
				System.Environment.NewLine +
				$"Total size of environment in bytes: {totalSize}. " +
				System.Environment.NewLine +
				$"Approximate execution time of the migration script: {numberOfFiles / 100 / 60} minute(s).")
			.ConfigureAwait(false);

		await ValidateDataXmlFiles(writer, environmentRootDirectoryPath).ConfigureAwait(false);

		await writer
			.WriteLineAsync(
				$"{stopwatch.Elapsed}: Finished calculating statistics for environment: {environmentName}")
			.ConfigureAwait(false);

		await _console.Output
			.WriteLineAsync("Finished calculating statistics for environment: " + environmentName)
			.ConfigureAwait(false);

		await _console.Output.WriteLineAsync("Path to report: " + pathToReport)
			.ConfigureAwait(false);
	}

	private static (int NumberOfFiles, long TotalSize) CalculateNumberAndSizeOfFilesInEnvironment(
		string environmentRootDirectoryPath)
	{
		// Counts every file in every subfolder, whatever its extension.
		var files = Directory.GetFiles(environmentRootDirectoryPath, "*.*", SearchOption.AllDirectories);
		var totalSize = files.Select(name => new FileInfo(name).Length).Sum();
		return (files.Length, totalSize);
	}

	private static async Task ValidateDataXmlFiles(TextWriter writer, string environmentRootDirectoryPath)
	{
		foreach (var resource in Constants.Resources)
		{
			var resourcePrefix = Helper.GetResourcePrefix(resource);
			var resourceDirectoryPath = Path.Combine(environmentRootDirectoryPath, resourcePrefix);

			await writer.WriteLineAsync($"Path to {resource}: {resourceDirectoryPath}")
				.ConfigureAwait(false);

			// Only .xml files directly in the resource directory are checked, not those in its
			// subfolders.
			var allResourcesFiles = new DirectoryInfo(resourceDirectoryPath).EnumerateFiles("*.xml").ToList();
			await writer.WriteLineAsync($"Checking {resource} data.xml files for correctness and path validity.")
				.ConfigureAwait(false);
			foreach (var f in allResourcesFiles)
			{
				await ValidateDataXmlFile(writer, f, resource).ConfigureAwait(false);
			}
		}
	}

	private static async Task ValidateDataXmlFile(TextWriter writer, FileSystemInfo file, string resourceType)
	{
		try
		{
			var doc = XElement.Load(file.FullName);

			var itemsWithAbsolutePaths = doc.Descendants("item")
				.Select(item => item.Attribute("relativePath"))
				.Where(attr => attr != null && attr.Value.Contains(':'))
				.ToList();

			foreach (var i in itemsWithAbsolutePaths)
			{
				await writer.WriteLineAsync($"Absolute path found in {file.FullName}: {i?.Value}")
					.ConfigureAwait(false);
			}

			var itemsWithDoubleSlashes = doc.Descendants("item")
				.Select(item => item.Attribute("relativePath"))
				.Where(attr => attr != null && System.Text.RegularExpressions.Regex.IsMatch(attr.Value, @"\\\\+"))
				.ToList();

			foreach (var i in itemsWithDoubleSlashes)
			{
				await writer.WriteLineAsync($"Redundant slashes found in {file.FullName}: {i?.Value}")
					.ConfigureAwait(false);
			}

			if (resourceType == "Assets")
			{
				var itemsWithIncorrectFileName = doc.Descendants("item")
					.Where(item => !Path.HasExtension(item.Attribute("name")?.Value))
					.ToList();

				foreach (var i in itemsWithIncorrectFileName)
				{
					await writer
						.WriteLineAsync(
							$"Incorrect file name without extension found in {file.FullName}: {i.Attribute("name")?.Value}")
						.ConfigureAwait(false);
				}
			}
		}
		catch (System.Xml.XmlException e)
		{
			await writer.WriteLineAsync($"{file.FullName}: Incorrect format. " + e.Message)
				.ConfigureAwait(false);
		}
	}
}
