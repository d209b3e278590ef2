/*
 * Creates one trial environment per subscription in a single region. It picks one tenant and its
 * Front Door, generates as many unique names as there are subscriptions, and runs the
 * single-environment handler for each subscription in turn with Front Door updates deferred. Once
 * all environments exist, every host name is added to that Front Door in one call. Messages go to
 * a timestamped list, the logger and optional progress, and the list is returned with the
 * per-environment results.
 */
using System.Collections.Immutable;

using SOLVOTOR.CalvaVex.Environment.Management.Azure;
using SOLVOTOR.CalvaVex.Environment.Management.EnvironmentNames;
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;

using Microsoft.Extensions.Logging;


namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.CreateTrialEnvironments;

public sealed class CreateTrialEnvironmentsCommandHandler :
    ICommandHandler<CreateTrialEnvironmentsCommand, CreateTrialEnvironmentsResult>
{
    private readonly IAzureClient _azureClient;
    private readonly CreateEnvironment.CreateEnvironmentCommandHandler _createEnvironmentCommandHandler;
    private readonly ILogger<CreateTrialEnvironmentsCommandHandler> _logger;
    private readonly ITenantFinder _tenantFinder;
    private readonly IUniqueEnvironmentNameGenerator _uniqueEnvironmentNameGenerator;

    public CreateTrialEnvironmentsCommandHandler(
        CreateEnvironment.CreateEnvironmentCommandHandler createEnvironmentCommandHandler,
        ITenantFinder tenantFinder,
        IAzureClient azureClient,
        ILogger<CreateTrialEnvironmentsCommandHandler> logger,
        IUniqueEnvironmentNameGenerator uniqueEnvironmentNameGenerator)
    {
        _createEnvironmentCommandHandler = createEnvironmentCommandHandler;
        _tenantFinder = tenantFinder;
        _azureClient = azureClient;
        _logger = logger;
        _uniqueEnvironmentNameGenerator = uniqueEnvironmentNameGenerator;
    }

    public async Task<CreateTrialEnvironmentsResult> ExecuteAsync(
        CreateTrialEnvironmentsCommand command,
        IProgress<string> progress = null)
    {
        ArgumentValidation.ThrowIfNull(nameof(command), command);

        var region = ArgumentValidation.ValidatedNotNull(command.Region, nameof(command.Region));

        var subscriptionGuids = command.SubscriptionGuids;
        // The dry-run flag is passed to every environment creation and to the Front Door step.
        var dryRun = command.DryRun;

        var environmentResults = new List<CreateEnvironment.CreateEnvironmentResult>();

        var log = new List<string>();
        // Writes each message to three places: the returned log, stamped with local time in
        // sortable "s" format, the logger, and progress. It is also handed to the Front Door call
        // so that call's messages land in the same log.
        void Log(string message)
        {
            log.Add($"{DateTime.Now:s} {message}");
            _logger.LogInformation(message);
            progress?.Report(message);
        }

        var targetEnvironment = Environment.Trial;

        Log($"Creating {subscriptionGuids.Count} trial environments in {region.LongName}...");

        Log("Selecting tenant...");
        // The tenant and its Front Door are chosen once and shared by every environment in the
        // batch.
        var tenant = await _tenantFinder.SelectTenantAsync(region, targetEnvironment);
        Log($"Selected tenant '{tenant.Name}'");

        var frontDoor = await _azureClient.GetFrontDoorAsync(tenant);
        Log($"Selected Front Door: {frontDoor.Name}");

        // One name is generated per subscription, so index i pairs them. For example, with three
        // subscriptions, the second subscription (i = 1) gets environmentNames[1]. The names are
        // copied into a list so they can be indexed.
        var uniqueEnvironmentNames = await _uniqueEnvironmentNameGenerator.GenerateUniqueEnvironmentNamesAsync(subscriptionGuids.Count);
        var environmentNames = uniqueEnvironmentNames.ToList();

        // Creations are awaited one after another, so environmentResults follows the order of the
        // subscriptions.
        foreach (var (subscriptionGuid, i) in subscriptionGuids.Select((v, i) => (v, i)))
        {
            var environmentName = environmentNames[i];
            // Per-environment messages only reach progress, prefixed with the environment's short
            // name and name; they are not added to the log.
            void Progress(string message) => progress?.Report($"{targetEnvironment.ShortName} {environmentName}: {message}");
            Log($"Creating trial environment {i + 1}/{subscriptionGuids.Count}: {environmentName} for subscription '{subscriptionGuid}'...");

            // DeferFrontDoorUpdate keeps each creation from touching Front Door, so all host names
            // can be added together after the loop. The SOAP API is always off for trial
            // environments.
            var createStageCommand = new CreateEnvironment.CreateEnvironmentCommand
            {
                SubscriptionGuid = subscriptionGuid,
                DryRun = dryRun,
                EnableSoapApi = false,
                Environment = targetEnvironment,
                Region = region,
                EnvironmentName = environmentName,
                TenantName = tenant.Name,
                DeferFrontDoorUpdate = true
            };
            // A .NET Progress<T> runs its callback on the synchronization context captured here,
            // or on the thread pool if there is none, so these reports may arrive asynchronously.
            var createStageProgress = new Progress<string>(Progress);
            // There is no catch, so an exception ends the loop, and environments already created
            // never reach the Front Door step.
            var createStageResult = await _createEnvironmentCommandHandler.ExecuteAsync(createStageCommand, createStageProgress);
            environmentResults.Add(createStageResult);
            Log($"Created {targetEnvironment.ShortName} {environmentName}");
        }

        Log("Adding environments to Front Door...");
        // Passes every host name, in subscription order, to the shared Front Door in a single
        // call.
        await _azureClient.CreateFrontDoorEndPointsAsync(tenant, environmentResults.Select((e) => e.HostName).ToList(), Log, dryRun);

        Log("Done");

        return new()
               {
                   EnvironmentResults = environmentResults,
                   Log = log,
                   DryRun = command.DryRun
               };
    }
}
