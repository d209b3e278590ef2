/*
 * Gives a download from either the file share or the local disk one shape: a stream and its
 * length. Only the source passed to the constructor is set, and Dispose releases that one, which
 * also closes Content, so callers must finish reading first.
 */
using System;
using System.IO;
using Azure.Storage.Files.Shares.Models;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Models;

internal sealed class FileContent : IDisposable
{
    private readonly FileStream? file;
    private readonly ShareFileDownloadInfo? value;

    public FileContent(ShareFileDownloadInfo value)
    {
        this.value = value;
        ContentLength = value.ContentLength;
        Content = value.Content;
    }

    public FileContent(FileStream fileStream)
    {
        file = fileStream;
        ContentLength = fileStream.Length;
        Content = fileStream;
    }

    public long ContentLength { get; internal set; }

    public Stream Content { get; internal set; }

    public void Dispose()
    {
        value?.Dispose();
        file?.Dispose();
    }
}
