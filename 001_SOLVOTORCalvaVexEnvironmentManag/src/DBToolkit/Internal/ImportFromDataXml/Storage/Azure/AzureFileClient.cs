/*
 * Adapts a share file client so downloads come back as FileDownload, in both a blocking and an
 * asynchronous form.
 */
using System;
using System.Threading.Tasks;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Abstraction;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Models;
using Azure;
using Azure.Storage.Files.Shares.Models;
using ShareFileClient = Azure.Storage.Files.Shares.ShareFileClient;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Azure;

internal sealed class AzureFileClient : IFileClient
{
    private readonly ShareFileClient shareFileClient;

    public AzureFileClient(ShareFileClient shareFileClient)
    {
        this.shareFileClient = shareFileClient;
    }

    public Uri Uri => shareFileClient.Uri;

    public FileDownload Download()
    {
        Response<ShareFileDownloadInfo> response = shareFileClient.Download();
        return new FileDownload(response);
    }

    public Task<FileDownload> DownloadAsync()
    {
        // If the download fails, x.Result rethrows inside the continuation. The returned task then
        // faults with an AggregateException that wraps the service error, not with the service
        // error itself.
        return shareFileClient.DownloadAsync().ContinueWith(x => new FileDownload(x.Result));
    }
}
