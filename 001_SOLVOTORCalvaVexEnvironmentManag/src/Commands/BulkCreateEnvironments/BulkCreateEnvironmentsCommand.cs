/*
 * Creates a batch of environments on one shared tenant and then registers all their host names
 * with that tenant's Front Door in a single call. The tenant is chosen once, up front, because
 * every per-environment command is given its name. Each environment then gets a freshly generated
 * name and is created in turn through the single-environment handler, with that handler's Front
 * Door step deferred. All messages go through one local reporter, which fills the log that is
 * returned with the result.
 */
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using SOLVOTOR.CalvaVex.Environment.Management.Commands.CreateEnvironment;
using SOLVOTOR.CalvaVex.Environment.Management.Azure;
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;
using SOLVOTOR.CalvaVex.Environment.Management.EnvironmentNames;
using SOLVOTOR.MyCP.SDK.Generated;

namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.BulkCreateEnvironments;

/// <summary>
///     Command for creating multiple environments in a single operation.
/// </summary>
[PublicAPI]
public sealed record BulkCreateEnvironmentsCommand : CommandBase<BulkCreateEnvironmentsResult>
{
    /// <summary>
    ///     Region in which the environments are created.
    /// </summary>
    public Region Region { get; init; } = null!;

    /// <summary>
    ///     Kind of environment to create.
    /// </summary>
    public Environment Environment { get; init; } = null!;

    /// <summary>
    ///     Number of environments to create.
    /// </summary>
    public int Quantity { get; init; }

    /// <summary>
    ///     GUID of the subscription the environments belong to.
    /// </summary>
    public Guid SubscriptionGuid { get; init; }

    /// <summary>
    ///     Whether the SOAP API is enabled on the environments.
    /// </summary>
    public bool EnableSoapApi { get; init; }

    /// <summary>
    ///     Name of the tenant to use, if any.
    /// </summary>
    public string? TenantName { get; init; }

    /// <summary>
    ///     Use case of the deployments.
    /// </summary>
    public DeploymentUseCase UseCase { get; init; }

    /// <summary>
    ///     Sector of the deployments.
    /// </summary>
    public DeploymentSector Sector { get; init; }

    /// <summary>
    ///     Whether a random tenant may be selected.
    /// </summary>
    public bool AllowRandomTenant { get; init; }
}

/// <summary>
///     Logic to execute the <see cref="BulkCreateEnvironmentsCommand" />.
/// </summary>
[PublicAPI]
public sealed class BulkCreateEnvironmentsCommandHandler(
    CreateEnvironmentCommandHandler _createEnvironmentCommandHandler,
    ITenantFinder _tenantFinder,
    IAzureClient _azureClient,
    ILogger<BulkCreateEnvironmentsCommandHandler> _logger,
    IUniqueEnvironmentNameGenerator _uniqueEnvironmentNameGenerator)
    : ICommandHandler<BulkCreateEnvironmentsCommand, BulkCreateEnvironmentsResult>
{
    /// <summary>
    ///     Executes the bulk environment creation process.
    /// </summary>
    public async Task<BulkCreateEnvironmentsResult> ExecuteAsync(
        BulkCreateEnvironmentsCommand command,
        IProgress<string>? progress = null)
    {
        ArgumentValidation.ThrowIfNull(command);

        // Only Region is validated here. Quantity is used as given, so zero or a negative value
        // skips the creation loop and passes an empty host-name list to the Front Door call.
        var region = ArgumentValidation.ValidatedNotNull(command.Region, nameof(command.Region));
        var environment = command.Environment;
        var quantity = command.Quantity;
        var dryRun = command.DryRun;

        List<CreateEnvironmentResult> environmentResults = [];
        var log = new List<string>();

        // Sends each message to three places: a timestamped entry in the returned log (local time,
        // sortable "s" format), the logger and the caller's optional progress.
        void ReportProgress(string message)
        {
            log.Add($"{DateTime.Now:s} {message}");
            _logger.LogInformation(message);
            progress?.Report(message);
        }

        ReportProgress($"Bulk creating {quantity} {environment.ShortName} environments...");

        ReportProgress("Selecting tenant...");
        // The same tenant is reused for every environment in the batch, so this selection happens
        // only once, before the loop.
        var tenant = await _tenantFinder.SelectTenantAsync(region, environment, command.TenantName, command.AllowRandomTenant);
        ReportProgress($"Selected tenant '{tenant.Name}'");

        var frontDoor = await _azureClient.GetFrontDoorAsync(tenant);

        ReportProgress($"Selected Front Door: {frontDoor.Name}");

        // Environments are created one after another, each awaited before the next, and reported
        // as (1/3), (2/3), (3/3) when Quantity is 3.
        for (var i = 1; i <= quantity; i++)
        {
            // A new name is generated on every pass, so each environment in the batch gets its own
            // name.
            var environmentName = await _uniqueEnvironmentNameGenerator.GenerateUniqueEnvironmentNameAsync();
            ReportProgress($"Creating {environment.ShortName} {environmentName} ({i}/{quantity})...");

            // DeferFrontDoorUpdate is set so the single-environment handler leaves Front Door
            // registration to the batch call after the loop.
            var createEnvironmentCommand = new CreateEnvironmentCommand
            {
                SubscriptionGuid = command.SubscriptionGuid,
                DryRun = dryRun,
                EnableSoapApi = command.EnableSoapApi,

                Environment = environment,
                Region = region,

                UseCase = command.UseCase,
                Sector = command.Sector,

                EnvironmentName = environmentName,
                TenantName = tenant.Name,

                DeferFrontDoorUpdate = true
            };

            // Child messages are prefixed with the kind and name, as "<ShortName> <name>:
            // <message>". They reach only the caller's progress, not the returned log or the
            // logger.
            var progressHandler = new Progress<string>(message => progress?.Report($"{environment.ShortName} {environmentName}: {message}"));
            // Nothing catches an exception from this call. A failure ends the run, and
            // environments created earlier in the batch are left without their Front Door
            // registration.
            var environmentResult = await _createEnvironmentCommandHandler.ExecuteAsync(createEnvironmentCommand, progressHandler);
            environmentResults.Add(environmentResult);

            ReportProgress($"Created {environment.ShortName} {environmentName}");
        }

        ReportProgress("Adding environments to Front Door...");

        // The host names are passed in creation order. ReportProgress is passed as the callback,
        // so the Front Door step's messages also land in the returned log.
        await _azureClient.CreateFrontDoorEndPointsAsync(
            tenant,
            environmentResults.Select(e => e.HostName).ToList(),
            ReportProgress,
            dryRun);

        ReportProgress("Done");

        // EnvironmentResults holds one entry per created environment, in the order in which they
        // were created.
        return new BulkCreateEnvironmentsResult
        {
            EnvironmentResults = environmentResults,
            Log = log,
            DryRun = command.DryRun
        };
    }
}
