/*
 * Awaits a set of tasks while reporting progress: the callback gets the tasks after every interval
 * that passes before all of them are done.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Helpers;

internal static class TaskHelper
{
    public static async Task WhenAllWithProgress(this IReadOnlyCollection<Task> tasks, Action<IReadOnlyCollection<Task>> progress, TimeSpan interval)
    {
        var allTasks = Task.WhenAll(tasks);
        while (await Task.WhenAny(allTasks, Task.Delay(interval)) != allTasks)
        {
            progress(tasks);
        }

        // Rethrows the first failure, if any.
        await allTasks;
    }
}
