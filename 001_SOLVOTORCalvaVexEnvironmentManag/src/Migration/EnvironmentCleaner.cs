/*
 * Empties one environment of a tenant while keeping its users: the users' data.xml is read into
 * memory, the environment's whole file directory is deleted, the environment is cleaned from the
 * Postgres database, and the saved users file is written back, also when a deletion step fails.
 * The read must come before the delete, because afterwards the file is gone.
 */
using System;
using System.Threading.Tasks;
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;
using Microsoft.Extensions.Logging;

namespace SOLVOTOR.CalvaVex.Environment.Management.Migration
{

    public sealed class EnvironmentCleaner : IEnvironmentCleaner
    {
        private readonly IDataLocator dataLocator;
        private readonly ILoggerFactory loggerFactory;
        private readonly IPostgresLocator postgresLocator;

        public EnvironmentCleaner(IDataLocator dataLocator, ILoggerFactory loggerFactory, IPostgresLocator postgresLocator)
        {
            this.dataLocator = dataLocator;
            this.loggerFactory = loggerFactory;
            this.postgresLocator = postgresLocator;
        }

        public async Task CleanEnvironmentAsync(SaasEnvironment environment, Action<string> log = null, bool dryRun = false)
        {
            var (tenant, environmentName) = environment;

            var environmentDir = await dataLocator.GetEnvironmentDirectoryAsync(environment);

            log?.Invoke("Getting users...");
            var usersDataFile = environmentDir.GetFileReference("Resources/Users/data.xml");
            var usersDataXml = await XmlFileHelper.ReadXmlDocumentAsync(usersDataFile);

            // Times only the file and database deletion; it is stopped before the users are
            // restored.
            var deleteStopwatch = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                log?.Invoke("Deleting all data...");
                await CloudFileDeleter.DeleteDirectoryAsync(environmentDir, true, log, dryRun);
                log?.Invoke("Finished deleting data.");

                // The Cleaner is built even on a dry run, so the connection string lookup still
                // happens.
                var cleaner = new DBToolkit.Cleaner(await postgresLocator.GetPostgresAppConnectionStringAsync(tenant), loggerFactory.CreateLogger<DBToolkit.Cleaner>());
                if (!dryRun)
                    await cleaner.CleanEnvironmentAsync(environmentName);
                else
                    log?.Invoke("Skipping cleaning the environment from the DB for dry run");

                deleteStopwatch.Stop();
            }
            finally
            {
                log?.Invoke("Restoring users...");
                // Runs on dry runs too, and when a deletion step throws, writing the copy read
                // earlier back to the same path.
                await XmlFileHelper.SaveXmlDocumentAsync(usersDataXml, usersDataFile);
            }

            log?.Invoke(string.Join(System.Environment.NewLine,
                $"Finished cleaning '{environmentName}'!",
                $"Time spent deleting: {deleteStopwatch.Elapsed}!"));
        }
    }

}
