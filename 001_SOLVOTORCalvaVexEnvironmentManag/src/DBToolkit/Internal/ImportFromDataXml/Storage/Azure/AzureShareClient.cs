/*
 * Opens a file share from a connection string and share name and hands out directory clients for
 * its folders.
 */
using System;
using Azure.Storage.Files.Shares;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Abstraction;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Azure;

internal class AzureShareClient : IShareClient
{
    private readonly ShareClient client;

    public AzureShareClient(string connectionString, string shareName)
    {
        // The service API version is pinned. Fixed-mode retry with MaxRetries 1 and a one-second
        // Delay means a failing request is tried at most twice, one second apart.
        client = new ShareClient(
            connectionString,
            shareName,
            new ShareClientOptions(ShareClientOptions.ServiceVersion.V2024_05_04)
            {
                Retry =
                {
                    Mode = global::Azure.Core.RetryMode.Fixed,
                    MaxRetries = 1,
                    Delay = TimeSpan.FromSeconds(1)
                }
            });
    }

    public IDirectoryClient GetDirectoryClient(string directoryPath)
    {
        return new AzureDirectoryClient(client.GetDirectoryClient(directoryPath));
    }
}
