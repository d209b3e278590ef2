/*
 * Sends the two form-encoded POST requests of the device sign-in flow to the login host derived
 * from the base URL, and wraps each reply body in its response type. An empty or whitespace reply
 * throws ArgumentException before any parsing.
 */
using System;
using System.Threading.Tasks;
using CliFx.Infrastructure;
using RestSharp;

namespace SOLVOTOR.CalvaVex.Environment.Management.Export.Authentication.Auth0;

internal static class Auth0Client
{
	public static async Task<DeviceCodeResponse> FetchDeviceCodeAsync(IConsole console, string calvaVexBaseUrl,
		string clientId)
	{
		var request = CreateFetchDeviceCodeRequest(clientId);
		var fetchDeviceCodeResponse =
			await new RestClient($"https://login.{calvaVexBaseUrl}/oauth/device/code").ExecuteAsync(request);

		ArgumentException.ThrowIfNullOrWhiteSpace(fetchDeviceCodeResponse.Content);

		return new DeviceCodeResponse(console, fetchDeviceCodeResponse.Content);
	}

	public static async Task<AccessTokenResponse> FetchAccessTokenAsync(IConsole console, string calvaVexBaseUrl,
		string clientId,
		string deviceCode)
	{
		var request = CreateFetchAccessTokenRequest(clientId, deviceCode);
		var fetchAccessTokenResponse =
			await new RestClient($"https://login.{calvaVexBaseUrl}/oauth/token").ExecuteAsync(request);

		ArgumentException.ThrowIfNullOrWhiteSpace(fetchAccessTokenResponse.Content);

		return new AccessTokenResponse(console, fetchAccessTokenResponse.Content);
	}

	private static RestRequest CreateFetchDeviceCodeRequest(string clientId)
	{
		// offline_access in the scope asks for a refresh token alongside the access token.
		return CreateFetchRequest(
			$"client_id={clientId}&scope=offline_access+openid+profile&audience=https://platform.example");
	}

	private static RestRequest CreateFetchAccessTokenRequest(string clientId, string deviceCode)
	{
		return CreateFetchRequest(
			"grant_type=urn:ietf:params:oauth:grant-type:device_code&" +
			$"device_code={deviceCode}&" +
			$"client_id={clientId}");
	}

	private static RestRequest CreateFetchRequest(string xWwwFormUrlencodedValue)
	{
		// Both requests share this shape: a POST whose body is the given string, sent with the
		// form content type.
		var request = new RestRequest { Method = Method.Post };
		request.AddHeader("content-type", "application/x-www-form-urlencoded");
		request.AddParameter("application/x-www-form-urlencoded", xWwwFormUrlencodedValue, ParameterType.RequestBody);
		return request;
	}
}
