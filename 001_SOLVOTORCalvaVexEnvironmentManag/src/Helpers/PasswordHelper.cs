/*
 * Generates admin passwords: 16 characters from the secure generator, with at least one lowercase
 * letter, one uppercase letter, one digit and one symbol, in random order.
 */
using System.Security.Cryptography;

namespace SOLVOTOR.CalvaVex.Environment.Management.Helpers;

internal static class PasswordHelper
{
    private const int Length = 16;
    private static readonly string[] CharacterGroups = { "abcdefghijkmnopqrstuvwxyz", "ABCDEFGHJKLMNPQRSTUVWXYZ", "23456789", "!#$%&*+-=?@_" };

    public static string GeneratePassword()
    {
        var password = string.Concat(CharacterGroups.Select(group => RandomStringGenerator.GetRandomString(1, group)))
                       + RandomStringGenerator.GetRandomString(Length - CharacterGroups.Length, string.Concat(CharacterGroups));

        var characters = password.ToCharArray();
        RandomNumberGenerator.Shuffle(characters.AsSpan());
        return new string(characters);
    }
}
