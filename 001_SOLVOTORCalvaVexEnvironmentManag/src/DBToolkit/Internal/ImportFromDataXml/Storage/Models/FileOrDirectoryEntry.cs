/*
 * Carries the name of one listing entry and whether it is a directory, filled alike by the local
 * and share clients.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Models;

internal sealed class FileOrDirectoryEntry
{
    public FileOrDirectoryEntry(string name, bool isDirectory)
    {
        Name = name;
        IsDirectory = isDirectory;
    }

    public string Name { get; internal set; }
    public bool IsDirectory { get; internal set; }
}
