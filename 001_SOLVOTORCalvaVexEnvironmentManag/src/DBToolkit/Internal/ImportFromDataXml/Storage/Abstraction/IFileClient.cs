/*
 * Downloads one file as a FileDownload; callers reach it through IDirectoryClient.GetFileClient.
 */
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Models;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Abstraction
{
    internal interface IFileClient
    {
        Task<FileDownload> DownloadAsync();
    }
}
