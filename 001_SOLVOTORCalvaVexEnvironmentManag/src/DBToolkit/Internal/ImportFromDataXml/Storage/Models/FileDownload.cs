/*
 * Wraps a share download response or an open local file stream in a FileContent, so both storage
 * clients return the same type. The caller disposes Value.
 */
using System.IO;
using Azure;
using Azure.Storage.Files.Shares.Models;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Models;

internal sealed class FileDownload
{
    public FileDownload(Response<ShareFileDownloadInfo> response)
    {
        Value = new FileContent(response.Value);
    }

    public FileDownload(FileStream fileStream)
    {
        Value = new FileContent(fileStream);
    }

    public FileContent Value { get; internal set; }
}
