/*
 * Resolves the Postgres connection string used by a tenant's application.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Migration;

public interface IPostgresLocator
{
    Task<string> GetPostgresAppConnectionStringAsync(Tenant tenant);
}
