/*
 * Bundles what each migrator needs: a logger, the database connection string, the source to read
 * and the error reporter.
 */
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.ImportFromDataXml.Sources;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Reporting;
using Microsoft.Extensions.Logging;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Resources;

internal sealed record MigratorConfig(ILogger Logger, string SqlConnectionString, Source Source, ErrorReporter ErrorReporter);
