/*
 * Imports an environment from a drop zone into a tenant's environment by handing the source,
 * destination, options and locators to a new Import and running it once. When no options are
 * given, it takes TransferOptions' defaults: a service-side copy of all cache data and all private
 * data except history, keeping the admin credentials.
 */
using System;
using System.Threading.Tasks;
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;
using Microsoft.Extensions.Logging;

namespace SOLVOTOR.CalvaVex.Environment.Management.Migration
{
    public sealed class EnvironmentImporter : IEnvironmentImporter
    {
        private readonly IDataLocator dataLocator;
        private readonly IPostgresLocator postgresLocator;
        private readonly ILoggerFactory loggerFactory;

        public EnvironmentImporter(IDataLocator dataLocator, IPostgresLocator postgresLocator, ILoggerFactory loggerFactory)
        {
            this.dataLocator = dataLocator;
            this.postgresLocator = postgresLocator;
            this.loggerFactory = loggerFactory;
        }

        public async Task ImportEnvironmentAsync(DropzoneEnvironment source,
            SaasEnvironment destination,
            TransferOptions transferOptions = null,
            Action<string> log = null,
            bool dryRun = false)
        {
            ArgumentValidation.ThrowIfNull(nameof(source), source);
            ArgumentValidation.ThrowIfNull(nameof(destination), destination);

            transferOptions ??= new TransferOptions();

            // A new Import is built for every call, so no state carries over between imports;
            // dryRun and log are passed through unchanged.
            var import = new Import(source, destination, transferOptions, log,
                dryRun,
                dataLocator, postgresLocator, loggerFactory);

            await import.ExecuteAsync();
        }
    }
}
