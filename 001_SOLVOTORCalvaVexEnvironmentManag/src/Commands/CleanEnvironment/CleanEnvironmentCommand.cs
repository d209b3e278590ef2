/*
 * Names an existing environment together with the MyCP deployment that it must be linked to for
 * the clean handler.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.CleanEnvironment;

public sealed record CleanEnvironmentCommand(Guid DeploymentGuid, string EnvironmentName) : CommandBase<CleanEnvironmentResult>
{
    /// <summary>
    /// GUID of a MyCP deployment
    /// </summary>
    public Guid DeploymentGuid { get; init; } = DeploymentGuid;

    /// <summary>
    /// Name of the environment
    /// </summary>
    public string EnvironmentName { get; init; } = EnvironmentName;
}
