/*
 * Makes sure a blob container named after a deployment GUID exists in the region's migration
 * storage account, and returns where it is. The call can be repeated: an existing container is
 * reused, and a dry run creates nothing but still returns the descriptor.
 */
using System;
using System.Threading.Tasks;
using SOLVOTOR.CalvaVex.Environment.Management.Azure;
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Extensions.Logging;

namespace SOLVOTOR.CalvaVex.Environment.Management.Migration
{

    public class DropZoneCreator : IDropZoneCreator
    {
        private readonly IAzureClient azureClient;
        private readonly ILogger<DropZoneCreator> logger;

        public DropZoneCreator(IAzureClient azureClient, ILogger<DropZoneCreator> logger)
        {
            this.azureClient = azureClient;
            this.logger = logger;
        }

        public async Task<DropzoneEnvironment> CreateDropZoneAsync(Guid deploymentGuid, Region region,
            bool dryRun = false)
        {
            // Guid.ToString gives the lowercase hyphenated form, which fits blob container naming
            // rules.
            var containerName = deploymentGuid.ToString();

            var accountKey = await azureClient.GetMigrationStorageAccountKeyAsync(region);

            var storageAccount = accountKey.GetAccount();
            var blobClient = storageAccount.CreateCloudBlobClient();

            var container = blobClient.GetContainerReference(containerName);
            // Existence is checked before dryRun, so a dry run against an existing container logs
            // that it exists rather than the skip message.
            if (await container.ExistsAsync())
            {
                logger.LogInformation("Dropzone blob container {ContainerName} already exists", container.Name);
            }
            else if (dryRun)
            {
                logger.LogInformation("Skipping dropzone creation (dry run)");
            }
            else
            {
                await container.CreateAsync();
            }

            return new DropzoneEnvironment(accountKey.StorageAccountName, containerName);
        }
    }

}
