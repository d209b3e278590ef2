/*
 * Stand-in for the Microsoft.Azure.Management.Dns package (not served here): the operations that
 * AzureClient calls, each one REST request to the DNS resource provider of the Azure management
 * endpoint, signed by the credentials the client is built with.
 */
using Microsoft.Azure.Management.Dns.Models;
using Microsoft.Azure.Management.Internal;
using Microsoft.Rest;
using Microsoft.Rest.Azure;

namespace Microsoft.Azure.Management.Dns;

public class DnsManagementClient : ServiceClient<DnsManagementClient>
{
    private const string ApiVersion = "2018-05-01";

    /// <summary>
    /// The package's client throws ArgumentNullException when credentials are null; this stub
    /// stores them without a check.
    /// </summary>
    public DnsManagementClient(ServiceClientCredentials credentials)
    {
        Credentials = credentials;
        Zones = new ZonesOperations(this);
        RecordSets = new RecordSetsOperations(this);
    }

    public ServiceClientCredentials Credentials { get; }

    /// <summary>
    /// A null SubscriptionId leaves an empty segment in the request path here, whereas the
    /// package's operations throw a ValidationException before sending.
    /// </summary>
    public string? SubscriptionId { get; set; }

    public ZonesOperations Zones { get; }

    public RecordSetsOperations RecordSets { get; }

    internal string ZonePath(string resourceGroupName, string zoneName) =>
        $"subscriptions/{SubscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Network/dnsZones/{zoneName}";

    internal Task<AzureOperationResponse<T>> SendAsync<T>(HttpMethod method, string path, object? body = null) =>
        AzureManagementRequest.SendAsync<T>(HttpClient, Credentials, method, path, ApiVersion, body, CancellationToken.None);

    internal Task<AzureOperationResponse<IPage<T>>> ListAsync<T>(string path) =>
        AzureManagementRequest.SendPageAsync<T>(HttpClient, Credentials, HttpMethod.Get, path, ApiVersion, CancellationToken.None);
}

public class ZonesOperations
{
    private readonly DnsManagementClient _client;

    internal ZonesOperations(DnsManagementClient client) => _client = client;

    public Task<AzureOperationResponse<IPage<Zone>>> ListWithHttpMessagesAsync() =>
        _client.ListAsync<Zone>($"subscriptions/{_client.SubscriptionId}/providers/Microsoft.Network/dnszones");
}

public class RecordSetsOperations
{
    private readonly DnsManagementClient _client;

    internal RecordSetsOperations(DnsManagementClient client) => _client = client;

    public Task<AzureOperationResponse<IPage<RecordSet>>> ListByDnsZoneWithHttpMessagesAsync(string resourceGroupName, string zoneName) =>
        _client.ListAsync<RecordSet>(_client.ZonePath(resourceGroupName, zoneName) + "/recordsets");

    public Task<AzureOperationResponse<RecordSet>> CreateOrUpdateWithHttpMessagesAsync(string resourceGroupName, string zoneName,
        string relativeRecordSetName, RecordType recordType, RecordSet parameters) =>
        _client.SendAsync<RecordSet>(HttpMethod.Put, _client.ZonePath(resourceGroupName, zoneName) + $"/{recordType}/{relativeRecordSetName}", parameters);
}
