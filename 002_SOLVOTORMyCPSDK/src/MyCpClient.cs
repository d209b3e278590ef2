/*
 * Wraps a generated portal API client so that every call is sent with a valid bearer token. Each
 * public query or command passes a lambda to DoAuthenticatedAsync, which first calls
 * AuthenticateAsync and then runs the lambda against the shared generated client.
 * AuthenticateAsync logs in again only when no login has happened yet or the last one is 45
 * minutes old or older. After a login, the token is stored as the default Authorization header of
 * the HttpClient that the generated client sends through.
 */
using System.Net.Http.Headers;
using SOLVOTOR.MyCP.SDK.Exceptions;
using SOLVOTOR.MyCP.SDK.Generated;
using Microsoft.Extensions.Options;

namespace SOLVOTOR.MyCP.SDK;

/// <summary>
/// Main client class for interaction with MyCP.
/// </summary>
public sealed class MyCpClient : IMyCpClient
{
    /// <summary>
    /// Built over _httpClient, so the bearer header set on that HttpClient applies to every request
    /// this client makes.
    /// </summary>
    private readonly Client _client;

    private readonly MyCpOptions _options;

    private readonly HttpClient _httpClient = new();

    /// <summary>
    /// Stays null until the first successful login, which forces authentication on the first call.
    /// </summary>
    private DateTimeOffset? _authTime;

    private static readonly TimeSpan AuthValidityTime = TimeSpan.FromMinutes(45);

    /// <summary>
    /// Constructor for MyCpClient.
    /// </summary>
    public MyCpClient(IOptions<MyCpOptions> options)
    {
        _options = options.Value;

        // Trailing slashes are removed, so a base URL configured with or without a final slash
        // reaches the generated client in the same form.
        _client = new Client(_options.BaseUrl.TrimEnd('/'), _httpClient);
    }

    /// <summary>
    /// Creates a new backoffice area token
    /// </summary>
    /// <param name="url">Site URL where SPA MyCP is initialized</param>
    public Task<string> GenerateBotoxTokenAsync(string url)
    {
        // Only the Token field of the response is returned to the caller.
        return DoAuthenticatedAsync(async client =>
            (await client.ApiV1BackofficeGenerateAsync(new BackofficeController_TokenRequest { Url = url })).Token);
    }

    public Task<ICollection<DeploymentsController_DeploymentSummary>> GetDeploymentsForSubscriptionAsync(Guid subscriptionGuid)
    {
        return DoAuthenticatedAsync(async client =>
            await client.ApiV1DeploymentsForsubscriptionAsync(subscriptionGuid));
    }

    public Task<SubscriptionsController_SubscriptionSummary> GetSubscriptionAsync(Guid subscriptionGuid)
    {
        return DoAuthenticatedAsync(async client =>
            await client.ApiV1SubscriptionsGetAsync(subscriptionGuid));
    }

    public Task<LicensesController_LicenseSummary> GetLicenseAsync(Guid licenseGuid)
    {
        return DoAuthenticatedAsync(async client =>
            await client.ApiV1LicensesGetAsync(licenseGuid));
    }

    public Task<DeploymentsController_DeploymentSummary> GetDeploymentAsync(Guid deploymentGuid)
    {
        return DoAuthenticatedAsync(async client =>
            await client.ApiV1DeploymentsGetAsync(deploymentGuid));
    }

    public Task<InternalDeploymentsController_DeploymentDto> GetInternalDeploymentAsync(Guid deploymentGuid)
    {
        return DoAuthenticatedAsync(async client =>
            await client.ApiV1InternalDeploymentsGetAsync(deploymentGuid));
    }

    public Task<Guid> CreateDeploymentAsync(Guid subscriptionGuid, DeploymentType deploymentType, string notesSolvotorOnly,
        DeploymentUseCase useCase, DeploymentSector sector)
    {
        return DoAuthenticatedAsync(async client =>
            await client.ApiV1DeploymentsPutAsync(new DeploymentsController_CreateModel
            {
                SubscriptionGuid = subscriptionGuid,
                DeploymentType = deploymentType,
                NotesSolvotorOnly = notesSolvotorOnly,
                UseCase = useCase,
                Sector = sector,
            }));
    }

    public Task<ICollection<InternalServersController_ServerDto>> GetActiveServersAsync()
    {
        return DoAuthenticatedAsync(async client =>
            await client.ApiV1InternalServersActiveAsync());
    }

    public Task<string> GetTenantNameForDeploymentAsync(Guid deploymentGuid)
    {
        // Sends the same request as GetInternalDeploymentAsync but returns only the TenantName
        // field.
        return DoAuthenticatedAsync(async client =>
            (await client.ApiV1InternalDeploymentsGetAsync(deploymentGuid)).TenantName);
    }

    public async Task DoAuthenticatedAsync(Func<Client, Task> authenticatedAction)
    {
        // Adapts the void action to the generic overload by returning a placeholder true, so the
        // authentication logic lives in one place.
        await DoAuthenticatedAsync(async client =>
        {
            await authenticatedAction(client);
            return true;
        });
    }

    public async Task<T?> DoAuthenticatedAsync<T>(Func<Client, Task<T?>> authenticatedFunction)
    {
        // Must finish before the call so that the Authorization header is already set on the
        // shared HttpClient.
        await AuthenticateAsync();
        return await authenticatedFunction(_client);
    }

    public Task AuthenticateAsync()
    {
        // For example, with a login at 10:00, calls made before 10:45 reuse the token, and a call
        // at 10:45 or later logs in again.
        if (_authTime.HasValue && DateTimeOffset.Now < _authTime.Value + AuthValidityTime)
        {
            return Task.CompletedTask;
        }

        return RefreshAuthenticationTokenAsync();
    }

    private async Task RefreshAuthenticationTokenAsync()
    {
        // Credentials are checked before any request is sent, so missing configuration fails
        // without a network call.
        if (string.IsNullOrWhiteSpace(_options.Username))
        {
            throw new MyCpAuthenticationException("No username is set.");
        }

        if (string.IsNullOrWhiteSpace(_options.Password))
        {
            throw new MyCpAuthenticationException("No password is set.");
        }

        var result = await _client.ApiV1AuthLoginAsync(new LoginModel
        {
            Username = _options.Username,
            Password = _options.Password
        });

        // Set only after the login call returns; if login throws, _authTime keeps its old value
        // and the next call tries again.
        _authTime = DateTimeOffset.Now;
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", result.Token);
    }
}
