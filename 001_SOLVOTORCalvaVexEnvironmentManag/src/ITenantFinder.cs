/*
 * Finds tenants, either by name directly or by choosing one within a region and environment,
 * optionally filtered by name or picked at random.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management;

public interface ITenantFinder
{
    /// <summary>
    /// Returns the first active tenant in the region and environment.
    /// </summary>
    /// <param name="allowRandom">If allowRandom is true, it returns a random tenant in the region and environment.</param>
    Task<Tenant> SelectTenantAsync(Region region, Environment environment, string? tenantName = null, bool allowRandom = false);

    Task<Tenant> GetTenantAsync(string tenantName);
}
