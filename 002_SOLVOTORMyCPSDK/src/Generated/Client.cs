/*
 * REST client of the MyCP portal API, in the shape of a generated client: one method per
 * operation, named after its route (ApiV1DeploymentsPutAsync sends PUT api/v1/deployments). Bodies
 * are JSON with camel-case names and enums by name; a non-success status throws.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SOLVOTOR.MyCP.SDK.Generated;

public partial class Client
{
    /// <summary>
    /// Web defaults give camel-case names, case-insensitive property matching on read and numbers
    /// accepted from JSON strings; the enum converter writes DeploymentType.Paid as "Paid" and on
    /// read takes a name or a number, with an unknown name throwing JsonException.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _baseUrl;
    /// <summary>
    /// Used for every call and never disposed here, so the caller owns its lifetime; SendAsync sets
    /// no headers, so any Authorization header has to come from this HttpClient.
    /// </summary>
    private readonly HttpClient _httpClient;

    public Client(string baseUrl, HttpClient httpClient)
    {
        _baseUrl = baseUrl;
        _httpClient = httpClient;
    }

    public Task<AuthController_LoginResult> ApiV1AuthLoginAsync(LoginModel body) =>
        SendAsync<AuthController_LoginResult>(HttpMethod.Post, "api/v1/auth/login", body);

    public Task<BackofficeController_TokenResult> ApiV1BackofficeGenerateAsync(BackofficeController_TokenRequest body) =>
        SendAsync<BackofficeController_TokenResult>(HttpMethod.Post, "api/v1/backoffice/generate", body);

    /// <summary>
    /// The GUID goes into the path in its default 36-character hyphenated form.
    /// </summary>
    public Task<ICollection<DeploymentsController_DeploymentSummary>> ApiV1DeploymentsForsubscriptionAsync(Guid subscriptionGuid) =>
        SendAsync<ICollection<DeploymentsController_DeploymentSummary>>(HttpMethod.Get, $"api/v1/deployments/forsubscription/{subscriptionGuid}");

    public Task<DeploymentsController_DeploymentSummary> ApiV1DeploymentsGetAsync(Guid deploymentGuid) =>
        SendAsync<DeploymentsController_DeploymentSummary>(HttpMethod.Get, $"api/v1/deployments/{deploymentGuid}");

    /// <summary>
    /// The answer must be a JSON string holding a GUID, which is read into Guid; any other body
    /// throws JsonException.
    /// </summary>
    public Task<Guid> ApiV1DeploymentsPutAsync(DeploymentsController_CreateModel body) =>
        SendAsync<Guid>(HttpMethod.Put, "api/v1/deployments", body);

    public Task<SubscriptionsController_SubscriptionSummary> ApiV1SubscriptionsGetAsync(Guid subscriptionGuid) =>
        SendAsync<SubscriptionsController_SubscriptionSummary>(HttpMethod.Get, $"api/v1/subscriptions/{subscriptionGuid}");

    public Task<LicensesController_LicenseSummary> ApiV1LicensesGetAsync(Guid licenseGuid) =>
        SendAsync<LicensesController_LicenseSummary>(HttpMethod.Get, $"api/v1/licenses/{licenseGuid}");

    public Task<InternalDeploymentsController_DeploymentDto> ApiV1InternalDeploymentsGetAsync(Guid deploymentGuid) =>
        SendAsync<InternalDeploymentsController_DeploymentDto>(HttpMethod.Get, $"api/v1/internal/deployments/{deploymentGuid}");

    public Task<ICollection<InternalServersController_ServerDto>> ApiV1InternalServersActiveAsync() =>
        SendAsync<ICollection<InternalServersController_ServerDto>>(HttpMethod.Get, "api/v1/internal/servers/active");

    /// <summary>
    /// A given body is serialized by its runtime type, so a derived object keeps its extra
    /// properties; with no body the request has no content.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string route, object? body = null)
    {
        using var request = new HttpRequestMessage(method, $"{_baseUrl}/{route}");
        if (body != null)
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);

        // No cancellation token is passed, so a call ends only when the server answers or the
        // HttpClient's own Timeout fires.
        using var response = await _httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var text = await response.Content.ReadAsStringAsync();
            // The error body is read as text before the response is disposed and goes into the
            // message; the status stays readable from HttpRequestException.StatusCode.
            throw new HttpRequestException($"{method} {route} returned {(int)response.StatusCode}: {text}", null, response.StatusCode);
        }

        // An empty success body throws JsonException.
        return (await response.Content.ReadFromJsonAsync<T>(JsonOptions))!;
    }
}

/// <summary>
/// Sent and read by member name, so renaming a member changes what goes over the wire.
/// </summary>
public enum DeploymentType
{
    Trial,
    Paid,
}

public enum DeploymentUseCase
{
    PublisherAndGraphics,
    PublisherOnly,
}

public enum DeploymentSector
{
    Marketing,
    Other,
}

public class LoginModel
{
    public string? Username { get; set; }
    public string? Password { get; set; }
}

public class AuthController_LoginResult
{
    /// <summary>
    /// Empty rather than null when the answer has no token property.
    /// </summary>
    public string Token { get; set; } = "";
}

public class BackofficeController_TokenRequest
{
    public string? Url { get; set; }
}

public class BackofficeController_TokenResult
{
    public string Token { get; set; } = "";
}

public class SubscriptionsController_SubscriptionSummary
{
    public Guid Guid { get; set; }
    public string? SubscriptionType { get; set; }
    public Guid CustomerGuid { get; set; }
    public string? CustomerName { get; set; }
}

public class DeploymentsController_DeploymentSummary
{
    public Guid Guid { get; set; }
    public Guid SubscriptionGuid { get; set; }
    public DeploymentType DeploymentType { get; set; }
    public string? NotesSolvotorOnly { get; set; }
    public DeploymentUseCase UseCase { get; set; }
    public DeploymentSector Sector { get; set; }
}

/// <summary>
/// Same fields as DeploymentsController_DeploymentSummary without Guid, which the PUT returns
/// instead.
/// </summary>
public class DeploymentsController_CreateModel
{
    public Guid SubscriptionGuid { get; set; }
    public DeploymentType DeploymentType { get; set; }
    public string? NotesSolvotorOnly { get; set; }
    public DeploymentUseCase UseCase { get; set; }
    public DeploymentSector Sector { get; set; }
}

public class LicensesController_LicenseSummary
{
    public Guid Guid { get; set; }
    public Guid SubscriptionGuid { get; set; }
}

public class InternalDeploymentsController_DeploymentDto
{
    public Guid Guid { get; set; }
    public string? TenantName { get; set; }
    public string? EnvironmentName { get; set; }
}

public class InternalServersController_ServerDto
{
    public string? Name { get; set; }
}
