/*
 * Describes a request to import environment data into a deployment: the target deployment id, the
 * dropzone environment to read from, the transfer options and the inherited dry-run flag. All
 * three own members are required at initialization, and the text form prints the base members
 * first.
 */
using SOLVOTOR.CalvaVex.Environment.Management.Migration;

namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.ImportEnvironment;

public sealed record ImportEnvironmentCommand : CommandBase<ImportEnvironmentResult>
{
    public required Guid DeploymentGuid { get; init; }
    public required DropzoneEnvironment DropzoneEnvironment { get; init; }
    public required TransferOptions TransferOptions { get; init; }
}
