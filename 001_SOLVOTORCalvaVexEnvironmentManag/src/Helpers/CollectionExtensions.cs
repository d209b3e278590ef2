/*
 * Picks a random element from a list using one shared Random instance; an empty list throws.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Helpers;

internal static class CollectionExtensions
{
    private static readonly Random random = new Random();

    public static T Random<T>(this IReadOnlyList<T> collection)
    {
        return collection[random.Next(collection.Count)];
    }
}
