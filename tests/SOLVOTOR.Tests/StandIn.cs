/*
 * How the tests reach the cloud stand-in: the settings a caller would give, matching the service
 * principal and tenant of stubs/CloudStandIn/seed.json. The process reaches the stand-in through
 * the proxy and CA settings that scripts/test.sh gives it.
 */
using SOLVOTOR.CalvaVex.Environment.Management.Azure;

namespace SOLVOTOR.Tests;

internal static class StandIn
{
    public static AzureOptions AzureOptions => new()
    {
        TenantId = Guid.Parse("7f3c2a10-5b4d-4e6f-9a8b-1c2d3e4f5a6b"),
        ClientId = "environment-management",
        ClientSecret = "stand-in-client-secret",
    };
}
