/*
 * Part of the cloud stand-in: everything the stand-in knows, seeded from seed.json (with
 * %VARIABLE% references to the process environment expanded, e.g. the test database's connection
 * string) and changed by the calls. Azure resources are kept in their REST form, by id.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed class State
{
    public State(string seedPath)
    {
        var seed = JsonNode.Parse(System.Environment.ExpandEnvironmentVariables(File.ReadAllText(seedPath)))!.AsObject();
        Seed = seed;
        TenantId = (string)seed["tenantId"]!;
        Resources = seed["resources"]!.AsArray().Select(node => node!.DeepClone().AsObject()).ToList();
    }

    public JsonObject Seed { get; }

    public string TenantId { get; }

    /// <summary>
    /// Azure resources (resource groups included) in their REST form; guarded by Lock.
    /// </summary>
    public List<JsonObject> Resources { get; }

    public object Lock { get; } = new();

    /// <summary>
    /// Bearer tokens that a sign-in of this stand-in issued, with what they were issued for.
    /// </summary>
    public ConcurrentDictionary<string, string> Tokens { get; } = new();

    public string IssueToken(string audience)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        Tokens[token] = audience;
        return token;
    }

    /// <summary>
    /// The audience of the request's bearer token, or null when it carries none that was issued.
    /// </summary>
    public string? AudienceOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && Tokens.TryGetValue(header[7..].Trim(), out var audience)
            ? audience
            : null;
    }

    public JsonObject? Find(string id)
    {
        lock (Lock)
            return Resources.FirstOrDefault(resource => string.Equals((string?)resource["id"], id, StringComparison.OrdinalIgnoreCase));
    }
}
