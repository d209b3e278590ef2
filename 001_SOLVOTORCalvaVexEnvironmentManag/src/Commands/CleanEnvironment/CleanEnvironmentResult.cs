namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.CleanEnvironment;

/// <summary>
///     Result of environment cleaner
/// </summary>
public sealed record CleanEnvironmentResult : ResultBase
{
}
