/*
 * Repairs the data.xml files of an exported environment in place: for each resource folder of
 * Constants.Resources, every .xml file directly in it gets XmlDataProcessor's repairs, and a file
 * is saved only if a repair changed it.
 */
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;
using CliFx.Infrastructure;

namespace SOLVOTOR.CalvaVex.Environment.Management.Export;

internal sealed class DataXmlFixer
{
	private readonly IConsole _console;

	public DataXmlFixer(IConsole console)
	{
		_console = console;
	}

	internal async Task FixDataXmlFiles(string environmentRootDirectoryPath)
	{
		foreach (var resource in Constants.Resources)
		{
			var resourceDirectory = new DirectoryInfo(Path.Combine(environmentRootDirectoryPath, Helper.GetResourcePrefix(resource)));
			if (!resourceDirectory.Exists)
			{
				continue;
			}

			foreach (var file in resourceDirectory.EnumerateFiles("*.xml"))
			{
				XDocument document;
				try
				{
					document = XDocument.Load(file.FullName);
				}
				catch (System.Xml.XmlException e)
				{
					await _console.Output.WriteLineAsync($"{file.FullName}: Incorrect format, not repaired. " + e.Message)
						.ConfigureAwait(false);
					continue;
				}

				// Non-short-circuit ors, so every repair runs.
				var isFixed = XmlDataProcessor.FixAbsolutePaths(document, resource)
				              | XmlDataProcessor.NormalizePathsInDocument(document)
				              | XmlDataProcessor.RemoveInvalidAssetItems(document);
				if (isFixed)
				{
					document.Save(file.FullName);
					await _console.Output.WriteLineAsync("Repaired " + file.FullName).ConfigureAwait(false);
				}
			}
		}
	}
}
