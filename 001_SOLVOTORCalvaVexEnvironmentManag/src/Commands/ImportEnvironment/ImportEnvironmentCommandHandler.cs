/*
 * Runs an environment import. It looks up the deployment by id through the authenticated client to
 * learn its tenant and environment name, then resolves the tenant's region and environment. It
 * passes the dropzone source, the target environment and the transfer options to the importer.
 * Every progress message goes to a local log, the logger and the optional progress sink, and the
 * collected log is returned in the result.
 */
using Microsoft.Extensions.Logging;
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;
using SOLVOTOR.CalvaVex.Environment.Management.Migration;
using SOLVOTOR.MyCP.SDK;

namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.ImportEnvironment;

public sealed class ImportEnvironmentCommandHandler : ICommandHandler<ImportEnvironmentCommand, ImportEnvironmentResult>
{
    private readonly IEnvironmentImporter _environmentImporter;
    private readonly ILogger<ImportEnvironmentCommandHandler> _logger;
    private readonly IMyCpClient _myCpClient;
    private readonly ITenantFinder _tenantFinder;

    public ImportEnvironmentCommandHandler(
        IMyCpClient myCpClient,
        ITenantFinder tenantFinder,
        IEnvironmentImporter environmentImporter,
        ILogger<ImportEnvironmentCommandHandler> logger
    )
    {
        _myCpClient = myCpClient;
        _tenantFinder = tenantFinder;
        _environmentImporter = environmentImporter;
        _logger = logger;
    }

    public async Task<ImportEnvironmentResult> ExecuteAsync(
        ImportEnvironmentCommand request,
        IProgress<string>? progress = null)
    {
        ArgumentValidation.ThrowIfNull(nameof(request), request);

        var deploymentGuid = request.DeploymentGuid;
        var dryRun = request.DryRun;

        var log = new List<string>();
        // Only the returned log gets a timestamp, in the sortable "s" format (local time, to the
        // second); the logger and the progress sink receive the bare message.
        void Info(string message)
        {
            log.Add($"{DateTime.Now:s} {message}");
            _logger.LogInformation(message);
            progress?.Report(message);
        }

        Info($"Importing data to deployment '{deploymentGuid}' ...");

        Info("Getting deployment info from MyCP...");
        var deployment = await _myCpClient.DoAuthenticatedAsync(
            async client => await client.ApiV1InternalDeploymentsGetAsync(deploymentGuid)
        );

        // The target environment name comes from the deployment record itself, so unlike the
        // export handler there is no check against a name given by the caller.
        var tenantName = deployment.TenantName;
        var targetEnvironmentName = deployment.EnvironmentName;

        Info($"Environment '{targetEnvironmentName}' is linked to deployment '{deploymentGuid}'");

        Info("Tenant name (from MyCP): " + tenantName);

        Info("Searching for tenant " + tenantName + "...");

        var tenant = await _tenantFinder.GetTenantAsync(tenantName);

        Info("Found tenant " + tenantName + ":");
        Info($"Region: {tenant.Region}");
        Info($"Environment: {tenant.Environment}");

        var targetEnvironment = new SaasEnvironment(tenant, targetEnvironmentName);
        // Info is passed in as the importer's message callback so its messages join the same log;
        // dryRun is forwarded and the importer decides what to skip.
        await _environmentImporter.ImportEnvironmentAsync(
            request.DropzoneEnvironment,
            targetEnvironment,
            request.TransferOptions,
            Info,
            dryRun
        );

        return new()
        {
            DryRun = dryRun,
            Log = log,
        };
    }
}
