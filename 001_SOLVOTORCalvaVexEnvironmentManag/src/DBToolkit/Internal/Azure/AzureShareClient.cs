/*
 * Checks whether a file exists in an Azure file share by splitting a path into directory and file
 * name and asking the share service. One client is built per instance with a fixed retry policy of
 * one retry after one second, so a failed check returns quickly.
 */
using Azure.Storage.Files.Shares;
using Azure.Storage.Files.Shares.Models;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.Azure
{
    internal sealed class AzureShareClient
    {
        private readonly ShareClient client;

        public AzureShareClient(string storageConnectionString, string shareName)
        {
            client = new(storageConnectionString, shareName, new ShareClientOptions(ShareClientOptions.ServiceVersion.V2024_05_04)
            {
                Retry =
                {
                    Mode = global::Azure.Core.RetryMode.Fixed,
                    MaxRetries = 1,
                    Delay = TimeSpan.FromSeconds(1)
                }
            });
        }

        public async Task<bool> CheckExistence(string path)
        {
            string directoryPath = Path.GetDirectoryName(path)!;

            try
            {
                // Backslashes in the directory part are turned into forward slashes before the
                // directory client is built.
                ShareFileClient file = client
                    .GetDirectoryClient(directoryPath.Replace('\\', '/'))
                    .GetFileClient(Path.GetFileName(path));

                return await file.ExistsAsync();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
