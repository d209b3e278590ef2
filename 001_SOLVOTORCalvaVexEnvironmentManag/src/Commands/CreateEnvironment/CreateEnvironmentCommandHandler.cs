/*
 * Provisions a new environment in a fixed order: it resolves the name and tenant, finds or creates
 * the MyCP deployment, adds a DNS CNAME and optionally Front Door endpoints, creates the Publisher
 * environment and admin user, and finally creates a dropzone. Every step reports through one local
 * callback that writes to a timestamped log list, the logger and the optional progress receiver,
 * and that list is returned in the result. Nothing here undoes earlier steps when a later one
 * throws. DryRun is passed down to the Azure, MyCP and dropzone calls and skips the Publisher
 * calls entirely.
 */
using SOLVOTOR.CalvaVex.Environment.Management.Azure;
using SOLVOTOR.CalvaVex.Environment.Management.EnvironmentNames;
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;
using SOLVOTOR.CalvaVex.Environment.Management.Migration;
using SOLVOTOR.CalvaVex.Environment.Management.Publisher;
using SOLVOTOR.MyCP.SDK;
using SOLVOTOR.MyCP.SDK.Generated;
using Microsoft.Extensions.Logging;
using Polly;
using System.Text;
using System.Xml;

namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.CreateEnvironment;

/// <summary>
/// All per-run data lives in locals of ExecuteAsync, so the only state an instance holds is its
/// injected services and the retry settings.
/// </summary>
public sealed class CreateEnvironmentCommandHandler : ICommandHandler<CreateEnvironmentCommand, CreateEnvironmentResult>
{
    /// <summary>
    /// Pause between failures while accessing
    /// </summary>
    private readonly TimeSpan _pauseBetweenFailures = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Max number of retry attempts
    /// </summary>
    private const int maxRetryAttempts = 3;
    /// <summary>
    /// Logger for this handler
    /// </summary>
    private readonly ILogger<CreateEnvironmentCommandHandler> _logger;
    /// <summary>
    /// The client to access Azure resources
    /// </summary>
    private readonly IAzureClient _azureClient;
    /// <summary>
    /// The client to access MyCP
    /// </summary>
    private readonly IMyCpClient _myCpClient;
    /// <summary>
    /// The service to find tenants
    /// </summary>
    private readonly ITenantFinder _tenantFinder;
    /// <summary>
    /// The service to create unique environments names
    /// </summary>
    private readonly IUniqueEnvironmentNameGenerator _uniqueEnvironmentNameGenerator;
    /// <summary>
    /// The service to create a dropzone
    /// </summary>
    private readonly IDropZoneCreator _dropZoneCreator;

    public CreateEnvironmentCommandHandler(ILogger<CreateEnvironmentCommandHandler> logger, IAzureClient azureClient, IMyCpClient myCpClient, ITenantFinder tenantFinder, IUniqueEnvironmentNameGenerator uniqueEnvironmentNameGenerator, IDropZoneCreator dropZoneCreator)
    {
        _logger = logger;
        _azureClient = azureClient;
        _myCpClient = myCpClient;
        _tenantFinder = tenantFinder;
        _uniqueEnvironmentNameGenerator = uniqueEnvironmentNameGenerator;
        _dropZoneCreator = dropZoneCreator;
    }

    /// <summary>
    /// Creates a new environment
    /// </summary>
    /// <param name="command">Input to the creation process</param>
    /// <param name="progress">Optional progress report reciever</param>
    /// <returns>Information about the created environment</returns>
    /// <exception cref="ArgumentNullException">Command is null</exception>
    public async Task<CreateEnvironmentResult> ExecuteAsync(CreateEnvironmentCommand command, IProgress<string>? progress = null)
    {
        // All three checks run before any remote call, so a missing command, environment or region
        // fails without side effects.
        ArgumentValidation.ThrowIfNull(nameof(command), command);
        var environment = ArgumentValidation.ValidatedNotNull(command.Environment, nameof(command.Environment));
        var region = ArgumentValidation.ValidatedNotNull(command.Region, nameof(command.Region));

        // A blank or whitespace-only name counts as absent and is replaced by a generated one,
        // while a supplied name is used as given with no uniqueness check here.
        var environmentName = string.IsNullOrWhiteSpace(command.EnvironmentName)
            ? await _uniqueEnvironmentNameGenerator.GenerateUniqueEnvironmentNameAsync()
            : command.EnvironmentName;

        // log to console and somewhere else
        var log = new List<string>();
        // Fans each message out to three sinks, but only the returned log gets a local-time
        // timestamp in the sortable "s" format.
        void sendMessage(string message)
        {
            log.Add($"{DateTime.Now:s} {message}");
            _logger.LogInformation(message);
            progress?.Report(message);
        }

        sendMessage($"Creating {environment.ShortName} environment '{environmentName}' in {region.ShortName}...");

        // select tenant
        sendMessage("Selecting tenant...");
        // A given TenantName is looked up directly by name, and only a blank one triggers
        // automatic selection by region, environment and AllowRandomTenant. Either path may yield
        // null, which stops the run before anything is changed.
        var tenant = string.IsNullOrWhiteSpace(command.TenantName)
            ? await _tenantFinder.SelectTenantAsync(region, environment, command.TenantName, command.AllowRandomTenant)
            : await _tenantFinder.GetTenantAsync(command.TenantName);
        if (tenant == null)
        {
            sendMessage($"Could not find the tenant '{command.TenantName}'!");
            throw new Exception($"Could not find the tenant '{command.TenantName}'!");
        }
        sendMessage($"Selected tenant '{tenant.Name}'");

        // get the Front Door
        var frontDoor = await _azureClient.GetFrontDoorAsync(tenant);
        // The Front Door resource name plus the azurefd.net suffix becomes the CNAME target below.
        var frontDoorHostName = $"{frontDoor.Name}.azurefd.net";
        if (frontDoorHostName == null)
            throw new Exception("Could not find the Front Door's hostname");
        sendMessage($"Front Door hostname: {frontDoorHostName}");

        // get data from Env
        var dnsZoneName = Globals.GetDnsZoneName(environment);
        sendMessage($"DNS Zone: '{dnsZoneName}'");

        var publisherBaseUrl = $"https://{tenant.Name}.{dnsZoneName}";
        var environmentFqdn = $"{environmentName}.{dnsZoneName}";
        var backofficeUrl = $"https://{environmentFqdn}/{environmentName}/interface.aspx";

        // configure MyCP

        sendMessage("Updating MyCP...");
        // The subscription is read even on a dry run, and its customer and type values feed the
        // DNS record properties, so this call must come before the DNS step.
        var myCpSubscription = await _myCpClient.GetSubscriptionAsync(command.SubscriptionGuid);
        var deploymentNotes = ComposeDeploymentNotes(environmentName, tenant);
        // On a dry run without a DeploymentGuid the returned value is a random GUID, which then
        // flows into the dropzone call and the result.
        var deploymentGuid = await GetOrCreateMyCpDeploymentGuidAsync(command.SubscriptionGuid, command.DeploymentGuid,
                                                                      environment, deploymentNotes, useCase: command.UseCase,
                                                                      sector: command.Sector, dryRun: command.DryRun);
        sendMessage($"Updated MyCP. Deployment GUID: {deploymentGuid}");
        sendMessage($"Subscription: {myCpSubscription.SubscriptionType} - {myCpSubscription.CustomerName}");

        // configure DNS
        sendMessage("Updating DNS...");
        // These pairs are attached to the DNS record, and the region is stored by its LongName
        // rather than the ShortName used in messages.
        var environmentProperties = new Dictionary<string, string>()
        {
            { "MyCpCustomerGuid", myCpSubscription.CustomerGuid.ToString() },
            { "MyCpCustomerName", myCpSubscription.CustomerName },
            { "MyCpSubscriptionGuid", myCpSubscription.Guid.ToString() },
            { "MyCpSubscriptionType", myCpSubscription.SubscriptionType.ToString() },
            { "Region", region.LongName },
        };

        // Creates a record named after the environment in the zone that points at the Front Door
        // host name, so the FQDN resolves to the tenant's Front Door.
        await _azureClient.CreateCNameAsync(environment, dnsZoneName, environmentName,
                                            frontDoorHostName, environmentProperties, command.DryRun);
        sendMessage("Updated DNS. Environment FQDN: " + environmentFqdn);

        // configure Front Door
        if (command.DeferFrontDoorUpdate == false)
        {
            sendMessage("Updating Front Door...");
            // Only the new FQDN is registered, and sendMessage routes the client's messages into
            // the same log. When the update is deferred, the DNS record exists but this run adds
            // no endpoint for it.
            await _azureClient.CreateFrontDoorEndPointsAsync(tenant, new[] { environmentFqdn }, sendMessage, command.DryRun);
            sendMessage("Updated Front Door");
        }
        else
        {
            sendMessage("Deferring Front Door update");
        }

        // configure publisher
        sendMessage("Updating Publisher...");
        // The username reuses the environment name, and the password is generated and returned
        // even on a dry run.
        var adminUsername = environmentName;
        var adminPassword = PasswordHelper.GeneratePassword();
        // A dry run makes no Publisher call at all, yet the backoffice URL is still reported.
        if (command.DryRun == false)
        {
            await CreatePublisherEnvironmentAsync(publisherBaseUrl, environmentName, adminUsername, adminPassword, deploymentGuid);
        }
        sendMessage("Updated Publisher. Backoffice URL: " + backofficeUrl);

        // configure dropzone
        sendMessage("Creating dropzone...");
        // Runs last with the deployment GUID and region, and on a dry run it receives the flag
        // rather than being skipped.
        var dropZone = await _dropZoneCreator.CreateDropZoneAsync(deploymentGuid, region, command.DryRun);
        sendMessage($"Dropzone created: {dropZone}");

        // done!
        sendMessage("Done");

        // Log is the same list that sendMessage filled, so it holds every message of this run in
        // order.
        return new CreateEnvironmentResult
        {
            Region = region,
            Environment = environment,
            EnvironmentName = environmentName,
            HostName = environmentFqdn,
            BackofficeUrl = backofficeUrl,
            Username = adminUsername,
            Password = adminPassword,
            SubscriptionGuid = command.SubscriptionGuid,
            DeploymentGuid = deploymentGuid,
            Log = log,
            DryRun = command.DryRun,
        };
    }

    /// <summary>
    /// Creates the STOKE environment in the Publisher
    /// </summary>
    /// <param name="baseUrl">Base URL of the environment</param>
    /// <param name="environmentName">Name of the environment</param>
    /// <param name="adminUsername">Admin username</param>
    /// <param name="adminPassword">Admin password</param>
    /// <param name="deploymentGuid">The deployment GUID to correlate STOKE environment with MyCP deployment</param>
    /// <returns></returns>
    /// <exception cref="Exception">Could not create environment</exception>
    private async Task CreatePublisherEnvironmentAsync(string baseUrl, string environmentName, 
                                                       string adminUsername, string adminPassword, Guid deploymentGuid)
    {
        // A MyCP token for the tenant base URL authenticates the Publisher client before any
        // environment call.
        var botoxToken = await _myCpClient.GenerateBotoxTokenAsync(baseUrl);

        var publisherClient = new PublisherApiClient(baseUrl);
        await publisherClient.AuthenticateUsingBotoxAsync(botoxToken);

        // This creation call is outside the retry policy. Without a root element there is nothing
        // to clone, so the method stops here.
        var createdEnvironmentPropertyDocument = await publisherClient.CreateEnvironmentAsync(environmentName);
        if (createdEnvironmentPropertyDocument.DocumentElement is null)
            throw new Exception("The 'environment created' XML document has no root element!");

        // workaround: clone that part of the document because it is modified later
        // this is required because of some bug that does not update the property on later
        // changes of the document
        var environmentXml = (XmlElement)createdEnvironmentPropertyDocument.DocumentElement.Clone();

        // Retries only on HttpRequestException, up to 3 more times with a fixed 5-second wait, so
        // one step gets at most 4 attempts and 15 seconds of waiting. Any other exception fails at
        // once.
        var retryPolicy = Policy.Handle<HttpRequestException>()
                                .WaitAndRetryAsync(maxRetryAttempts, i => _pauseBetweenFailures);
        // The three steps share one policy but are retried separately and run strictly in order,
        // so an exhausted retry leaves earlier steps applied and later ones not run. The cloned
        // element is passed, not the document's own root.
        await retryPolicy.ExecuteAsync(async () => await publisherClient.SetDeploymentGuidForEnvironmentAsync(environmentXml, deploymentGuid, environmentName));
        await retryPolicy.ExecuteAsync(async () => await publisherClient.ChangeApiEnvironmentAsync(environmentName));
        await retryPolicy.ExecuteAsync(async () => await publisherClient.CreateAdminUserAsync(adminUsername, adminPassword));
    }

    /// <summary>
    /// Either creates a new MyCP deployment or returns and existing deployment's GUID
    /// </summary>
    /// <param name="subscriptionGuid">Subscription GUID for new deployment</param>
    /// <param name="deploymentGuid">GUID of an existing deployment or null for new</param>
    /// <param name="environment">For checking the existing deployment's type</param>
    /// <param name="notes">Deployment notes for new deployment</param>
    /// <param name="useCase">Deployment use case for new deployment</param>
    /// <param name="sector">Deployment sector for new deployment</param>
    /// <returns>GUID of the new deployment or the existing one</returns>
    /// <exception cref="Exception">Something went wrong</exception>
    private async Task<Guid> GetOrCreateMyCpDeploymentGuidAsync(Guid subscriptionGuid, 
                                                                Guid? deploymentGuid, 
                                                                Environment environment,
                                                                string notes,
                                                                DeploymentUseCase useCase,
                                                                DeploymentSector sector,
                                                                bool dryRun = false)
    {
        // Sandbox maps to a trial deployment and every other environment to a paid one, and the
        // same mapping is checked against an existing deployment below.
        var deploymentType = environment == Environment.Sandbox ? DeploymentType.Trial : DeploymentType.Paid;

        if (deploymentGuid is null)
        {
            // A dry run never creates a deployment and instead returns a fresh random GUID that
            // MyCP does not know.
            if (dryRun == true)
                return Guid.NewGuid();
            return await _myCpClient.CreateDeploymentAsync(subscriptionGuid, deploymentType, notes, useCase, sector);
        }

        // An existing deployment is reused unchanged but must match both the subscription and the
        // derived type, so, for example, a Sandbox run given a paid deployment throws.
        var existingDeployment = await _myCpClient.GetDeploymentAsync(deploymentGuid.Value);
        if (existingDeployment.SubscriptionGuid != subscriptionGuid)
            throw new Exception($"Specified deployment '{deploymentGuid}' is not in expected subscription '{subscriptionGuid}', but in subscription '{existingDeployment.SubscriptionGuid}'!");
        if (existingDeployment.DeploymentType != deploymentType)
            throw new Exception($"Specified deployment '{deploymentGuid}' is not of type '{deploymentType}', but of type '{existingDeployment.DeploymentType}'!");
        return existingDeployment.Guid;
    }

    /// <summary>
    /// Composes deployment notes. These are set on new MyCP environments.
    /// </summary>
    /// <param name="environmentName">Name of new environment</param>
    /// <param name="tenant">Tenant of new environment</param>
    /// <returns>Deployment notes for the new environment</returns>
    private static string ComposeDeploymentNotes(string environmentName, Tenant tenant)
    {
        // The timestamp is UTC in the short general "g" format, and the environment and region
        // come from the tenant rather than the command.
        var stringBuilder = new StringBuilder();
        stringBuilder.AppendLine($"Created by SOLVOTOR.CalvaVex.Environment.Management on {DateTimeOffset.UtcNow:g}");
        stringBuilder.AppendLine($"Environment name: {environmentName}");
        stringBuilder.AppendLine($"Environment: {tenant.Environment.ShortName}");
        stringBuilder.AppendLine($"Region: {tenant.Region.ShortName}");
        stringBuilder.AppendLine($"Tenant: {tenant.Name}");
        return stringBuilder.ToString();
    }
}
