/*
 * Request to export a deployment's database for a named environment. The positional deployment id
 * and environment name are printed after the inherited dry-run flag in its text form.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.ExportFromDatabase;

public sealed record ExportFromDatabaseCommand(Guid DeploymentGuid, string EnvironmentName)
    : CommandBase<ExportFromDatabaseResult>;
