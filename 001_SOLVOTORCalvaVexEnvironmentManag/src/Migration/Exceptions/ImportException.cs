/*
 * Base exception for failures while importing environment data. The parameterless constructor
 * supplies a default message, and the other constructors pass a message, an inner exception or
 * serialization data to Exception.
 */
using System.Runtime.Serialization;

namespace SOLVOTOR.CalvaVex.Environment.Management.Migration.Exceptions;

public class ImportException : Exception
{
    private const string DefaultMessage = "Something went wrong while importing environment data";

    public ImportException() : base(DefaultMessage)
    {
    }

    public ImportException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    public ImportException(string message) : base(message)
    {
    }

    public ImportException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
