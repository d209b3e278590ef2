/*
 * The MyCP SDK's job (19) through MyCpClient built from IOptions<MyCpOptions>, and adding a custom
 * hostname to a deployment (1), against the MyCP and Azure stand-ins.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SOLVOTOR.CalvaVex.Environment.Management;
using SOLVOTOR.CalvaVex.Environment.Management.Azure;
using SOLVOTOR.CalvaVex.Environment.Management.Commands.AddHostname;
using SOLVOTOR.MyCP.SDK;
using SOLVOTOR.MyCP.SDK.Exceptions;
using SOLVOTOR.MyCP.SDK.Generated;
using Xunit;
using Environment = SOLVOTOR.CalvaVex.Environment.Management.Environment;
using static SOLVOTOR.Tests.StandIn;

namespace SOLVOTOR.Tests;

public class MyCpJobsTests
{
    /// <summary>
    /// Options.Create wraps the options object in IOptions, which is the form the client's
    /// constructor takes.
    /// </summary>
    private readonly MyCpClient _myCp = new(Options.Create(StandIn.MyCpOptions));

    [Fact]
    public async Task MyCpClientReadsAndCreates()
    {
        var subscription = await _myCp.GetSubscriptionAsync(AcmeSubscription);
        Assert.Equal(("Acme Corp", "Enterprise"), (subscription.CustomerName, subscription.SubscriptionType));
        var deployment = await _myCp.GetDeploymentAsync(AcmeProductionDeployment);
        Assert.Equal((AcmeSubscription, DeploymentType.Paid), (deployment.SubscriptionGuid, deployment.DeploymentType));
        // Superset allows extra deployments under the subscription and only requires both known
        // ones to be among them.
        Assert.Superset(new HashSet<Guid> { AcmeProductionDeployment, AcmeSandboxDeployment },
            (await _myCp.GetDeploymentsForSubscriptionAsync(AcmeSubscription)).Select(d => d.Guid).ToHashSet());
        Assert.Equal(AcmeSubscription, (await _myCp.GetLicenseAsync(AcmeLicense)).SubscriptionGuid);
        // The exact names in the exact order.
        Assert.Equal(new[] { "publisher-eastus-1", "publisher-westeurope-1" }, (await _myCp.GetActiveServersAsync()).Select(s => s.Name));
        Assert.Equal("alpha", await _myCp.GetTenantNameForDeploymentAsync(AcmeProductionDeployment));

        // Arguments: the subscription, type, notes, use case and sector; the method returns the
        // new deployment's guid.
        var created = await _myCp.CreateDeploymentAsync(GlobexSubscription, DeploymentType.Trial, "made by a test", DeploymentUseCase.PublisherOnly, DeploymentSector.Other);

        var readBack = await _myCp.GetDeploymentAsync(created);
        Assert.Equal((created, GlobexSubscription, DeploymentType.Trial, "made by a test", DeploymentUseCase.PublisherOnly, DeploymentSector.Other),
            (readBack.Guid, readBack.SubscriptionGuid, readBack.DeploymentType, readBack.NotesSolvotorOnly, readBack.UseCase, readBack.Sector));
        Assert.Contains(created, (await _myCp.GetDeploymentsForSubscriptionAsync(GlobexSubscription)).Select(d => d.Guid));
        // A freshly created deployment has no tenant name.
        Assert.Null((await _myCp.GetInternalDeploymentAsync(created)).TenantName);
    }

    [Fact]
    public async Task MyCpClientRefusesMissingOrWrongCredentials()
    {
        // An unreachable portal: a request would fail otherwise than with the authentication error.
        var unreachable = new MyCpOptions { BaseUrl = "https://127.0.0.1:9/", Password = "x" };
        // The credentials are checked before any request is sent: a missing username here, and a
        // missing password on the next call. The unreachable address shows that no request was
        // made.
        await Assert.ThrowsAsync<MyCpAuthenticationException>(() => new MyCpClient(Options.Create(unreachable)).GetSubscriptionAsync(AcmeSubscription));
        unreachable = new MyCpOptions { BaseUrl = "https://127.0.0.1:9/", Username = "x" };
        await Assert.ThrowsAsync<MyCpAuthenticationException>(() => new MyCpClient(Options.Create(unreachable)).GetSubscriptionAsync(AcmeSubscription));

        // With both credentials present but wrong, the portal's 401 comes back as an
        // HttpRequestException, not as the authentication exception.
        var wrong = StandIn.MyCpOptions;
        wrong.Password = "wrong";
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => new MyCpClient(Options.Create(wrong)).GetSubscriptionAsync(AcmeSubscription));
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, error.StatusCode);
    }

    [Fact]
    public async Task AddHostnameAddsACheckedHostnameToTheTenantsFrontDoor()
    {
        var azure = new AzureClient(StandIn.AzureOptions);
        var finder = new TenantFinder(azure);
        // The handler resolves the tenant through the portal client and the finder, and then edits
        // that tenant's Front Door through the Azure client.
        var handler = new AddHostnameCommandHandler(azure, _myCp, finder, NullLogger<AddHostnameCommandHandler>.Instance);
        // East US production also holds a Front Door without a Tenant tag (the seed's fd-shared), which the lookups pass over.
        var alpha = await finder.GetTenantAsync("alpha");
        // Endpoint count before the refused attempt, to show that the refusal changes nothing.
        var endpointsBefore = (await azure.GetFrontDoorAsync(alpha)).FrontendEndpoints.Count;
        // "shop-" plus the guid's 32 hex digits, cut to 13 characters, gives "shop-" followed by 8
        // hex digits.
        var name = $"shop-{Guid.NewGuid():N}"[..13];
        var hostname = $"{name}.graphics-cloud.example";

        // An empty hostname throws ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => handler.ExecuteAsync(new AddHostnameCommand { DeploymentGuid = AcmeProductionDeployment, Hostname = "" }));
        // With no DNS record yet, the hostname check fails. ThrowsAsync requires the exact type
        // Exception and not a subclass.
        var refused = await Assert.ThrowsAsync<Exception>(() => handler.ExecuteAsync(new AddHostnameCommand { DeploymentGuid = AcmeProductionDeployment, Hostname = hostname }));
        Assert.Contains("not properly configured", refused.Message);
        Assert.Equal(endpointsBefore, (await azure.GetFrontDoorAsync(alpha)).FrontendEndpoints.Count);

        // A CNAME from the generated name in the zone to the tenant's Front Door host lets the
        // check pass on the next attempt.
        await azure.CreateCNameAsync(Environment.Production, "graphics-cloud.example", name, "fd-alpha.azurefd.net", new Dictionary<string, string>());
        var result = await handler.ExecuteAsync(new AddHostnameCommand { DeploymentGuid = AcmeProductionDeployment, Hostname = hostname });

        var frontDoor = await azure.GetFrontDoorAsync(alpha);
        var endpoint = Assert.Single(frontDoor.FrontendEndpoints, e => e.HostName == hostname);
        Assert.Equal("FrontDoor", endpoint.CustomHttpsConfiguration!.CertificateSource);
        // The new endpoint is linked into every routing rule of the Front Door.
        Assert.All(frontDoor.RoutingRules, rule => Assert.Contains(rule.FrontendEndpoints, link => link.Id == endpoint.Id));
        Assert.Contains(result.Log, line => line.EndsWith("Tenant name (from MyCP): alpha"));
        Assert.Contains(result.Log, line => line.EndsWith("The hostname is properly configured!"));
        Assert.Contains(result.Log, line => line.EndsWith($"Finished adding hostname '{hostname}' to deployment '{AcmeProductionDeployment}'!"));
    }
}
