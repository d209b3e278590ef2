/*
 * Marks a command whose handler produces a TResult.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Commands;

public interface ICommand<TResult>
{
}
