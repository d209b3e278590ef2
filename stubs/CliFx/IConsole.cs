/*
 * Stand-in for the CliFx package (not served here): only the console abstraction that the export
 * code writes to, and one console a caller can hand in.
 */
namespace CliFx.Infrastructure;

public interface IConsole
{
    TextWriter Output { get; }
}

/// <summary>
/// Writes to the given writer, or to the process's standard output.
/// </summary>
public sealed class SystemConsole : IConsole
{
    public SystemConsole(TextWriter? output = null)
    {
        Output = output ?? Console.Out;
    }

    public TextWriter Output { get; }
}
