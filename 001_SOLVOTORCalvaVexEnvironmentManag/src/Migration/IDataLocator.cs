/*
 * Finds where data lives: a drop zone's blob container, a tenant's file-share connection string
 * and data root directory, the source used for a data XML import, and a SaaS environment's
 * directory on a file share. Each lookup is asynchronous and keyed by tenant, drop zone or SaaS
 * environment.
 */
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.ImportFromDataXml.Sources;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.File;

namespace SOLVOTOR.CalvaVex.Environment.Management.Migration;

public interface IDataLocator
{
    Task<CloudBlobContainer> GetDropzoneAsync(DropzoneEnvironment dropzoneEnvironment);
    Task<string> GetFileShareConnectionString(Tenant tenant);
    Task<CloudFileDirectory> GetDataRootAsync(Tenant tenant);
    Task<Source> GetDataXmlImporterSourceAsync(Tenant tenant);
    /// <remarks>
    /// This is something CLI specific. You're better off using an <see cref="IDropzoneAccess"/> given
    /// a DropzoneEnvironment. This method is for the specific CLI use case.
    /// </remarks>
    Task<CloudFileDirectory> GetEnvironmentDirectoryAsync(SaasEnvironment saasEnvironment);
}
