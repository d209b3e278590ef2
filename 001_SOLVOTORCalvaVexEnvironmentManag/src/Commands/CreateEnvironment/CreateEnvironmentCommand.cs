/*
 * Holds everything needed to create one environment, as an immutable record set through init. The
 * batch handler fills most fields but leaves DeploymentGuid null and AllowRandomTenant and
 * DeferFrontDoorUpdate false, their defaults.
 */
using SOLVOTOR.CalvaVex.Environment.Management.Azure;

using SOLVOTOR.MyCP.SDK.Generated;

namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.CreateEnvironment;

public sealed record CreateEnvironmentCommand : CommandBase<CreateEnvironmentResult>
{
    public Region Region { get; init; }

    public Environment Environment { get; init; }

    public string EnvironmentName { get; init; }

    public Guid SubscriptionGuid { get; init; }

    public Guid? DeploymentGuid { get; init; }

    public bool EnableSoapApi { get; init; }

    public string? TenantName { get; init; }

    public DeploymentUseCase UseCase { get; init; }

    public DeploymentSector Sector { get; init; }

    public bool AllowRandomTenant { get; init; }

    public bool DeferFrontDoorUpdate { get; init; }
}
