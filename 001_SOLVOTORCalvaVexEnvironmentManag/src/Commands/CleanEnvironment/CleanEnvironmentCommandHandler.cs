/*
 * Cleans one environment inside its tenant, starting from a MyCP deployment GUID and an
 * environment name. The deployment record supplies the tenant name and the linked environment
 * name, and that name must match before the tenant is looked up and the cleaner runs. Messages go
 * to a timestamped log, the logger and optional progress, and the log is returned with the dry-run
 * flag.
 */
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;
using SOLVOTOR.CalvaVex.Environment.Management.Migration;
using SOLVOTOR.MyCP.SDK;
using Microsoft.Extensions.Logging;

namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.CleanEnvironment;

public sealed class CleanEnvironmentCommandHandler : ICommandHandler<CleanEnvironmentCommand, CleanEnvironmentResult>
{
    private readonly IEnvironmentCleaner _environmentCleaner;
    private readonly ILogger<CleanEnvironmentCommandHandler> _logger;
    private readonly IMyCpClient _myCpClient;
    private readonly ITenantFinder _tenantFinder;

    public CleanEnvironmentCommandHandler(IMyCpClient myCpClient,
                                          ITenantFinder tenantFinder,
                                          IEnvironmentCleaner environmentCleaner,
                                          ILogger<CleanEnvironmentCommandHandler> logger)
    {
        _myCpClient = myCpClient;
        _tenantFinder = tenantFinder;
        _environmentCleaner = environmentCleaner;
        _logger = logger;
    }

#pragma warning disable CS8602 // Dereference of a possibly null reference.
    /// <summary>
    ///     Cleans up an environment in a tenant. No changes are made to MyCP.
    /// </summary>
    /// <param name="request">Request to clean CleanEnvironment</param>
    /// <param name="progress">Progress IProgress</param>
    /// <returns>Result of the cleanup action</returns>
    public async Task<CleanEnvironmentResult> ExecuteAsync(CleanEnvironmentCommand request,
                                                           IProgress<string>? progress = null)
    {
        // Only the request itself is null-checked here, and the environment name is only checked
        // against MyCP below.
        ArgumentValidation.ThrowIfNull(nameof(request), request);
        var deploymentGuid = request.DeploymentGuid;
        var dryRun = request.DryRun;

        // log returns for CleanEnvironmentCommand to console and somewhere else
        var log = new List<string>();
        void sendMessage(string message)
        {
            log.Add($"{DateTime.Now:s} {message}");
            _logger.LogInformation(message);
            progress?.Report(message);
        }

        var environmentName = request.EnvironmentName;
        sendMessage($"Cleaning environment '{environmentName}' ({deploymentGuid}) ...");

        // get environment information from MyCP
        sendMessage("Getting deployment info from MyCP...");

        // The fetched deployment supplies both the tenant name and the environment name that it is
        // linked to.
        var myCpDeployment = await _myCpClient.DoAuthenticatedAsync(async client => await client.ApiV1InternalDeploymentsGetAsync(deploymentGuid));
        var tenantName = myCpDeployment.TenantName;

        // String inequality is ordinal and case-sensitive, so a name that differs only in case
        // throws before any tenant lookup or cleanup.
        if (myCpDeployment.EnvironmentName != environmentName)
            throw new Exception($"Environment '{environmentName}' is not linked to deployment '{deploymentGuid}'");

        sendMessage($"Environment '{environmentName}' is linked to deployment '{deploymentGuid}'");
        sendMessage($"Tenant name (from MyCP): {tenantName}");

        sendMessage($"Searching for tenant {tenantName}...");
        // The tenant comes from the name that MyCP stores, not from the caller, so cleanup always
        // targets the deployment's own tenant.
        var tenant = await _tenantFinder.GetTenantAsync(tenantName);
        sendMessage($"Found tenant {tenantName}:");
        sendMessage($"Region: {tenant.Region}");
        sendMessage($"Environment: {tenant.Environment}");

        var environment = new SaasEnvironment(tenant, environmentName);
        // The cleaner gets sendMessage as its callback, so its messages join this run's log, and
        // it alone decides what the dry-run flag skips.
        await _environmentCleaner.CleanEnvironmentAsync(environment, sendMessage, dryRun);

        return new CleanEnvironmentResult
        {
            DryRun = dryRun,
            Log = log,
        };
    }
}
