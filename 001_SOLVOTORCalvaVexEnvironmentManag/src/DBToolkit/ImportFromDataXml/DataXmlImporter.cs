/*
 * Imports data.xml content from one source into PostgreSQL by running a fixed chain of migrators.
 * All migrators share one config, which holds a logger, the connection string, the source and an
 * error reporter tied to the given file. The migrators run one after another: documents, assets,
 * fonts, then templates. Each one runs either for real or as a dry run, depending on the flag.
 */
using Microsoft.Extensions.Logging;

using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.ImportFromDataXml.Sources;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Resources;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Resources.Abstraction;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Reporting;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.ImportFromDataXml
{
    public sealed class DataXmlImporter
    {
        private readonly ILogger<DataXmlImporter> logger;
        private readonly ILoggerFactory loggerFactory;

        public DataXmlImporter(ILogger<DataXmlImporter> logger, ILoggerFactory loggerFactory)
        {
            this.logger = logger;
            this.loggerFactory = loggerFactory;
        }

        public async Task ExecuteAsync(string sqlConnectionString, Source source, FileInfo errorFile, bool dryRun)
        {
            logger.LogInformation("Starting data.xml import from '{Source}'...", source.TenantName);

            if (dryRun)
                logger.LogInformation("Executing dry run (skip writing)");

            // A single reporter is shared, so errors from every migrator end up in the same file.
            ErrorReporter errorReporter = new(errorFile);
            MigratorConfig config = new(loggerFactory.CreateLogger("Migrator"), sqlConnectionString, source, errorReporter);

            // Array order is execution order; each migrator is awaited before the next starts, so
            // an exception in one stops all the later ones.
            IMigrator[] migrators =
            [
                new DocumentsMigrator(config),
                new AssetsMigrator(config),
                new FontsMigrator(config),
                new TemplatesMigrator(config)
            ];

            foreach (IMigrator migrator in migrators)
            {
                logger.LogInformation("Starting {MigratorName}", migrator.GetType().Name);

                if (dryRun)
                    await migrator.ExecuteDryRun();
                else
                    await migrator.Execute();
            }

            logger.LogInformation("Finished import from data.xml");
        }
    }
}
