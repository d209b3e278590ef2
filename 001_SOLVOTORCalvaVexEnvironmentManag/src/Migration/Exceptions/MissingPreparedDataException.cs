/*
 * Import failure for prepared data that is expected but absent. It adds no state to
 * ImportException, and its parameterless constructor keeps the base default message.
 */
using System.Runtime.Serialization;

namespace SOLVOTOR.CalvaVex.Environment.Management.Migration.Exceptions;

public sealed class MissingPreparedDataException : ImportException
{
    public MissingPreparedDataException()
    {
    }

    public MissingPreparedDataException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    public MissingPreparedDataException(string message) : base(message)
    {
    }

    public MissingPreparedDataException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Builds the message from the data name; for example, "users" gives "Missing prepared data:
    /// users".
    /// </summary>
    internal static MissingPreparedDataException Create(string dataName)
    {
        return new MissingPreparedDataException($"Missing prepared data: {dataName}");
    }
}
