/*
 * Adds one custom host name to an existing deployment. The deployment's tenant name is looked up
 * in MyCP and resolved to a tenant, and the host name's DNS setup is checked against that tenant's
 * Front Door before anything is registered. A failed check throws, so registration only happens
 * for a host name that passed validation. Progress messages are collected into the log returned
 * with the result.
 */
using SOLVOTOR.CalvaVex.Environment.Management.Azure;
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using SOLVOTOR.MyCP.SDK;

namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.AddHostname;

/// <summary>
///     Command for adding a hostname to an existing deployment.
/// </summary>
[PublicAPI]
public sealed record AddHostnameCommand : CommandBase<AddHostnameResult>
{
    /// <summary>
    ///     GUID that identifies the deployment in MyCP.
    /// </summary>
    public Guid DeploymentGuid { get; init; }

    /// <summary>
    ///     Request to create a hostname.
    /// </summary>
    public string Hostname { get; init; } = null!;
}

/// <summary>
///     Logic to execute the <see cref="AddHostnameCommand" />.
/// </summary>
[PublicAPI]
public sealed class AddHostnameCommandHandler(
    IAzureClient _azureClient,
    IMyCpClient _myCpClient,
    ITenantFinder _tenantFinder,
    ILogger<AddHostnameCommandHandler> _logger)
    : ICommandHandler<AddHostnameCommand, AddHostnameResult>
{
    /// <summary>
    ///     Adds the hostname to the Front Door of the deployment's tenant.
    /// </summary>
    public async Task<AddHostnameResult> ExecuteAsync(AddHostnameCommand request, IProgress<string>? progress = null)
    {
        ArgumentValidation.ThrowIfNull(request);

        // Null and empty host names are rejected here, before any remote lookup is made.
        var hostname = ArgumentValidation.ValidatedNotNullOrEmpty(request.Hostname, nameof(request.Hostname));
        var deploymentGuid = request.DeploymentGuid;
        var dryRun = request.DryRun;

        var log = new List<string>();

        // Writes each message to the timestamped returned log, to the logger and to the caller's
        // optional progress.
        void ReportProgress(string message)
        {
            log.Add($"{DateTime.Now:s} {message}");
            _logger.LogInformation(message);
            progress?.Report(message);
        }

        ReportProgress($"Adding hostname '{hostname}' to deployment '{deploymentGuid}'...");

        // Get the tenant name for the given deployment
        var tenantName = await _myCpClient.GetTenantNameForDeploymentAsync(deploymentGuid);
        ReportProgress($"Tenant name (from MyCP): {tenantName}");

        ReportProgress($"Searching for tenant {tenantName}...");
        // The tenant is resolved by name, and its Region and Environment are reported below.
        var tenant = await _tenantFinder.GetTenantAsync(tenantName);

        ReportProgress($"Found tenant {tenantName}:");
        ReportProgress($"Region: {tenant.Region}");
        ReportProgress($"Environment: {tenant.Environment}");

        ReportProgress("Validating DNS configuration of the hostname...");

        // Validate the hostname's DNS configuration for the Front Door
        var validationResult = await _azureClient.ValidateHostnameForFrontDoorAsync(hostname, tenant);
        // When validation fails, a plain Exception carrying the validator's message ends the
        // command before any Front Door change is made. The log built so far is not returned.
        if (!validationResult.Valid)
        {
            throw new Exception($"The hostname is not properly configured for the Front Door: {validationResult.Message}");
        }

        ReportProgress("The hostname is properly configured!");

        // Add the hostname to the Front Door
        ReportProgress($"Adding hostname '{hostname}' to the Front Door...");
        // The single host name goes through the same batch endpoint method, wrapped in a
        // one-element array. The dry-run flag is passed through unchanged.
        await _azureClient.CreateFrontDoorEndPointsAsync(tenant, new[] { hostname }, ReportProgress, dryRun);
        ReportProgress($"Finished adding hostname '{hostname}' to deployment '{deploymentGuid}'!");

        // The result carries only the dry-run flag and the collected log.
        return new AddHostnameResult
        {
            DryRun = dryRun,
            Log = log
        };
    }
}

/// <summary>
///     Result of the execution of the <see cref="AddHostnameCommand" />.
/// </summary>
public sealed record AddHostnameResult : ResultBase;
