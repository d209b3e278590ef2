/*
 * The public surface of MyCpClient, so that callers can take the MyCP client as a dependency.
 */
using SOLVOTOR.MyCP.SDK.Generated;

namespace SOLVOTOR.MyCP.SDK;

public interface IMyCpClient
{
    /// <summary>
    /// The url has the shape of BackofficeController_TokenRequest.Url and the string result that of
    /// BackofficeController_TokenResult.Token.
    /// </summary>
    Task<string> GenerateBotoxTokenAsync(string url);

    Task<ICollection<DeploymentsController_DeploymentSummary>> GetDeploymentsForSubscriptionAsync(Guid subscriptionGuid);

    Task<SubscriptionsController_SubscriptionSummary> GetSubscriptionAsync(Guid subscriptionGuid);

    Task<LicensesController_LicenseSummary> GetLicenseAsync(Guid licenseGuid);

    Task<DeploymentsController_DeploymentSummary> GetDeploymentAsync(Guid deploymentGuid);

    Task<InternalDeploymentsController_DeploymentDto> GetInternalDeploymentAsync(Guid deploymentGuid);

    /// <summary>
    /// The parameters are the fields of DeploymentsController_CreateModel, and the Guid result has
    /// the type that ApiV1DeploymentsPutAsync returns.
    /// </summary>
    Task<Guid> CreateDeploymentAsync(Guid subscriptionGuid, DeploymentType deploymentType, string notesSolvotorOnly,
        DeploymentUseCase useCase, DeploymentSector sector);

    Task<ICollection<InternalServersController_ServerDto>> GetActiveServersAsync();

    Task<string> GetTenantNameForDeploymentAsync(Guid deploymentGuid);

    /// <summary>
    /// The callbacks take the generated Client, so through them a caller can use any of its Api
    /// methods, not only those wrapped here.
    /// </summary>
    Task DoAuthenticatedAsync(Func<Client, Task> authenticatedAction);

    Task<T?> DoAuthenticatedAsync<T>(Func<Client, Task<T?>> authenticatedFunction);

    Task AuthenticateAsync();
}
