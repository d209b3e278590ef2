/*
 * A directory in share storage: lists its entries, or gives a client for one file by name so that
 * file can be downloaded.
 */
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Models;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Abstraction;

internal interface IDirectoryClient
{
    IFileClient GetFileClient(string fileName);
    Task<IEnumerable<FileOrDirectoryEntry>> GetFilesAndDirectoriesAsync();
}
