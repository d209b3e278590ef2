/*
 * Resolves storage locations from keys supplied by the Azure client: a blob container for a
 * migration drop zone and, for a tenant, the root of its file share named share- plus the tenant
 * name. Environment folders sit at Environments/<name> under that root, and the same tenant key
 * also yields a connection string and an Azure Files source for the XML importer. Each call
 * fetches the key again.
 */
using System.Threading.Tasks;
using SOLVOTOR.CalvaVex.Environment.Management.Azure;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.ImportFromDataXml.Sources;
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.File;

namespace SOLVOTOR.CalvaVex.Environment.Management.Migration
{

    public sealed class DataLocator : IDataLocator
    {
        private readonly IAzureClient azureClient;

        public DataLocator(IAzureClient azureClient)
        {
            this.azureClient = azureClient;
        }

        /// <summary>
        /// Looks up the key by the drop zone's storage account name, not by region, and only builds
        /// a reference; the container is not checked for existence.
        /// </summary>
        public async Task<CloudBlobContainer> GetDropzoneAsync(DropzoneEnvironment dropzoneEnvironment)
        {

            var accountKey = await azureClient.GetMigrationStorageAccountKeyAsync(dropzoneEnvironment.StorageAccountName);
            var storageAccount = accountKey.GetAccount();
            var blobClient = storageAccount.CreateCloudBlobClient();
            return blobClient.GetContainerReference(dropzoneEnvironment.ContainerName);
        }

        public async Task<CloudFileDirectory> GetDataRootAsync(Tenant tenant)
        {
            var storageKey = await azureClient.GetDataStorageAccountKeyAsync(tenant);
            var storageAccount = storageKey.GetAccount();
            var fileClient = storageAccount.CreateCloudFileClient();
            var fileShare = fileClient.GetShareReference(GetMainFileShareName(tenant));
            return fileShare.GetRootDirectoryReference();
        }

        public async Task<CloudFileDirectory> GetEnvironmentDirectoryAsync(SaasEnvironment saasEnvironment)
        {
            var root = await GetDataRootAsync(saasEnvironment.Tenant);
            // Example: tenant acme and environment Demo give share-acme/Environments/Demo.
            return root.GetDirectoryReference("Environments/" + saasEnvironment.EnvironmentName);
        }

        public async Task<Source> GetDataXmlImporterSourceAsync(Tenant tenant)
        {
            var storageKey = await azureClient.GetDataStorageAccountKeyAsync(tenant);
            var connectionString = storageKey.GetConnectionString();
            return new AzureFilesSource(connectionString, GetMainFileShareName(tenant));
        }

        public async Task<string> GetFileShareConnectionString(Tenant tenant)
        {
            var storageKey = await azureClient.GetDataStorageAccountKeyAsync(tenant);
            var connectionString = storageKey.GetConnectionString();
            return connectionString;
        }

        /// <summary>
        /// The root, the importer source and the environment folder all depend on this one share
        /// name.
        /// </summary>
        private static string GetMainFileShareName(Tenant tenant)
        {
            return "share-" + tenant.Name;
        }
    }

}
