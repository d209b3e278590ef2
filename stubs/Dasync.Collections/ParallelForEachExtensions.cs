/*
 * Stand-in for the Dasync.Collections package (not served here): only ParallelForEachAsync, handed
 * on to .NET's Parallel.ForEachAsync. Items are taken from the sequence as they come, so a
 * blocking, consuming sequence works too.
 */
namespace Dasync.Collections;

public static class ParallelForEachExtensions
{
    public static Task ParallelForEachAsync<T>(this IEnumerable<T> collection, Func<T, Task> asyncItemAction, int maxDegreeOfParallelism)
    {
        var options = new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism };
        return Parallel.ForEachAsync(collection, options, async (item, _) => await asyncItemAction(item));
    }
}
