/*
 * Settings for creating environments for one subscription: region, tenant and environment name,
 * the CreateProduction and CreateSandbox flags, deployment use case and sector, and a SOAP API
 * flag.
 */
using SOLVOTOR.MyCP.SDK.Generated;


namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.CreateEnvironments;

public sealed record CreateEnvironmentsCommand : CommandBase<CreateEnvironmentsResult>
{
    public Region Region { get; init; }
    public bool CreateProduction { get; init; }
    public bool CreateSandbox { get; init; }
    public string EnvironmentName { get; init; }
    public string TenantName { get; init; }
    public DeploymentUseCase UseCase { get; init; }
    public DeploymentSector Sector { get; init; }
    public Guid SubscriptionGuid { get; init; }
    public bool EnableSoapApi { get; init; }
}
