/*
 * Describes a request to import environment data into a deployment: the target deployment id, the
 * dropzone environment to read from, the transfer options and the inherited dry-run flag. All
 * three own members are required at initialization, and the text form prints the base members
 * first.
 */
using System.Text;

using SOLVOTOR.CalvaVex.Environment.Management.Migration;

namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.ImportEnvironment;

public sealed record ImportEnvironmentCommand : CommandBase<ImportEnvironmentResult>
{
    public required Guid DeploymentGuid { get; init; }
    public required DropzoneEnvironment DropzoneEnvironment { get; init; }
    public required TransferOptions TransferOptions { get; init; }

    public override string ToString()
    {
        StringBuilder builder = new();

        builder.Append("ImportEnvironmentCommand");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');

        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        // The base always returns true, so the comma is always written, giving
        // "ImportEnvironmentCommand { DryRun = False, DeploymentGuid = ..., DropzoneEnvironment =
        // ..., TransferOptions = ... }".
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("DeploymentGuid = ");
        builder.Append(DeploymentGuid.ToString());
        builder.Append(", DropzoneEnvironment = ");
        builder.Append(DropzoneEnvironment);
        builder.Append(", TransferOptions = ");
        builder.Append(TransferOptions);
        return true;
    }
}
