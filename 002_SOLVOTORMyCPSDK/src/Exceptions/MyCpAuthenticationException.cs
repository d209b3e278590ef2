/*
 * Thrown when the client cannot log in to MyCP, for example because no credentials are configured.
 */
namespace SOLVOTOR.MyCP.SDK.Exceptions;

public sealed class MyCpAuthenticationException : Exception
{
    public MyCpAuthenticationException(string message) : base(message)
    {
    }
}
