/*
 * How the tests reach the cloud stand-in: the settings a caller would give, matching the service
 * principal and tenant of stubs/CloudStandIn/seed.json. The process reaches the stand-in through
 * the proxy and CA settings that scripts/test.sh gives it.
 */
using SOLVOTOR.CalvaVex.Environment.Management.Azure;
using SOLVOTOR.MyCP.SDK;

namespace SOLVOTOR.Tests;

internal static class StandIn
{
    public static AzureOptions AzureOptions => new()
    {
        TenantId = Guid.Parse("7f3c2a10-5b4d-4e6f-9a8b-1c2d3e4f5a6b"),
        ClientId = "environment-management",
        ClientSecret = "stand-in-client-secret",
    };

    /// <summary>
    /// The portal user of the seed; the base URL is MyCpOptions' default.
    /// </summary>
    public static MyCpOptions MyCpOptions => new()
    {
        Username = "automation@solvotor.example",
        Password = "stand-in-password",
    };

    public static readonly Guid AcmeSubscription = Guid.Parse("5ab1c0de-0000-4000-8000-000000000001");
    public static readonly Guid GlobexSubscription = Guid.Parse("5ab1c0de-0000-4000-8000-000000000002");
    public static readonly Guid AcmeProductionDeployment = Guid.Parse("de910e00-0000-4000-8000-000000000001");
    public static readonly Guid AcmeSandboxDeployment = Guid.Parse("de910e00-0000-4000-8000-000000000002");
    public static readonly Guid AcmeLicense = Guid.Parse("11ce0000-0000-4000-8000-000000000001");
}
