/*
 * Stand-in for the models of the Microsoft.Azure.Management.Dns package (not served here): the
 * members AzureClient reads or sets, in the JSON shape of the DNS REST API.
 */
using Microsoft.Rest.Serialization;
using Newtonsoft.Json;

namespace Microsoft.Azure.Management.Dns.Models;

public enum RecordType
{
    CNAME,
}

public class Zone
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }
}

[JsonTransformation]
public class RecordSet
{
    public RecordSet()
    {
    }

    public RecordSet(IDictionary<string, string>? metadata = null, long? tTL = null, CnameRecord? cnameRecord = null)
    {
        Metadata = metadata;
        TTL = tTL;
        CnameRecord = cnameRecord;
    }

    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("properties.metadata")]
    public IDictionary<string, string>? Metadata { get; set; }

    [JsonProperty("properties.TTL")]
    public long? TTL { get; set; }

    [JsonProperty("properties.CNAMERecord")]
    public CnameRecord? CnameRecord { get; set; }
}

public class CnameRecord
{
    public CnameRecord()
    {
    }

    public CnameRecord(string? cname)
    {
        Cname = cname;
    }

    [JsonProperty("cname")]
    public string? Cname { get; set; }
}
