/*
 * The outcome of a check: whether it passed, and a message describing the result.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Azure;

public sealed record ValidationResult(bool Valid, string Message);
