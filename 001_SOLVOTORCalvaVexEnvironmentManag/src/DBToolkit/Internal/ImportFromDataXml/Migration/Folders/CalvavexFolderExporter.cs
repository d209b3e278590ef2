/*
 * Derives folder paths from resources that are already loaded instead of listing the share. Each
 * ancestor of a resource's relative path is collected once, under that environment's Templates
 * folder.
 */
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources.Abstraction;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Parsing;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Folders;

internal sealed class CalvavexFolderExporter : IFolderExporter
{
	public Task<IEnumerable<string>> ExportAsync(IEnumerable<string> _, IEnumerable<Resource> resources)
	{
		// The set ignores case, so an ancestor shared by many resources, or differing only in
		// letter case, appears once.
		var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		foreach (var resource in resources)
		{
			var prefix = $"Environments/{resource.DataFile.Environment}/Resources/Templates";

			for (var parent = ResourceParser.GetParentPath(resource.RelativePath);
				 !string.IsNullOrEmpty(parent);
				 parent = ResourceParser.GetParentPath(parent))
			{
				paths.Add(prefix + parent);
			}
		}

		return Task.FromResult(paths.Select(item => item));
	}
}
