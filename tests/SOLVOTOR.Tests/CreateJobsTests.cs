/*
 * The Publisher API (18) and the jobs that create environments (2, 3, 4, 5), with the handlers
 * joined to the real AzureClient, MyCpClient, TenantFinder, DnsBasedUniqueEnvironmentNameGenerator
 * and DropZoneCreator, against the cloud stand-in; and an environment so created, then exported (7)
 * and cleaned (6) by its deployment GUID.
 */
using System.Collections.Immutable;
using System.Xml;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SOLVOTOR.CalvaVex.Environment.Management;
using SOLVOTOR.CalvaVex.Environment.Management.Azure;
using SOLVOTOR.CalvaVex.Environment.Management.Commands.BulkCreateEnvironments;
using SOLVOTOR.CalvaVex.Environment.Management.Commands.CleanEnvironment;
using SOLVOTOR.CalvaVex.Environment.Management.Commands.CreateEnvironment;
using SOLVOTOR.CalvaVex.Environment.Management.Commands.CreateEnvironments;
using SOLVOTOR.CalvaVex.Environment.Management.Commands.CreateTrialEnvironments;
using SOLVOTOR.CalvaVex.Environment.Management.Commands.ExportFromDatabase;
using SOLVOTOR.CalvaVex.Environment.Management.EnvironmentNames;
using SOLVOTOR.CalvaVex.Environment.Management.Migration;
using SOLVOTOR.CalvaVex.Environment.Management.Publisher;
using SOLVOTOR.MyCP.SDK;
using SOLVOTOR.MyCP.SDK.Generated;
using Xunit;
using Environment = SOLVOTOR.CalvaVex.Environment.Management.Environment;
using static SOLVOTOR.Tests.StandIn;
using static SOLVOTOR.Tests.TenantDataJobsTests;

namespace SOLVOTOR.Tests;

/// <summary>
/// Classes in the same xUnit collection never run in parallel with each other; these tests write
/// rows to the shared test database.
/// </summary>
[Collection("database")]
public class CreateJobsTests
{
    private const string SandboxZone = "graphics-cloud-sandbox.example";
    private readonly AzureClient _azure = new(StandIn.AzureOptions);
    private readonly MyCpClient _myCp = new(Options.Create(StandIn.MyCpOptions));
    private readonly TenantFinder _finder;
    private readonly DnsBasedUniqueEnvironmentNameGenerator _names;
    private readonly CreateEnvironmentCommandHandler _create;

    public CreateJobsTests()
    {
        _finder = new TenantFinder(_azure);
        _names = new DnsBasedUniqueEnvironmentNameGenerator(_azure);
        // The create handler is wired by hand with null loggers and shares this class's
        // AzureClient and MyCpClient with the finder, the name generator and the drop zone
        // creator.
        _create = new CreateEnvironmentCommandHandler(NullLogger<CreateEnvironmentCommandHandler>.Instance, _azure, _myCp, _finder, _names,
            new DropZoneCreator(_azure, NullLogger<DropZoneCreator>.Instance));
    }

    [Fact]
    public async Task PublisherApiClientManagesEnvironmentsAndUsers()
    {
        const string baseUrl = "https://wesbx." + SandboxZone;
        var client = new PublisherApiClient(baseUrl);
        // Before authenticating, every call fails with a plain Exception whose message is exactly
        // Not authenticated.
        Assert.Equal("Not authenticated", (await Assert.ThrowsAsync<Exception>(() => client.GetEnvironmentsAsync())).Message);
        // A token minted for the sandy base URL is refused by the wesbx client with
        // HttpRequestException, so a Botox token only works against the URL it was made for.
        var foreignToken = await _myCp.GenerateBotoxTokenAsync("https://sandy." + SandboxZone);
        await Assert.ThrowsAsync<HttpRequestException>(() => client.AuthenticateUsingBotoxAsync(foreignToken));
        await client.AuthenticateUsingBotoxAsync(await _myCp.GenerateBotoxTokenAsync(baseUrl));
        var name = await _names.GenerateUniqueEnvironmentNameAsync();

        var created = await client.CreateEnvironmentAsync(name);
        Assert.Contains(name, EnvironmentNames(await client.GetEnvironmentsAsync()));
        var deployment = await _myCp.CreateDeploymentAsync(AcmeSubscription, DeploymentType.Trial, "publisher test", DeploymentUseCase.PublisherAndGraphics, DeploymentSector.Marketing);
        // The call receives a clone of the created document's root, so whatever it does to that
        // element leaves the created document untouched.
        await client.SetDeploymentGuidForEnvironmentAsync((XmlElement)created.DocumentElement!.Clone(), deployment, name);
        // The link goes both ways: the environment settings carry the deployment GUID as
        // deploymentGuid, and MyCP maps the deployment back to tenant wesbx and this environment
        // name.
        Assert.Equal(deployment.ToString(), (await client.GetEnvironmentSettingsAsync(name)).DocumentElement!.GetAttribute("deploymentGuid"));
        var linked = await _myCp.GetInternalDeploymentAsync(deployment);
        Assert.Equal(("wesbx", name), (linked.TenantName, linked.EnvironmentName));
        // ChangeApiEnvironmentAsync must come first, so the admin user is created in the new
        // environment; the check below finds that user in that environment's Users data file.
        await client.ChangeApiEnvironmentAsync(name);
        await client.CreateAdminUserAsync("admin-x", "p<w>");
        // Creating the same user a second time is rejected by the server with HttpRequestException
        // rather than overwriting the first.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.CreateAdminUserAsync("admin-x", "again"));
        var environmentDir = await new DataLocator(_azure).GetEnvironmentDirectoryAsync(new SaasEnvironment(await _finder.GetTenantAsync("wesbx"), name));
        Assert.Contains("name=\"admin-x\"", await environmentDir.GetFileReference("Resources/Users/data.xml").DownloadTextAsync());

        await client.DeleteEnvironmentAsync(name);
        Assert.DoesNotContain(name, EnvironmentNames(await client.GetEnvironmentsAsync()));
    }

    [Fact]
    public async Task CreatedEnvironmentCanBeExportedAndCleaned()
    {
        var command = new CreateEnvironmentCommand
        {
            Region = Region.EastUs, Environment = Environment.Sandbox, SubscriptionGuid = AcmeSubscription,
            UseCase = DeploymentUseCase.PublisherOnly, Sector = DeploymentSector.Other,
        };

        // One call does the whole creation, and each part is checked below: the MyCP deployment,
        // the DNS record, the Front Door endpoint, the Publisher environment, the admin user and
        // the drop zone.
        var result = await _create.ExecuteAsync(command);

        var name = result.EnvironmentName;
        var hostname = $"{name}.{SandboxZone}";
        // The command has no DeploymentGuid, so a new Trial deployment is made under the given
        // subscription with the command's use case and sector.
        var deployment = await _myCp.GetDeploymentAsync(result.DeploymentGuid);
        Assert.Equal((AcmeSubscription, DeploymentType.Trial, DeploymentUseCase.PublisherOnly, DeploymentSector.Other),
            (deployment.SubscriptionGuid, deployment.DeploymentType, deployment.UseCase, deployment.Sector));
        var linked = await _myCp.GetInternalDeploymentAsync(result.DeploymentGuid);
        Assert.Equal(("sandy", name), (linked.TenantName, linked.EnvironmentName));
        Assert.Contains(name, await _azure.GetDnsHostnamesAsync(Environment.Sandbox));
        var sandy = await _finder.GetTenantAsync("sandy");
        var endpoint = Assert.Single((await _azure.GetFrontDoorAsync(sandy)).FrontendEndpoints, e => e.HostName == hostname);
        Assert.Equal("FrontDoor", endpoint.CustomHttpsConfiguration!.CertificateSource);
        var publisher = await PublisherAsync("https://sandy." + SandboxZone);
        Assert.Equal(result.DeploymentGuid.ToString(), (await publisher.GetEnvironmentSettingsAsync(name)).DocumentElement!.GetAttribute("deploymentGuid"));
        var dataLocator = new DataLocator(_azure);
        var environmentDir = await dataLocator.GetEnvironmentDirectoryAsync(new SaasEnvironment(sandy, name));
        // The admin user has the environment's own name, is an environment admin with an empty
        // email, and its password is stored with a plain: prefix.
        Assert.Contains($"name=\"{name}\" enforceRightsOnAPI=\"true\" email=\"\" isEnvAdmin=\"true\" password=\"plain:",
            await environmentDir.GetFileReference("Resources/Users/data.xml").DownloadTextAsync());
        // The drop zone is looked up in the stmigeastus account under the deployment GUID as text.
        Assert.True(await (await dataLocator.GetDropzoneAsync(new DropzoneEnvironment("stmigeastus", result.DeploymentGuid.ToString()))).ExistsAsync());
        Assert.Equal(string.Join(System.Environment.NewLine, "--- Sandbox ---", $"Subscription GUID: {AcmeSubscription}", $"Deployment GUID: {result.DeploymentGuid}",
            $"Environment name: {name}", $"Backoffice URL: https://{hostname}/{name}/interface.aspx", $"Username: {name}", $"Password: {result.Password}", ""),
            result.GetPODInformation());
        // EndsWith lets any prefix stand before the message in each log line.
        Assert.Contains(result.Log, line => line.EndsWith("Selected tenant 'sandy'"));

        // The new environment, found by its deployment GUID, is exported and then cleaned.
        await TestDatabase.InsertFileRowAsync("assets", name, Guid.NewGuid(), "/a.png");
        // The file row inserted under the new name gives the export something to write and the
        // clean something to remove; the clean is proved by the row count falling to 0.
        var postgresLocator = new PostgresLocator(_azure);
        await new ExportFromDatabaseCommandHandler(_myCp, _finder, NullLogger<ExportFromDatabaseCommandHandler>.Instance, postgresLocator, dataLocator)
            .ExecuteAsync(new ExportFromDatabaseCommand(result.DeploymentGuid, name));
        // ListFiles comes from TenantDataJobsTests through the static using.
        Assert.Contains("environment.cdb", ListFiles(environmentDir));
        await new CleanEnvironmentCommandHandler(_myCp, _finder, new EnvironmentCleaner(dataLocator, NullLoggerFactory.Instance, postgresLocator),
            NullLogger<CleanEnvironmentCommandHandler>.Instance).ExecuteAsync(new CleanEnvironmentCommand(result.DeploymentGuid, name));
        // After cleaning, only the users file is left in the environment directory; the exported
        // environment.cdb is gone.
        Assert.Equal(new[] { "Resources/Users/data.xml" }, ListFiles(environmentDir));
        Assert.Equal(0, await TestDatabase.CountAsync("assets", name));
    }

    [Fact]
    public async Task CreateEnvironmentChecksAGivenDeploymentAndADryRunChangesNothing()
    {
        // DryRun is set on the base command, and each with-expression below copies it and changes
        // only the named members, so the failing cases are dry runs too.
        var command = new CreateEnvironmentCommand { Region = Region.EastUs, Environment = Environment.Sandbox, SubscriptionGuid = AcmeSubscription, DryRun = true };

        // A supplied DeploymentGuid is checked against the subscription and against the Trial
        // type, and it fails even when DryRun is set.
        var otherSubscription = await Assert.ThrowsAsync<Exception>(() => _create.ExecuteAsync(command with { SubscriptionGuid = GlobexSubscription, DeploymentGuid = AcmeSandboxDeployment }));
        Assert.Contains("is not in expected subscription", otherSubscription.Message);
        var otherType = await Assert.ThrowsAsync<Exception>(() => _create.ExecuteAsync(command with { DeploymentGuid = AcmeProductionDeployment }));
        Assert.Contains("is not of type 'Trial'", otherType.Message);

        var sandy = await _finder.GetTenantAsync("sandy");
        var publisher = await PublisherAsync("https://sandy." + SandboxZone);
        // Counts are taken before the dry run and compared after it: MyCP deployments, sandbox DNS
        // hostnames, sandy's frontend endpoints and Publisher environments must all stay the same.
        var deployments = (await _myCp.GetDeploymentsForSubscriptionAsync(AcmeSubscription)).Count;
        var records = (await _azure.GetDnsHostnamesAsync(Environment.Sandbox)).Count;
        var endpoints = (await _azure.GetFrontDoorAsync(sandy)).FrontendEndpoints.Count;
        var environments = EnvironmentNames(await publisher.GetEnvironmentsAsync()).Count;

        var result = await _create.ExecuteAsync(command);

        Assert.Equal(deployments, (await _myCp.GetDeploymentsForSubscriptionAsync(AcmeSubscription)).Count);
        Assert.Equal(records, (await _azure.GetDnsHostnamesAsync(Environment.Sandbox)).Count);
        Assert.Equal(endpoints, (await _azure.GetFrontDoorAsync(sandy)).FrontendEndpoints.Count);
        Assert.Equal(environments, EnvironmentNames(await publisher.GetEnvironmentsAsync()).Count);
        // The dry-run result still carries a DeploymentGuid, but no drop zone exists under it.
        Assert.False(await (await new DataLocator(_azure).GetDropzoneAsync(new DropzoneEnvironment("stmigeastus", result.DeploymentGuid.ToString()))).ExistsAsync());
        Assert.True(result.DryRun);
    }

    [Fact]
    public async Task CreateEnvironmentsCreatesProductionThenSandbox()
    {
        // This handler hands each environment to the single-create handler and uses the same name
        // generator.
        var handler = new CreateEnvironmentsCommandHandler(_create, NullLogger<CreateEnvironmentsCommandHandler>.Instance, _names);
        var command = new CreateEnvironmentsCommand { Region = Region.WestEurope, CreateProduction = true, CreateSandbox = true, SubscriptionGuid = GlobexSubscription };
        var deployments = (await _myCp.GetDeploymentsForSubscriptionAsync(GlobexSubscription)).Count;

        // Naming a tenant while asking for both production and sandbox is refused before any
        // deployment is made, as the unchanged count on the next line shows.
        var refused = await Assert.ThrowsAsync<Exception>(() => handler.ExecuteAsync(command with { TenantName = "delta" }));
        Assert.Contains("Can not deploy multiple environments", refused.Message);
        Assert.Equal(deployments, (await _myCp.GetDeploymentsForSubscriptionAsync(GlobexSubscription)).Count);

        var result = await handler.ExecuteAsync(command);

        // Results come in the order production, then sandbox.
        Assert.Equal(new[] { Environment.Production, Environment.Sandbox }, result.EnvironmentResults.Select(r => r.Environment));
        // With no tenant named, West Europe production lands on delta and the sandbox on wesbx.
        Assert.Equal("delta", await _myCp.GetTenantNameForDeploymentAsync(result.EnvironmentResults[0].DeploymentGuid));
        Assert.Equal("wesbx", await _myCp.GetTenantNameForDeploymentAsync(result.EnvironmentResults[1].DeploymentGuid));
        // The combined POD text is each environment's block followed by a newline, joined in
        // result order.
        Assert.Equal(string.Concat(result.EnvironmentResults.Select(r => r.GetPODInformation() + System.Environment.NewLine)), result.GetPODInformation());
    }

    [Fact]
    public async Task BulkCreateAddsAllHostnamesToTheTenantsFrontDoorInOneCall()
    {
        var handler = new BulkCreateEnvironmentsCommandHandler(_create, _finder, _azure, NullLogger<BulkCreateEnvironmentsCommandHandler>.Instance, _names);

        var result = await handler.ExecuteAsync(new BulkCreateEnvironmentsCommand
        {
            Region = Region.EastUs, Environment = Environment.Sandbox, Quantity = 2, SubscriptionGuid = AcmeSubscription,
        });

        // Quantity 2 gives two environments with different names.
        Assert.Equal(2, result.EnvironmentResults.Select(r => r.EnvironmentName).Distinct().Count());
        var frontDoor = await _azure.GetFrontDoorAsync(await _finder.GetTenantAsync("sandy"));
        Assert.All(result.EnvironmentResults, r => Assert.Contains(frontDoor.FrontendEndpoints, e => e.HostName == r.HostName));
        // Exactly one log line adds endpoints to fd-sandy, so both environments' host names reach
        // the Front Door in a single batch rather than one call each.
        Assert.Single(result.Log, line => line.EndsWith("Adding endpoints to Front Door 'fd-sandy'..."));
        Assert.All(result.EnvironmentResults, r => Assert.Contains($"Environment name: {r.EnvironmentName}", result.GetPODInformation()));
    }

    [Fact]
    public async Task TrialEnvironmentsAreCreatedOnePerSubscription()
    {
        var handler = new CreateTrialEnvironmentsCommandHandler(_create, _finder, _azure, NullLogger<CreateTrialEnvironmentsCommandHandler>.Instance, _names);

        var result = await handler.ExecuteAsync(new CreateTrialEnvironmentsCommand
        {
            Region = Region.EastUs, SubscriptionGuids = ImmutableList.Create(AcmeSubscription, GlobexSubscription),
        });

        // Results follow the order of SubscriptionGuids, with one trial environment for each
        // subscription.
        Assert.Equal(new[] { AcmeSubscription, GlobexSubscription }, result.EnvironmentResults.Select(r => r.SubscriptionGuid));
        // Trial environments land on tenant trial1 and take host names in graphics-cloud.example,
        // not in SandboxZone.
        var frontDoor = await _azure.GetFrontDoorAsync(await _finder.GetTenantAsync("trial1"));
        Assert.All(result.EnvironmentResults, r =>
        {
            Assert.Equal(Environment.Trial, r.Environment);
            Assert.Contains(frontDoor.FrontendEndpoints, e => e.HostName == $"{r.EnvironmentName}.graphics-cloud.example");
        });
    }

    /// <summary>
    /// Returns a Publisher client already authenticated with a token made for the same base URL,
    /// which the first test shows is required.
    /// </summary>
    private async Task<PublisherApiClient> PublisherAsync(string baseUrl)
    {
        var client = new PublisherApiClient(baseUrl);
        await client.AuthenticateUsingBotoxAsync(await _myCp.GenerateBotoxTokenAsync(baseUrl));
        return client;
    }

    /// <summary>
    /// Only element children of the root are read, since OfType skips text and comment nodes; the
    /// list holds each one's name attribute.
    /// </summary>
    private static List<string> EnvironmentNames(XmlDocument environments) =>
        environments.DocumentElement!.ChildNodes.OfType<XmlElement>().Select(e => e.GetAttribute("name")).ToList();
}
