/*
 * Exception for failed Azure API calls. Besides the message it can carry the raw response body,
 * which ResponseHandler fills in before throwing.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Azure.Exceptions;

public sealed class AzureApiException : Exception
{
    public AzureApiException() { }

    public AzureApiException(string message) : base(message) { }

    public AzureApiException(string message, Exception innerException) : base(message, innerException) { }

    public AzureApiException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
    }

    /// <summary>
    /// Null unless set.
    /// </summary>
    public string? AzureResponse { get; set; }
}
