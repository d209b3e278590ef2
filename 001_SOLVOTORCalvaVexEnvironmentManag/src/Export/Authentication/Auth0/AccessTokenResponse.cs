/*
 * Reads the token endpoint's JSON reply. Each of the three values is null when its field is
 * absent, so a pending sign-in yields a null token with an error set.
 */
using System;
using CliFx.Infrastructure;
using Newtonsoft.Json.Linq;

namespace SOLVOTOR.CalvaVex.Environment.Management.Export.Authentication.Auth0;

internal sealed class AccessTokenResponse
{
	public AccessTokenResponse(IConsole console, string responseContent)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(responseContent);

		try
		{
			var jsonObject = JObject.Parse(responseContent);
			AccessToken = jsonObject["access_token"]?.Value<string>();
			Error = jsonObject["error"]?.Value<string>();
			ErrorDescription = jsonObject["error_description"]?.Value<string>();
		}
		catch (Newtonsoft.Json.JsonReaderException)
		{
			// The message is printed, then the parse error is rethrown unchanged.
			console.Output.WriteLine("Was not able to parse access token response");
			throw;
		}
	}

	public string AccessToken { get; }
	public string Error { get; }
	public string ErrorDescription { get; }
}
