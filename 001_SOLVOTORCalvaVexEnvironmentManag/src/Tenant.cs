/*
 * Builds Tenant records from the front doors the Azure client returns for each region and stage,
 * and chooses among them. Name and tenancy come from front door tags, and load is the count of
 * frontend endpoints. Nothing is cached: every lookup queries the client again.
 */
using System.Threading.Tasks;
using SOLVOTOR.CalvaVex.Environment.Management.Azure;
using System;
using System.Collections.Generic;
using System.Linq;
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;

namespace SOLVOTOR.CalvaVex.Environment.Management
{
    public sealed record Tenant
    {
        public string Name { get; init; }
        public Environment Environment { get; init; }
        public Region Region { get; init; }
        public bool MultiTenant { get; init; }
        public int NumberOfFrontendEndpoints { get; init; }
    }

    public sealed class TenantFinder : ITenantFinder
    {
        private readonly IAzureClient _azureClient;

        public TenantFinder(IAzureClient azureClient)
        {
            _azureClient = azureClient;
        }

        /// <summary>
        /// Queries stages in Environment.List order and regions in Region.List order, one client
        /// call per pair, and stops at the first pair holding the name; a name found nowhere costs
        /// one call per pair, 24 in all, before the exception.
        /// </summary>
        public async Task<Tenant> GetTenantAsync(string tenantName)
        {
            ArgumentValidation.ThrowIfNullOrEmpty(nameof(tenantName), tenantName);

            foreach (var environment in Environment.List)
            {
                foreach (var region in Region.List)
                {
                    // SingleOrDefault throws if two front doors in the same region and stage carry
                    // the same Tenant tag.
                    var tenant = (await GetTenantsAsync(region, environment))
                        .SingleOrDefault(t => t.Name == tenantName);

                    if (tenant != null)
                        return tenant;
                }
            }

            throw new Exception($"Could not find tenant '{tenantName}'");
        }

        /// <summary>
        /// A non-empty tenantName skips load balancing and the multi-tenant filter, and the tenant
        /// must exist in the given region and stage.
        /// </summary>
        public async Task<Tenant> SelectTenantAsync(Region region, Environment environment, string tenantName = null,
            bool allowRandom = false)
        {
            ArgumentValidation.ThrowIfNull(nameof(region), region);
            ArgumentValidation.ThrowIfNull(nameof(environment), environment);

            if (!string.IsNullOrEmpty(tenantName))
            {
                return await GetTenantInternalAsync(region, environment, tenantName);
            }

            // Passing true limits the choice to multi-tenant front doors; single-tenant ones can
            // only be reached by name.
            return await SelectTenantInternalAsync(region, environment, allowRandom, true);
        }

        private async Task<Tenant> SelectTenantInternalAsync(Region region, Environment environment, bool allowRandom,
            bool? multiTenant)
        {
            var tenants = await GetTenantsAsync(region, environment);

            if (multiTenant != null)
            {
                tenants = tenants.Where(tenant => tenant.MultiTenant == multiTenant.Value).ToList();
            }

            switch (tenants.Count)
            {
                case 0:
                    throw new Exception(
                        $"No tenant was found for region '{region.ShortName}', environment '{environment.ShortName}'");
                case 1:
                    return tenants[0];
                default:
                    return allowRandom ? tenants.Random() : ChooseTenantWithLeastNumberOfFrontendEndpoints(tenants);
            }
        }

        private static Tenant ChooseTenantWithLeastNumberOfFrontendEndpoints(IReadOnlyList<Tenant> tenants)
        {
            // Example: endpoint counts 3, 1, 1 and 5 give a minimum of 1, and one of the two
            // tenants with 1 endpoint is returned through Random; a single tenant at the minimum
            // is always returned.
            var minimum = tenants.Min(t => t.NumberOfFrontendEndpoints);
            return tenants.Where(t => t.NumberOfFrontendEndpoints == minimum).ToList().Random();
        }

        private async Task<IReadOnlyList<Tenant>> GetTenantsAsync(Region region, Environment environment)
        {
            var frontDoors = await _azureClient.GetFrontDoorsAsync(region, environment);
            // Region and stage come from the query, not from the front door, so each front door is
            // reported under the pair the client returned it for. A front door without a Tenant
            // tag belongs to no tenant and is skipped.
            return frontDoors.Where(n => n.Tags?.ContainsKey("Tenant") == true).Select(n => new Tenant
            {
                Name = GetTenantName(n),
                Region = region,
                Environment = environment,
                MultiTenant = GetMultiTenant(n),
                NumberOfFrontendEndpoints = n.FrontendEndpoints.Count
            }).ToList();
        }

        private async Task<Tenant> GetTenantInternalAsync(Region region, Environment environment, string tenantName)
        {
            ArgumentValidation.ThrowIfNull(nameof(region), region);
            ArgumentValidation.ThrowIfNull(nameof(environment), environment);
            ArgumentValidation.ThrowIfNullOrEmpty(nameof(tenantName), tenantName);

            return (await GetTenantsAsync(region, environment)).SingleOrDefault(t => t.Name == tenantName) ??
                   throw new Exception($"Could not find tenant '{tenantName}'");
        }

        private static string GetTenantName(Microsoft.Azure.Management.FrontDoor.Models.FrontDoorModel frontDoor)
        {
            // Indexes the tag directly; front doors without a Tenant tag are skipped before this.
            return frontDoor.Tags["Tenant"];
        }

        private static bool GetMultiTenant(Microsoft.Azure.Management.FrontDoor.Models.FrontDoorModel frontDoor)
        {
            return frontDoor.Tags["Tenancy"] == "Multi";
        }
    }
}
