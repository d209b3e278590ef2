/*
 * Parses the device code endpoint's JSON reply. All five fields are required, and a missing one
 * throws ArgumentException; malformed JSON is reported to the console and rethrown.
 */
using System;
using CliFx.Infrastructure;
using Newtonsoft.Json.Linq;

namespace SOLVOTOR.CalvaVex.Environment.Management.Export.Authentication.Auth0;

internal sealed class DeviceCodeResponse
{
	public DeviceCodeResponse(IConsole console, string responseContent)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(responseContent);

		try
		{
			var jsonObject = JObject.Parse(responseContent);
			DeviceCode = jsonObject["device_code"]?.Value<string>() ?? throw new ArgumentException(nameof(DeviceCode));
			UserCode = jsonObject["user_code"]?.Value<string>() ?? throw new ArgumentException(nameof(UserCode));
			VerificationUriComplete = jsonObject["verification_uri_complete"]?.Value<string>() ??
			                          throw new ArgumentException(nameof(VerificationUriComplete));
			// Both numbers are in seconds; the fetcher waits this interval between polls.
			IntervalBetweenFetchTokenRequestsInSeconds =
				jsonObject["interval"]?.Value<int>()
				?? throw new ArgumentException(nameof(IntervalBetweenFetchTokenRequestsInSeconds));
			ExpiresInSeconds = jsonObject["expires_in"]?.Value<int>()
			                   ?? throw new ArgumentException(
				                   $"{nameof(IntervalBetweenFetchTokenRequestsInSeconds)} was not retrieved");
		}
		catch (Newtonsoft.Json.JsonReaderException)
		{
			console.Output.WriteLine("Was not able to parse device token response");
			throw;
		}
	}

	public string DeviceCode { get; }
	public string UserCode { get; }
	public string VerificationUriComplete { get; }
	public int IntervalBetweenFetchTokenRequestsInSeconds { get; }
	/// <summary>
	/// Settable, unlike the others, because the fetcher subtracts the interval from it after each
	/// failed poll and stops once it reaches zero or below.
	/// </summary>
	public int ExpiresInSeconds { get; set; }
}
