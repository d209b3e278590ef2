/*
 * Base record for commands that carries the dry-run flag and builds the record's text form by
 * hand, so derived commands can add their own members through PrintMembers.
 */
using System.Text;

namespace SOLVOTOR.CalvaVex.Environment.Management.Commands;

public abstract record CommandBase<TResult> : ICommand<TResult>
{
    public bool DryRun { get; init; }

    public override string ToString()
    {
        StringBuilder builder = new();

        builder.Append("CommandBase");
        builder.Append(" { ");
        // A true return means members were written, so a space goes before the closing brace,
        // giving "CommandBase { DryRun = False }".
        if (PrintMembers(builder))
            builder.Append(' ');
        
        builder.Append('}');
        return builder.ToString();
    }

    protected virtual bool PrintMembers(StringBuilder builder)
    {
        builder.Append("DryRun = ");
        builder.Append(DryRun.ToString());
        return true;
    }
}
