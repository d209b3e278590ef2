/*
 * Runs one command type to its result, optionally reporting progress as strings.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Commands;

public interface ICommandHandler<in TRequest, TResult> where TRequest : ICommand<TResult>
{   
    public Task<TResult> ExecuteAsync(TRequest request, IProgress<string>? progress = null);
}
