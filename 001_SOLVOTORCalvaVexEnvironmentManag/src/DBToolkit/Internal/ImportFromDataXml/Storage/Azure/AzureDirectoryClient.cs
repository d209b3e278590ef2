/*
 * Adapts a share directory client to IDirectoryClient, handing out share file clients and mapping
 * listing items to FileOrDirectoryEntry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Abstraction;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Models;
using Dasync.Collections;
using ShareDirectoryClient = Azure.Storage.Files.Shares.ShareDirectoryClient;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Azure;

internal sealed class AzureDirectoryClient : IDirectoryClient
{
    private readonly ShareDirectoryClient shareDirectoryClient;

    public AzureDirectoryClient(ShareDirectoryClient shareDirectoryClient)
    {
        this.shareDirectoryClient = shareDirectoryClient;
    }

    public IFileClient GetFileClient(string fileName)
    {
        return new AzureFileClient(shareDirectoryClient.GetFileClient(fileName));
    }

    public async Task<IEnumerable<FileOrDirectoryEntry>> GetFilesAndDirectoriesAsync()
    {
        // The listing arrives in pages asynchronously, and ToListAsync reads every page before
        // returning. The result is therefore a complete snapshot, and enumerating it makes no
        // further service calls.
        return await shareDirectoryClient.GetFilesAndDirectoriesAsync()
            .Select(item => new FileOrDirectoryEntry(item.Name, item.IsDirectory))
            .ToListAsync();
    }
}
