/*
 * Base record for commands that carries the dry-run flag, which the record's text form prints
 * before the members of derived commands.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Commands;

public abstract record CommandBase<TResult> : ICommand<TResult>
{
    public bool DryRun { get; init; }
}
