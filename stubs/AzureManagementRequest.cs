/*
 * Shared by the Front Door and DNS management stand-ins (their packages are not served here):
 * sends one REST request to the Azure management endpoint, signed by the client's credentials, and
 * wraps the answer as an AzureOperationResponse. A non-success status is handed back, not thrown,
 * with the body left unread for the caller.
 */
using System.Collections;
using System.Text;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Microsoft.Rest.Serialization;
using Newtonsoft.Json;

namespace Microsoft.Azure.Management.Internal;

internal static class AzureManagementRequest
{
    private static readonly Uri BaseUri = new("https://management.azure.com/");

    private static readonly JsonSerializerSettings Settings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Converters = { new TransformationJsonConverter() },
    };

    public static async Task<AzureOperationResponse> SendAsync(HttpClient httpClient, ServiceClientCredentials credentials,
        HttpMethod method, string path, string apiVersion, object? body, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(method, new Uri(BaseUri, $"{path}?api-version={apiVersion}"));
        if (body != null)
            request.Content = new StringContent(JsonConvert.SerializeObject(body, Settings), Encoding.UTF8, "application/json");

        await credentials.ProcessHttpRequestAsync(request, cancellationToken);
        var response = await httpClient.SendAsync(request, cancellationToken);
        return new AzureOperationResponse { Request = request, Response = response };
    }

    public static async Task<AzureOperationResponse<T>> SendAsync<T>(HttpClient httpClient, ServiceClientCredentials credentials,
        HttpMethod method, string path, string apiVersion, object? body, CancellationToken cancellationToken)
    {
        var sent = await SendAsync(httpClient, credentials, method, path, apiVersion, body, cancellationToken);
        var result = new AzureOperationResponse<T> { Request = sent.Request, Response = sent.Response };
        if (sent.Response.IsSuccessStatusCode)
            result.Body = JsonConvert.DeserializeObject<T>(await sent.Response.Content.ReadAsStringAsync(cancellationToken), Settings)!;
        return result;
    }

    /// <summary>
    /// A list answer: its "value" array (and nextLink) read into a page.
    /// </summary>
    public static async Task<AzureOperationResponse<IPage<T>>> SendPageAsync<T>(HttpClient httpClient, ServiceClientCredentials credentials,
        HttpMethod method, string path, string apiVersion, CancellationToken cancellationToken)
    {
        var page = await SendAsync<Page<T>>(httpClient, credentials, method, path, apiVersion, null, cancellationToken);
        return new AzureOperationResponse<IPage<T>> { Request = page.Request, Response = page.Response, Body = page.Body };
    }
}

/// <summary>
/// One page of a list answer: the items of its "value" array and the link to the next page.
/// </summary>
[JsonObject]
internal sealed class Page<T> : IPage<T>
{
    [JsonProperty("nextLink")]
    public string? NextPageLink { get; set; }

    [JsonProperty("value")]
    public List<T> Items { get; set; } = new();

    public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
