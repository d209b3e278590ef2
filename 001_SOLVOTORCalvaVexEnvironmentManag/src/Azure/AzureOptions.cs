/*
 * Holds the Azure client credentials and a map from subscription keys to subscription IDs, and
 * works out which subscription an environment runs in.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Azure;

public sealed class AzureOptions
{
    public const string SectionName = "Azure";

    public Guid TenantId { get; set; } = Guid.Parse("00000000-0000-0000-0000-000000000000");

    public string ClientId { get; set; } = string.Empty;

    public string ClientSecret { get; set; } = string.Empty;

    /// <summary>
    /// Keys take the form SAAS- plus an environment short name, because GetSubscriptionId builds
    /// its lookup key the same way; renaming a key breaks lookups for that environment.
    /// </summary>
    public Dictionary<string, Guid> SubscriptionIds { get; set; } = new()
    {
        { "SAAS-PRD", Guid.Parse("00000000-0000-0000-0000-000000000001") },
        { "SAAS-SBX", Guid.Parse("00000000-0000-0000-0000-000000000002") },
        { "SAAS-DEV", Guid.Parse("00000000-0000-0000-0000-000000000003") },
        { Constants.SubscriptionNames.Operations, Guid.Parse("00000000-0000-0000-0000-000000000004") },
    };

    public Guid GetSubscriptionId(Environment environment)
    {
        // Trial is mapped onto PRD. Every other environment uses its ShortName, so an environment
        // whose ShortName is SBX looks up SAAS-SBX.
        var prefix = environment == Environment.Trial ? "PRD" : environment.ShortName;

        var key = "SAAS-" + prefix;
        // A missing key throws a plain Exception that names the environment, instead of falling
        // back to a default ID.
        if (!SubscriptionIds.TryGetValue(key, out var id))
        {
            throw new Exception($"Could not find subscription for environment '{environment.Name}'");
        }

        return id;
    }
}
