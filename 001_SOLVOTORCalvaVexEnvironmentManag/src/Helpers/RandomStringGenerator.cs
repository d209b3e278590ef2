/*
 * Random strings drawn from a given alphabet with the cryptographically secure generator.
 */
using System.Security.Cryptography;

namespace SOLVOTOR.CalvaVex.Environment.Management.Helpers;

internal static class RandomStringGenerator
{
    public static string GetRandomString(int length, string alphabet)
    {
        return RandomNumberGenerator.GetString(alphabet, length);
    }
}
