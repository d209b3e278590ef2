/*
 * Lists and opens items in one folder on the local disk, in the same shape as the share directory
 * client. File clients get the folder path joined with the file name, and entries carry only the
 * last path segment.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Abstraction;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Models;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Local;

internal sealed class LocalDirectoryClient : IDirectoryClient
{
    private readonly string directory;

    public LocalDirectoryClient(string subfolder)
    {
        directory = subfolder;
    }

    public IFileClient GetFileClient(string fileName)
    {
        return new LocalFileClient(Path.Combine(directory, fileName));
    }

    public IEnumerable<FileOrDirectoryEntry> GetFilesAndDirectories()
    {
        return Directory.EnumerateFileSystemEntries(directory).Select(x => new FileOrDirectoryEntry(Path.GetFileName(x), Directory.Exists(x)));
    }

    public Task<IEnumerable<FileOrDirectoryEntry>> GetFilesAndDirectoriesAsync()
    {
        // Returns an already completed task, but the Select is deferred, so the Directory.Exists
        // checks run only as the caller iterates.
        return Task.FromResult(Directory.EnumerateFileSystemEntries(directory).Select(item => new FileOrDirectoryEntry(Path.GetFileName(item), Directory.Exists(item))));
    }
}
