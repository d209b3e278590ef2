/*
 * Holds everything needed to create one environment, as an immutable record set through init. The
 * batch handler fills most fields but leaves DeploymentGuid null and AllowRandomTenant and
 * DeferFrontDoorUpdate false, their defaults.
 *
 * Carries the inputs for creating an environment. A blank EnvironmentName gets a generated name, a
 * set TenantName skips automatic tenant selection, a null DeploymentGuid creates a new MyCP
 * deployment, and DeferFrontDoorUpdate skips only the Front Door step.
 */
using SOLVOTOR.CalvaVex.Environment.Management.Azure;

using SOLVOTOR.MyCP.SDK.Generated;

namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.CreateEnvironment;

/// <summary>
/// Region and Environment have no initializers, and the handler rejects null values for them before
/// any work starts.
/// </summary>
public sealed record CreateEnvironmentCommand : CommandBase<CreateEnvironmentResult>
{
    /// <summary>
    /// Region of the environment to be created
    /// </summary>
    public Region Region { get; init; }

    /// <summary>
    /// Environment type of the environment to be created
    /// </summary>
    public Environment Environment { get; init; }

    /// <summary>
    /// Name for the environment
    /// </summary>
    public string? EnvironmentName { get; init; }

    /// <summary>
    /// The subscription to relate the new environment to in MyCP
    /// </summary>
    public Guid SubscriptionGuid { get; init; }

    /// <summary>
    /// MyCP deployment to relate the new environment to
    /// </summary>
    public Guid? DeploymentGuid { get; init; }

    public bool EnableSoapApi { get; init; }

    /// <summary>
    /// If set, the given tenant is selected and no automatic selection is applied
    /// </summary>
    public string? TenantName { get; init; } = null;

    public DeploymentUseCase UseCase { get; init; }

    public DeploymentSector Sector { get; init; }

    /// <summary>
    /// Allow creation in two different tenants at the same time. This creates the possibility, that
    /// someone wants to create an environment in a tenant, while at the same time someone else is
    /// trying the same. This might be dangerous. So only allow it, if this is a known feature for
    /// the environment+region pair.
    /// </summary>
    public bool AllowRandomTenant { get; init; } = false;
    
    /// <summary>
    /// If set, the Front Door is not updated
    /// </summary>
    public bool DeferFrontDoorUpdate { get; init; }
}
