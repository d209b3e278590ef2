/*
 * The jobs on Azure, through the real AzureClient built from AzureOptions, against the cloud
 * stand-in: finding and selecting tenants (9), unique environment names (10), the snapshot size
 * (11), the tenant's database secret, and Front Door endpoints.
 */
using SOLVOTOR.CalvaVex.Environment.Management;
using SOLVOTOR.CalvaVex.Environment.Management.Azure;
using SOLVOTOR.CalvaVex.Environment.Management.Azure.Exceptions;
using SOLVOTOR.CalvaVex.Environment.Management.EnvironmentNames;
using SOLVOTOR.CalvaVex.Environment.Management.Migration;
using Xunit;
using Environment = SOLVOTOR.CalvaVex.Environment.Management.Environment;

namespace SOLVOTOR.Tests;

public class AzureJobsTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each Fact, so every test gets its own
    /// AzureClient made from the same options.
    /// </summary>
    private readonly AzureClient _azureClient = new(StandIn.AzureOptions);

    [Fact]
    public async Task TenantFinderFindsATenantByNameAndSelectsOne()
    {
        var finder = new TenantFinder(_azureClient);

        var delta = await finder.GetTenantAsync("delta");
        Assert.Equal((Region.WestEurope, Environment.Production, true), (delta.Region, delta.Environment, delta.MultiTenant));
        var sandy = await finder.GetTenantAsync("sandy");
        Assert.Equal((Region.EastUs, Environment.Sandbox), (sandy.Region, sandy.Environment));
        // Assert.ThrowsAsync matches the exact type, so an unknown tenant name must raise a plain
        // Exception, not a subclass of it.
        await Assert.ThrowsAsync<Exception>(() => finder.GetTenantAsync("nobody"));

        // Of the multi-tenant Front Doors in East US production, alpha has three frontend
        // endpoints and beta two; the single-tenant gamma is taken only by name.
        Assert.Equal("beta", (await finder.SelectTenantAsync(Region.EastUs, Environment.Production)).Name);
        var gamma = await finder.SelectTenantAsync(Region.EastUs, Environment.Production, "gamma");
        Assert.False(gamma.MultiTenant);
        // alpha is an East US production tenant, so naming it for West Europe production is
        // refused rather than used; a given name must fit the asked region and environment.
        await Assert.ThrowsAsync<Exception>(() => finder.SelectTenantAsync(Region.WestEurope, Environment.Production, "alpha"));
    }

    [Fact]
    public async Task UniqueEnvironmentNamesAvoidExistingDnsRecords()
    {
        // ToList fixes one snapshot of the production hostnames, so the Contains and Intersect
        // checks below use the same list read before any name is generated.
        var existing = (await _azureClient.GetDnsHostnamesAsync(Environment.Production)).ToList();
        Assert.Contains("cp-old-001", existing);

        var names = await new DnsBasedUniqueEnvironmentNameGenerator(_azureClient).GenerateUniqueEnvironmentNamesAsync(20);

        // Twenty distinct values means the batch never repeats a name within itself, which is a
        // separate rule from not clashing with DNS.
        Assert.Equal(20, names.Distinct().Count());
        Assert.All(names, name => Assert.Matches("^cp-[a-z]{3}-[0-9]{3}$", name));
        // Any overlap with the list read earlier, such as cp-old-001, would mean a generated name
        // reuses an existing record.
        Assert.Empty(names.Intersect(existing));
    }

    [Fact]
    public async Task SnapshotSizeIsTheMetricOfTheTenantsDataAccount()
    {
        var finder = new TenantFinder(_azureClient);

        Assert.Equal(1234567, await _azureClient.GetSnapshotSizeAsync(await finder.GetTenantAsync("alpha")));
        // The lambda also runs the tenant lookup for gamma; that lookup must succeed, because only
        // the size request may fail, and only with AzureApiException exactly.
        await Assert.ThrowsAsync<AzureApiException>(async () => await _azureClient.GetSnapshotSizeAsync(await finder.GetTenantAsync("gamma")));
    }

    [Fact]
    public async Task PostgresLocatorReadsTheTenantsKeyVaultSecret()
    {
        var tenant = await new TenantFinder(_azureClient).GetTenantAsync("alpha");

        // PostgresLocator gets alpha's connection string through AzureClient, and it must match
        // TestDatabase.ConnectionString character for character.
        Assert.Equal(TestDatabase.ConnectionString, await new PostgresLocator(_azureClient).GetPostgresAppConnectionStringAsync(tenant));
    }

    [Fact]
    public async Task FrontDoorEndpointIsAddedLinkedAndSecuredOnce()
    {
        var tenant = await new TenantFinder(_azureClient).GetTenantAsync("delta");
        // A fresh GUID in N format (32 hex digits, no dashes) means a rerun never finds this
        // endpoint already present from an earlier run.
        var hostname = $"{Guid.NewGuid():N}.delta-customer.example";
        var log = new List<string>();

        // With dryRun set, nothing may be written, as the read-back on the next line shows: the
        // Front Door still lacks the host name.
        await _azureClient.CreateFrontDoorEndPointsAsync(tenant, new[] { hostname }, log.Add, dryRun: true);
        Assert.DoesNotContain((await _azureClient.GetFrontDoorAsync(tenant)).FrontendEndpoints, e => e.HostName == hostname);

        await _azureClient.CreateFrontDoorEndPointsAsync(tenant, new[] { hostname }, log.Add);

        var frontDoor = await _azureClient.GetFrontDoorAsync(tenant);
        var endpoint = Assert.Single(frontDoor.FrontendEndpoints, e => e.HostName == hostname);
        // Endpoint names are the host name with dots turned into dashes, so
        // ab12.delta-customer.example becomes ab12-delta-customer-example.
        Assert.Equal(hostname.Replace(".", "-"), endpoint.Name);
        // The new endpoint is linked to the tenant's WAF policy, whose id ends in wafdelta, and
        // gets HTTPS with the certificate source FrontDoor.
        Assert.EndsWith("/wafdelta", endpoint.WebApplicationFirewallPolicyLink!.Id);
        Assert.Equal("FrontDoor", endpoint.CustomHttpsConfiguration!.CertificateSource);
        // Every routing rule must now list the new endpoint's id, not just one of them.
        Assert.All(frontDoor.RoutingRules, rule => Assert.Contains(rule.FrontendEndpoints, link => link.Id == endpoint.Id));
        Assert.Contains("Finished enabling HTTPS", log);

        log.Clear();
        // A second run with the same host name must change nothing: the log reports nothing
        // missing, no HTTPS task is awaited, and the endpoint count stays as it was.
        await _azureClient.CreateFrontDoorEndPointsAsync(tenant, new[] { hostname }, log.Add);
        Assert.Contains("All frontend endpoints already exist.", log);
        Assert.Contains("All routing rules are already up to date.", log);
        Assert.DoesNotContain("Waiting for all HTTPS enabling tasks to complete...", log);
        Assert.Equal(frontDoor.FrontendEndpoints.Count, (await _azureClient.GetFrontDoorAsync(tenant)).FrontendEndpoints.Count);
    }
}
