/*
 * Gets a tenant's application database connection string by reading a secret with a fixed name
 * from the vault through the injected Azure client; the result may be null.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Migration;

public sealed class PostgresLocator : IPostgresLocator
{
    private readonly Azure.IAzureClient azureClient;

    public PostgresLocator(Azure.IAzureClient azureClient)
    {
        this.azureClient = azureClient;
    }

    public async Task<string?> GetPostgresAppConnectionStringAsync(Tenant tenant)
    {
        return await this.azureClient.GetKeyVaultSecret(tenant, "postgresql-app-connectionstring");
    }
}
