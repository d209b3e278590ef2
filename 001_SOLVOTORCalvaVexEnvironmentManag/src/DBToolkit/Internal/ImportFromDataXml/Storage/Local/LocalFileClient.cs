/*
 * Opens one local file for reading and reports it as a Uri, standing in for a share file client.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Abstraction;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Models;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Local;

internal sealed class LocalFileClient : IFileClient
{
    private readonly string filePath;

    public LocalFileClient(string filePath)
    {
        this.filePath = filePath;
    }

    /// <summary>
    /// new Uri needs an absolute path, so a relative filePath throws UriFormatException.
    /// </summary>
    public Uri Uri => new(filePath);

    public FileDownload Download()
    {
        // The read stream passes to FileDownload, whose FileContent owns and closes it.
        return new FileDownload(File.OpenRead(filePath));
    }

    public Task<FileDownload> DownloadAsync()
    {
        return Task.FromResult(new FileDownload(File.OpenRead(filePath)));
    }
}
