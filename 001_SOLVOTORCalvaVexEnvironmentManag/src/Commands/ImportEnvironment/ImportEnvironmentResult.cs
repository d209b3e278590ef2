/*
 * Result record for an environment import that adds no members; its text form only changes the
 * type name, giving "ImportEnvironmentResult { DryRun = True, Log = ... }".
 */
using System.Text;

namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.ImportEnvironment;

public sealed record ImportEnvironmentResult : ResultBase
{
    public override string ToString()
    {
        StringBuilder builder = new();

        builder.Append("ImportEnvironmentResult");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');

        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        return base.PrintMembers(builder);
    }
}
