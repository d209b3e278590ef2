/*
 * Base record for command results, holding the dry-run flag and the collected log lines, with a
 * hand-built text form that derived results extend through PrintMembers.
 */
using System.Text;

namespace SOLVOTOR.CalvaVex.Environment.Management.Commands;

public abstract record ResultBase
{
    public bool DryRun { get; init; }
    public IList<string> Log { get; init; } = new List<string>();

    public override string ToString()
    {
        StringBuilder builder = new();

        builder.Append("ResultBase");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');

        builder.Append('}');
        return builder.ToString();
    }

    protected virtual bool PrintMembers(StringBuilder builder)
    {
        builder.Append("DryRun = ");
        builder.Append(DryRun.ToString());
        builder.Append(", Log = ");
        // Appending the list writes whatever its ToString returns, which for List<string> is the
        // type name rather than the lines.
        builder.Append(Log);
        return true;
    }
}
