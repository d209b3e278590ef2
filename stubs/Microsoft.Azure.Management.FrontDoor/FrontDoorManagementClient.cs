/*
 * Stand-in for the Microsoft.Azure.Management.FrontDoor package (not served here): the operations
 * that AzureClient calls, each one REST request to the Front Door resource provider of the Azure
 * management endpoint, signed by the credentials the client is built with.
 */
using Microsoft.Azure.Management.FrontDoor.Models;
using Microsoft.Azure.Management.Internal;
using Microsoft.Rest;
using Microsoft.Rest.Azure;

namespace Microsoft.Azure.Management.FrontDoor;

public class FrontDoorManagementClient : ServiceClient<FrontDoorManagementClient>
{
    internal const string ApiVersion = "2020-05-01";
    internal const string PolicyApiVersion = "2020-11-01";

    /// <summary>
    /// Null credentials are stored here without a check; the package's client throws
    /// ArgumentNullException for them.
    /// </summary>
    public FrontDoorManagementClient(ServiceClientCredentials credentials)
    {
        Credentials = credentials;
        FrontDoors = new FrontDoorsOperations(this);
        Policies = new PoliciesOperations(this);
        FrontendEndpoints = new FrontendEndpointsOperations(this);
    }

    public ServiceClientCredentials Credentials { get; }

    /// <summary>
    /// Nothing here checks SubscriptionId, so a null one leaves an empty path segment; the
    /// package's operations throw a ValidationException when it is null.
    /// </summary>
    public string? SubscriptionId { get; set; }

    public FrontDoorsOperations FrontDoors { get; }

    public PoliciesOperations Policies { get; }

    public FrontendEndpointsOperations FrontendEndpoints { get; }

    internal string FrontDoorPath(string resourceGroupName, string frontDoorName) =>
        $"subscriptions/{SubscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Network/frontDoors/{frontDoorName}";

    internal Task<AzureOperationResponse<T>> SendAsync<T>(HttpMethod method, string path, object? body = null, string apiVersion = ApiVersion) =>
        AzureManagementRequest.SendAsync<T>(HttpClient, Credentials, method, path, apiVersion, body, CancellationToken.None);

    internal Task<AzureOperationResponse<IPage<T>>> ListAsync<T>(string path, string apiVersion = ApiVersion) =>
        AzureManagementRequest.SendPageAsync<T>(HttpClient, Credentials, HttpMethod.Get, path, apiVersion, CancellationToken.None);
}

public class FrontDoorsOperations
{
    private readonly FrontDoorManagementClient _client;

    internal FrontDoorsOperations(FrontDoorManagementClient client) => _client = client;

    public Task<AzureOperationResponse<IPage<FrontDoorModel>>> ListWithHttpMessagesAsync() =>
        _client.ListAsync<FrontDoorModel>(
            $"subscriptions/{_client.SubscriptionId}/providers/Microsoft.Network/frontDoors");

    /// <summary>
    /// Null resourceGroupName, frontDoorName or frontDoorParameters go straight into the path and
    /// body here, where the package throws a ValidationException before any request.
    /// </summary>
    public Task<AzureOperationResponse<FrontDoorModel>> CreateOrUpdateWithHttpMessagesAsync(string resourceGroupName, string frontDoorName, FrontDoorModel frontDoorParameters) =>
        _client.SendAsync<FrontDoorModel>(HttpMethod.Put, _client.FrontDoorPath(resourceGroupName, frontDoorName), frontDoorParameters);

    public Task<AzureOperationResponse<ValidateCustomDomainOutput>> ValidateCustomDomainWithHttpMessagesAsync(string resourceGroupName, string frontDoorName, ValidateCustomDomainInput customDomainProperties) =>
        _client.SendAsync<ValidateCustomDomainOutput>(HttpMethod.Post,
            _client.FrontDoorPath(resourceGroupName, frontDoorName) + "/validateCustomDomain", customDomainProperties);
}

public class PoliciesOperations
{
    private readonly FrontDoorManagementClient _client;

    internal PoliciesOperations(FrontDoorManagementClient client) => _client = client;

    public Task<AzureOperationResponse<IPage<WebApplicationFirewallPolicy>>> ListWithHttpMessagesAsync(string resourceGroupName) =>
        _client.ListAsync<WebApplicationFirewallPolicy>(
            $"subscriptions/{_client.SubscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Network/FrontDoorWebApplicationFirewallPolicies",
            apiVersion: FrontDoorManagementClient.PolicyApiVersion);
}

public class FrontendEndpointsOperations
{
    private readonly FrontDoorManagementClient _client;

    internal FrontendEndpointsOperations(FrontDoorManagementClient client) => _client = client;

    public Task<AzureOperationResponse> EnableHttpsWithHttpMessagesAsync(string resourceGroupName, string frontDoorName, string frontendEndpointName, CustomHttpsConfiguration customHttpsConfiguration) =>
        AzureManagementRequest.SendAsync(_client.HttpClient, _client.Credentials, HttpMethod.Post,
            _client.FrontDoorPath(resourceGroupName, frontDoorName) + $"/frontendEndpoints/{frontendEndpointName}/enableHttps",
            FrontDoorManagementClient.ApiVersion, customHttpsConfiguration, CancellationToken.None);
}
