/*
 * Base record for command results, holding the dry-run flag and the collected log lines. The
 * record's text form prints the log list's type name rather than the lines.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Commands;

public abstract record ResultBase
{
    public bool DryRun { get; init; }
    public IList<string> Log { get; init; } = new List<string>();
}
