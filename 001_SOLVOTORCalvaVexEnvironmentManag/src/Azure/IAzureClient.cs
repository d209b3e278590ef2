/*
 * Contract for the Azure work done per tenant, or per region and environment: front-door lookup
 * and endpoint creation, CNAME records in a DNS zone, hostname validation, storage account keys,
 * DNS hostnames, key-vault secrets and snapshot size. Methods that write take a dryRun flag that
 * defaults to false, so callers make real changes unless they ask otherwise. Several lookups
 * return nullable results, which callers must check.
 */
using Microsoft.Azure.Management.FrontDoor.Models;

namespace SOLVOTOR.CalvaVex.Environment.Management.Azure;

public interface IAzureClient
{
    Task<double?> GetSnapshotSizeAsync(Tenant tenant);
    Task<FrontDoorModel?> GetFrontDoorAsync(Tenant tenant);
    Task<List<FrontDoorModel>> GetFrontDoorsAsync(Region region, Environment environment);
    Task CreateFrontDoorEndPointsAsync(Tenant tenant, ICollection<string> hostnames, Action<string> log, bool dryRun = false);
    Task CreateCNameAsync(
        Environment environment, string zoneName, string hostname, string cname, IDictionary<string, string> metadata, bool dryRun = false);
    Task<ValidationResult> ValidateHostnameForFrontDoorAsync(string hostname, Tenant tenant);
    /// <summary>
    /// There are two overloads for the migration storage account key: one finds it by account name,
    /// the other by region.
    /// </summary>
    Task<StorageAccountKey?> GetMigrationStorageAccountKeyAsync(string name);
    Task<StorageAccountKey?> GetMigrationStorageAccountKeyAsync(Region region);
    Task<StorageAccountKey?> GetDataStorageAccountKeyAsync(Tenant tenant);
    bool HasCredentials();
    Task<IReadOnlyCollection<string>> GetDnsHostnamesAsync(Environment environment);
    Task<string?> GetKeyVaultSecret(Tenant tenant, string secretName);
}
