/*
 * Runs a migration either for real or as a dry run. These are separate methods, so callers choose
 * the mode by which method they call.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Resources.Abstraction;

internal interface IMigrator
{
    /// <summary>
    /// Executes the migration of the given resources (with hierarchy if required)
    /// </summary>
    Task Execute();

    /// <summary>
    /// Performs a "dry run" of the execution, displays the output, but doesn't actually write to disk.
    /// </summary>
    Task ExecuteDryRun();
}
