/*
 * Exports resources into folders for the given environments, and returns a sequence of strings as
 * the result of the export.
 */
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources.Abstraction;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Folders;

internal interface IFolderExporter
{
    /// <summary>
    /// Performs an export of the given resources to the given folders.
    /// </summary>
    Task<IEnumerable<string>> ExportAsync(IEnumerable<string> environments, IEnumerable<Resource> resources);
}
