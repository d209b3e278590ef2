/*
 * Request to export a deployment's database for a named environment. The positional deployment id
 * and environment name are printed after the inherited dry-run flag in its text form.
 */
using System.Text;

namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.ExportFromDatabase;

public sealed record ExportFromDatabaseCommand(Guid DeploymentGuid, string EnvironmentName)
    : CommandBase<ExportFromDatabaseResult>
{
    public override string ToString()
    {
        StringBuilder builder = new();

        builder.Append("ExportFromDatabaseCommand");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');

        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("DeploymentGuid = ");
        builder.Append(DeploymentGuid.ToString());
        builder.Append(", EnvironmentName = ");
        // The name is appended as given; a null name appends nothing, leaving "EnvironmentName = "
        // with no value.
        builder.Append(EnvironmentName);
        return true;
    }
}
