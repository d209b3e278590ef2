/*
 * Runs the device sign-in flow: gets a device code, tells the user which URL to open, then polls
 * the token endpoint until a token arrives or the code's lifetime runs out.
 */
using System;
using System.Threading.Tasks;
using CliFx.Infrastructure;

namespace SOLVOTOR.CalvaVex.Environment.Management.Export.Authentication;

internal static class AccessTokenFetcher
{
	internal static async Task<string> FetchAsync(IConsole console, string calvaVexBaseUrl, string clientId)
	{
		var deviceCodeResponse = await Auth0.Auth0Client.FetchDeviceCodeAsync(console, calvaVexBaseUrl, clientId);
		await AskForUserAction(console, deviceCodeResponse);
		return await FetchAccessTokenWithRetriesAsync(console, calvaVexBaseUrl, clientId, deviceCodeResponse);
	}

	private static Task AskForUserAction(IConsole console, Auth0.DeviceCodeResponse deviceCodeResponse)
	{
		return console.Output.WriteLineAsync("Open a browser, paste the url: " +
		                                     deviceCodeResponse.VerificationUriComplete +
		                                     " and login with Solvotor credentials");
	}

	private static async Task<string> FetchAccessTokenWithRetriesAsync(IConsole console, string calvaVexBaseUrl,
		string clientId, Auth0.DeviceCodeResponse deviceCodeResponse)
	{
		// After each failed poll, the lifetime from the device code response is counted down by
		// the wait interval. With 900 seconds and an interval of 5, at most 180 polls are made
		// before the TimeoutException.
		do
		{
			var accessTokenResponse =
				await Auth0.Auth0Client.FetchAccessTokenAsync(console, calvaVexBaseUrl, clientId,
					deviceCodeResponse.DeviceCode);

			// Any response without a token, whatever its error, is treated as not yet ready and
			// retried after the wait.
			if (string.IsNullOrEmpty(accessTokenResponse.AccessToken))
			{
				await Wait(console, accessTokenResponse, deviceCodeResponse);
			}
			else
			{
				return accessTokenResponse.AccessToken;
			}
		} while (deviceCodeResponse.ExpiresInSeconds > 0);

		throw new TimeoutException("Was not able to fetch access token, please check errors above");
	}

	private static async Task Wait(IConsole console, Auth0.AccessTokenResponse accessTokenResponse,
		Auth0.DeviceCodeResponse deviceCodeResponse)
	{
		await console.Output.WriteLineAsync(
			$"Status: {accessTokenResponse.Error} - {accessTokenResponse.ErrorDescription}, automatic retry in {deviceCodeResponse.IntervalBetweenFetchTokenRequestsInSeconds} seconds");
		await Task.Delay(deviceCodeResponse.IntervalBetweenFetchTokenRequestsInSeconds * 1000);
		// This changes the shared response object, and that change is what eventually ends the
		// polling loop.
		deviceCodeResponse.ExpiresInSeconds -= deviceCodeResponse.IntervalBetweenFetchTokenRequestsInSeconds;
	}
}
