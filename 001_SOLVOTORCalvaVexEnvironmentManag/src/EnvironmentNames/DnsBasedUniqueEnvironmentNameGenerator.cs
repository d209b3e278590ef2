/*
 * Picks random environment names that clash neither with each other nor with any DNS hostname
 * currently reported by the Azure client. All hostnames are fetched once, with one call per entry
 * in Environment.List, before any name is drawn.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SOLVOTOR.CalvaVex.Environment.Management.Azure;
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;

namespace SOLVOTOR.CalvaVex.Environment.Management.EnvironmentNames;

public sealed class DnsBasedUniqueEnvironmentNameGenerator : IUniqueEnvironmentNameGenerator
{
	private readonly IAzureClient _azureClient;

	public DnsBasedUniqueEnvironmentNameGenerator(IAzureClient azureClient)
	{
		_azureClient = azureClient;
	}

	public async Task<string> GenerateUniqueEnvironmentNameAsync()
	{
		return (await GenerateUniqueEnvironmentNamesAsync(1)).Single();
	}

	public async Task<IReadOnlyCollection<string>> GenerateUniqueEnvironmentNamesAsync(int quantity)
	{
		var existingHostnames = await GetExistingHostnamesAsync();
		var names = new List<string>();

		// Draws until enough distinct, unused names are found; a quantity of zero or less returns
		// an empty list without drawing.
		while (names.Count < quantity)
		{
			var name = EnvironmentNameGenerator.GenerateRandomEnvironmentName();
			if (!names.Contains(name) && !existingHostnames.Contains(name))
			{
				names.Add(name);
			}
		}

		return names;
	}

	private async Task<IReadOnlyCollection<string>> GetExistingHostnamesAsync()
	{
		var existingHostnames = new List<string>();

		foreach (var environment in Environment.List)
		{
			var dnsHostnames = await _azureClient.GetDnsHostnamesAsync(environment);
			existingHostnames.AddRange(dnsHostnames);
		}

		return existingHostnames;
	}
}
