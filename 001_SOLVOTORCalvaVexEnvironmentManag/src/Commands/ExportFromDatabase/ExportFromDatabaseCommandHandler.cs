/*
 * Exports an environment's database and stores it in that environment's cloud directory. It first
 * confirms the deployment is linked to the requested environment and resolves the tenant. It then
 * exports through the tenant's application connection string into a fresh temporary folder and
 * uploads the file as environment.cdb; a dry run exports but uploads nothing. Messages go to a
 * collected log, the logger and the optional progress sink, and the log is returned in the result.
 * The temporary folder is removed whether or not the export and upload succeed.
 */
using Microsoft.Extensions.Logging;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit;
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;
using SOLVOTOR.CalvaVex.Environment.Management.Migration;
using SOLVOTOR.MyCP.SDK;

namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.ExportFromDatabase;

public sealed class ExportFromDatabaseCommandHandler : ICommandHandler<
    ExportFromDatabaseCommand,
    ExportFromDatabaseResult>
{
    private readonly IDataLocator dataLocator;
    private readonly ILogger<ExportFromDatabaseCommandHandler> logger;
    private readonly IMyCpClient myCpClient;
    private readonly IPostgresLocator postgresLocator;
    private readonly ITenantFinder tenantFinder;

    public ExportFromDatabaseCommandHandler(
        IMyCpClient myCpClient,
        ITenantFinder tenantFinder,
        ILogger<ExportFromDatabaseCommandHandler> logger,
        IPostgresLocator postgresLocator,
        IDataLocator dataLocator
    )
    {
        this.myCpClient = myCpClient;
        this.tenantFinder = tenantFinder;
        this.logger = logger;
        this.postgresLocator = postgresLocator;
        this.dataLocator = dataLocator;
    }

    public async Task<ExportFromDatabaseResult> ExecuteAsync(
        ExportFromDatabaseCommand request,
        IProgress<string>? progress = null)
    {
        ArgumentValidation.ThrowIfNull(nameof(request), request);

        var deploymentGuid = request.DeploymentGuid;
        var dryRun = request.DryRun;

        var log = new List<string>();
        void Info(string message)
        {
            log.Add($"{DateTime.Now:s} {message}");
            logger.LogInformation(message);
            progress?.Report(message);
        }

        var environmentName = request.EnvironmentName;

        Info($"Exporting DB for '{deploymentGuid}' ({environmentName}) ...");

        Info("Getting deployment info from MyCP...");
        var deployment = await myCpClient.DoAuthenticatedAsync(
            async client => await client.ApiV1InternalDeploymentsGetAsync(deploymentGuid)
        );

        var tenantName = deployment.TenantName;

        // The names are compared exactly, including case, so "Prod" against "prod" throws before
        // anything is exported.
        if (deployment.EnvironmentName != environmentName)
            throw new($"Environment '{environmentName}' is not linked to deployment '{deploymentGuid}'");

        Info($"Environment '{environmentName}' is linked to deployment '{deploymentGuid}'");

        Info("Tenant name (from MyCP): " + tenantName);

        Info("Searching for tenant " + tenantName + "...");

        var tenant = await tenantFinder.GetTenantAsync(tenantName);

        Info("Found tenant " + tenantName + ":");
        Info($"Region: {tenant.Region}");
        Info($"Environment: {tenant.Environment}");

        var databaseExporter = new DatabaseCsvExporter(await postgresLocator.GetPostgresAppConnectionStringAsync(tenant));
        // The temporary folder is created only after all lookups succeed, so a failed lookup
        // leaves nothing to clean up.
        var tempDir = GetTemporaryDirectory();

        try
        {
            // The exporter gets the folder, the environment to filter by and the file name, and
            // returns the full path of the written file, which is uploaded unchanged.
            var exportFilePath = await databaseExporter.ExportAsync(tempDir, environmentName, Constants.DbExportFileName);
            Info($"DB export created at '{exportFilePath}'");

            Info("Uploading export file to environment directory...");
            var targetEnvironment = new SaasEnvironment(tenant, environmentName);
            var targetDir = await dataLocator.GetEnvironmentDirectoryAsync(targetEnvironment);

            // The fixed name environment.cdb is used in the target directory as well, so every
            // export for an environment targets the same file.
            var file = targetDir.GetFileReference(Constants.DbExportFileName);
            if (!dryRun) await file.UploadFromFileAsync(exportFilePath);

            Info($"Finished uploading to {file.Uri}");
        }
        finally
        {
            // The recursive delete also removes the export file; it runs even when the export or
            // upload throws.
            Directory.Delete(tempDir, recursive: true);
        }

        return new()
        {
            DryRun = dryRun,
            Log = log,
        };
    }

    /// <summary>
    /// Path.GetRandomFileName gives each call its own folder under the system temp path, so
    /// concurrent exports do not share files.
    /// </summary>
    private static string GetTemporaryDirectory()
    {
        var tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(tempDirectory);
        return tempDirectory;
    }
}
