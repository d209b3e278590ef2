/*
 * Stand-in for the models of the Microsoft.Azure.Management.FrontDoor package (not served here):
 * the members AzureClient reads or sets, in the JSON shape of the Front Door REST API (the
 * "properties." names are flattened by the client runtime's transformation converter).
 */
using Microsoft.Rest.Serialization;
using Newtonsoft.Json;

namespace Microsoft.Azure.Management.FrontDoor.Models;

[JsonTransformation]
public class FrontDoorModel
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("location")]
    public string? Location { get; set; }

    /// <summary>
    /// Tags starts as an empty dictionary in this stub; in the package's model it stays null until
    /// set or read from JSON.
    /// </summary>
    [JsonProperty("tags")]
    public IDictionary<string, string> Tags { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// This list and RoutingRules start empty in this stub, so callers can add to them at once; the
    /// package's model leaves them null until set or deserialized.
    /// </summary>
    [JsonProperty("properties.frontendEndpoints")]
    public IList<FrontendEndpoint> FrontendEndpoints { get; set; } = new List<FrontendEndpoint>();

    [JsonProperty("properties.routingRules")]
    public IList<RoutingRule> RoutingRules { get; set; } = new List<RoutingRule>();
}

[JsonTransformation]
public class FrontendEndpoint
{
    public FrontendEndpoint()
    {
    }

    public FrontendEndpoint(string? hostName = null, FrontendEndpointUpdateParametersWebApplicationFirewallPolicyLink? webApplicationFirewallPolicyLink = null,
        CustomHttpsConfiguration? customHttpsConfiguration = null, string? name = null)
    {
        HostName = hostName;
        WebApplicationFirewallPolicyLink = webApplicationFirewallPolicyLink;
        CustomHttpsConfiguration = customHttpsConfiguration;
        Name = name;
    }

    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("properties.hostName")]
    public string? HostName { get; set; }

    [JsonProperty("properties.webApplicationFirewallPolicyLink")]
    public FrontendEndpointUpdateParametersWebApplicationFirewallPolicyLink? WebApplicationFirewallPolicyLink { get; set; }

    [JsonProperty("properties.customHttpsConfiguration")]
    public CustomHttpsConfiguration? CustomHttpsConfiguration { get; set; }
}

public class FrontendEndpointUpdateParametersWebApplicationFirewallPolicyLink
{
    [JsonProperty("id")]
    public string? Id { get; set; }
}

[JsonTransformation]
public class RoutingRule
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Starts as an empty list here; the package's RoutingRule leaves FrontendEndpoints null until
    /// it is set or deserialized.
    /// </summary>
    [JsonProperty("properties.frontendEndpoints")]
    public IList<SubResource> FrontendEndpoints { get; set; } = new List<SubResource>();
}

public class SubResource
{
    public SubResource()
    {
    }

    public SubResource(string? id)
    {
        Id = id;
    }

    [JsonProperty("id")]
    public string? Id { get; set; }
}

[JsonTransformation]
public class CustomHttpsConfiguration
{
    public CustomHttpsConfiguration()
    {
    }

    public CustomHttpsConfiguration(string certificateSource, string minimumTlsVersion, string? vaultId = null,
        string? secretName = null, string? secretVersion = null, string? certificateType = null)
    {
        CertificateSource = certificateSource;
        MinimumTlsVersion = minimumTlsVersion;
        VaultId = vaultId;
        SecretName = secretName;
        SecretVersion = secretVersion;
        CertificateType = certificateType;
    }

    [JsonProperty("certificateSource")]
    public string? CertificateSource { get; set; }

    [JsonProperty("protocolType")]
    public string ProtocolType { get; set; } = "ServerNameIndication";

    [JsonProperty("minimumTlsVersion")]
    public string? MinimumTlsVersion { get; set; }

    [JsonProperty("keyVaultCertificateSourceParameters.vault.id")]
    public string? VaultId { get; set; }

    [JsonProperty("keyVaultCertificateSourceParameters.secretName")]
    public string? SecretName { get; set; }

    [JsonProperty("keyVaultCertificateSourceParameters.secretVersion")]
    public string? SecretVersion { get; set; }

    [JsonProperty("frontDoorCertificateSourceParameters.certificateType")]
    public string? CertificateType { get; set; }
}

public class ValidateCustomDomainInput
{
    public ValidateCustomDomainInput(string hostName)
    {
        HostName = hostName;
    }

    [JsonProperty("hostName")]
    public string HostName { get; set; }
}

public class ValidateCustomDomainOutput
{
    [JsonProperty("customDomainValidated")]
    public bool? CustomDomainValidated { get; set; }

    [JsonProperty("reason")]
    public string? Reason { get; set; }

    [JsonProperty("message")]
    public string? Message { get; set; }
}

public class WebApplicationFirewallPolicy
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }
}
