/*
 * Guards that throw ArgumentNullException for a null argument, or for a null or empty string. The
 * extension forms return the argument, so a check can sit inside an assignment. ValidatedNotNull
 * marks the parameter that is checked.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Helpers;

public static class ArgumentValidation
{
    public static void ThrowIfNull<T>([ValidatedNotNull] T argument)
        where T : class
    {
        // With no name supplied, the exception reports the literal parameter name "argument".
        ThrowIfNull<T>("argument", argument);
    }

    public static void ThrowIfNull<T>(string name, [ValidatedNotNull] T argument)
        where T : class
    {
        if (argument is null)
        {
            throw new ArgumentNullException(name);
        }
    }

    public static T ValidatedNotNull<T>([ValidatedNotNull] this T argument, string name)
        where T : class
    {
        ThrowIfNull(name, argument);

        return argument;
    }

    public static string ValidatedNotNullOrEmpty([ValidatedNotNull] this string argument, string name)
    {
        ThrowIfNullOrEmpty(name, argument);

        return argument;
    }

    public static void ThrowIfNullOrEmpty([ValidatedNotNull] string argument)
    {
        ThrowIfNullOrEmpty("argument", argument);
    }

    public static void ThrowIfNullOrEmpty(string name, [ValidatedNotNull] string argument)
    {
        if (string.IsNullOrEmpty(argument))
        {
            // An empty string also raises ArgumentNullException, not ArgumentException.
            throw new ArgumentNullException(name);
        }
    }
}

[AttributeUsage(AttributeTargets.Parameter)]
internal sealed class ValidatedNotNullAttribute : Attribute
{
}
