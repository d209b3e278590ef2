/*
 * Obtains the AzCopy tool for the sync: downloads the release archive for this operating system
 * into a temporary folder and unpacks the executable, runs it with redirected output, and removes
 * the folder afterwards. A failed download or unpack gives an empty path and a console message.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CliFx.Infrastructure;

namespace SOLVOTOR.CalvaVex.Environment.Management.Export;

internal static class AzCopyHelper
{
	internal static async Task<string> PrepareAzCopyExecutableAsync(IConsole console)
	{
		// The Linux release is a .tar.gz, the others are .zip archives.
		var (downloadUrl, executableName, isTarGz) =
			RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ("https://aka.ms/downloadazcopy-v10-windows", "azcopy.exe", false) :
			RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? ("https://aka.ms/downloadazcopy-v10-mac", "azcopy", false) :
			("https://aka.ms/downloadazcopy-v10-linux", "azcopy", true);

		var directory = Directory.CreateTempSubdirectory("azcopy-");
		try
		{
			await console.Output.WriteLineAsync("Downloading AzCopy from " + downloadUrl).ConfigureAwait(false);
			using var httpClient = new HttpClient();
			await using (var archive = await httpClient.GetStreamAsync(downloadUrl).ConfigureAwait(false))
			{
				if (isTarGz)
				{
					await using var gzip = new GZipStream(archive, CompressionMode.Decompress);
					await TarFile.ExtractToDirectoryAsync(gzip, directory.FullName, true).ConfigureAwait(false);
				}
				else
				{
					await ZipFile.ExtractToDirectoryAsync(archive, directory.FullName, true).ConfigureAwait(false);
				}
			}

			// The archive holds the executable in a versioned folder; it is moved to the top.
			var unpacked = Directory.GetFiles(directory.FullName, executableName, SearchOption.AllDirectories)[0];
			var executablePath = Path.Combine(directory.FullName, "bin-" + executableName);
			File.Move(unpacked, executablePath);
			if (!OperatingSystem.IsWindows())
			{
				File.SetUnixFileMode(executablePath, File.GetUnixFileMode(executablePath) | UnixFileMode.UserExecute);
			}

			return executablePath;
		}
		catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException or IndexOutOfRangeException)
		{
			await console.Output.WriteLineAsync("Was not able to prepare AzCopy: " + e.Message).ConfigureAwait(false);
			directory.Delete(true);
			return string.Empty;
		}
	}

	internal static Process StartAzCopyProcess(string azCopyPath, IEnumerable<string> arguments,
		DataReceivedEventHandler outputHandler, DataReceivedEventHandler errorHandler)
	{
		var startInfo = new ProcessStartInfo(azCopyPath)
		{
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
		};
		foreach (var argument in arguments)
		{
			startInfo.ArgumentList.Add(argument);
		}

		var process = new Process { StartInfo = startInfo };
		process.OutputDataReceived += outputHandler;
		process.ErrorDataReceived += errorHandler;
		process.Start();
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();
		return process;
	}

	internal static void CleanUpAzCopyExecutable(string azCopyPath)
	{
		var directory = Path.GetDirectoryName(azCopyPath);
		if (directory != null && Directory.Exists(directory))
		{
			Directory.Delete(directory, true);
		}
	}
}
