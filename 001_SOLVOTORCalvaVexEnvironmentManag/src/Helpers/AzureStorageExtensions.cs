/*
 * Storage helpers: one gets a blob directory's name, and the others turn an account name and key
 * into a connection string or an account object that uses HTTPS.
 */
using SOLVOTOR.CalvaVex.Environment.Management.Azure;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Auth;
using Microsoft.Azure.Storage.Blob;
using System.Linq;

namespace SOLVOTOR.CalvaVex.Environment.Management.Helpers;

internal static class AzureStorageExtensions
{
    public static string GetName(this CloudBlobDirectory blobDirectory)
    {
        // A directory URI's last segment ends in a slash; for example, ".../env/assets/" gives
        // "assets/", which is trimmed to "assets".
        return blobDirectory.Uri.Segments.Last().TrimEnd('/');
    }

    public static string GetConnectionString(this StorageAccountKey storageAccountKey)
    {
        return $"DefaultEndpointsProtocol=https;AccountName={storageAccountKey.StorageAccountName};AccountKey={storageAccountKey.Key};EndpointSuffix=core.windows.net";
    }

    public static CloudStorageAccount GetAccount(this StorageAccountKey storageAccountKey)
    {
        StorageCredentials credentials = new StorageCredentials(storageAccountKey.StorageAccountName, storageAccountKey.Key);

        return new CloudStorageAccount(credentials, true);
    }
}
