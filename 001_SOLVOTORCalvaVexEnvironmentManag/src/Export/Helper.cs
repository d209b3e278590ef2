/*
 * Small steps of the sync to a dropzone: where a resource's folder lies in an exported
 * environment, writing the report on a folder next to it (so the report is not synced), and asking
 * the platform, after the device sign-in, for the SAS link of an environment's dropzone.
 */
using System.IO;
using System.Threading.Tasks;
using CliFx.Infrastructure;
using Newtonsoft.Json.Linq;
using RestSharp;
using SOLVOTOR.CalvaVex.Environment.Management.Export.Authentication;

namespace SOLVOTOR.CalvaVex.Environment.Management.Export;

internal static class Helper
{
	internal static string GetResourcePrefix(string resource)
	{
		return Path.Combine("Resources", resource);
	}

	internal static async Task GenerateReport(string environmentRootDirectoryPath, IConsole console)
	{
		// For a root /exports/env01 the report is /exports/env01_report.txt.
		var rootDirectoryPath = environmentRootDirectoryPath.TrimEnd(Path.DirectorySeparatorChar);
		var environmentName = Path.GetFileName(rootDirectoryPath);
		var pathToReport = rootDirectoryPath + "_report.txt";

		await new Reporter(console).CreateEnvironmentReport(rootDirectoryPath, pathToReport, environmentName)
			.ConfigureAwait(false);
	}

	internal static async Task<string> GetUrlDropzoneLink(string environmentId, IConsole console)
	{
		var accessToken = await AccessTokenFetcher.FetchAsync(console, Constants.CalvaVexBaseUrl, Constants.ClientId)
			.ConfigureAwait(false);

		var request = new RestRequest($"api/dropzones/{environmentId}/link");
		request.AddHeader("Authorization", "Bearer " + accessToken);
		var response = await new RestClient($"https://{Constants.CalvaVexBaseUrl}").ExecuteAsync(request)
			.ConfigureAwait(false);

		if (!response.IsSuccessful || string.IsNullOrWhiteSpace(response.Content))
		{
			throw new InvalidOperationException(
				$"Was not able to get the dropzone link for environment {environmentId}: {(int)response.StatusCode} {response.Content}");
		}

		return JObject.Parse(response.Content)["url"]!.Value<string>()!;
	}
}
