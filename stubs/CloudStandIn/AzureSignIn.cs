/*
 * Part of the cloud stand-in: the Entra ID sign-in endpoints at login.microsoftonline.com that the
 * service principal credentials of the management SDK (v1 token endpoint, "resource") and
 * Azure.Identity's ClientSecretCredential (v2 token endpoint, "scope") call, with the discovery
 * documents they ask for first. A token is granted only to a client id and secret of the seed.
 */
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static class AzureSignIn
{
    private const string Host = "login.microsoftonline.com";

    public static void Map(WebApplication app, State state)
    {
        app.MapGet("/common/discovery/instance", (HttpRequest request) =>
        {
            var authorizationEndpoint = new Uri(request.Query["authorization_endpoint"].ToString());
            var tenant = authorizationEndpoint.Segments[1].TrimEnd('/');
            // A fixed answer listing only login.microsoftonline.com as alias, whereas Entra ID's
            // instance discovery also lists its other sign-in hosts.
            return Results.Json(new JsonObject
            {
                ["tenant_discovery_endpoint"] = $"https://{Host}/{tenant}/v2.0/.well-known/openid-configuration",
                ["api-version"] = "1.1",
                ["metadata"] = new JsonArray(new JsonObject
                {
                    ["preferred_network"] = Host,
                    ["preferred_cache"] = Host,
                    ["aliases"] = new JsonArray(Host),
                }),
            });
        }).RequireHost(Host);

        app.MapGet("/{tenant}/v2.0/.well-known/openid-configuration", (string tenant) => Results.Json(new JsonObject
        {
            ["issuer"] = $"https://{Host}/{tenant}/v2.0",
            ["authorization_endpoint"] = $"https://{Host}/{tenant}/oauth2/v2.0/authorize",
            ["token_endpoint"] = $"https://{Host}/{tenant}/oauth2/v2.0/token",
        })).RequireHost(Host);

        app.MapPost("/{tenant}/oauth2/token", async (string tenant, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (!Granted(state, tenant, form))
                return Refusal();

            var resource = form["resource"].ToString();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return Results.Json(new JsonObject
            {
                ["token_type"] = "Bearer",
                ["expires_in"] = "3599",
                ["ext_expires_in"] = "3599",
                ["expires_on"] = (now + 3599).ToString(),
                ["not_before"] = now.ToString(),
                ["resource"] = resource,
                ["access_token"] = state.IssueToken(resource),
            });
        }).RequireHost(Host);

        app.MapPost("/{tenant}/oauth2/v2.0/token", async (string tenant, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (!Granted(state, tenant, form))
                return Refusal();

            // A scope such as https://vault.azure.net/.default is issued for https://vault.azure.net.
            var audience = form["scope"].ToString().Split(' ')[0].Replace("/.default", "");
            return Results.Json(new JsonObject
            {
                ["token_type"] = "Bearer",
                ["expires_in"] = 3599,
                ["ext_expires_in"] = 3599,
                ["access_token"] = state.IssueToken(audience),
            });
        }).RequireHost(Host);
    }

    /// <summary>
    /// Only the client_credentials grant with a seeded client id and secret passes; Entra ID also
    /// serves other grants, such as refresh tokens or authorization codes, and all of these get a
    /// 401 here.
    /// </summary>
    private static bool Granted(State state, string tenant, IFormCollection form) =>
        string.Equals(tenant, state.TenantId, StringComparison.OrdinalIgnoreCase)
        && form["grant_type"] == "client_credentials"
        && state.Seed["servicePrincipals"]!.AsArray().Any(principal =>
            (string?)principal!["clientId"] == form["client_id"] && (string?)principal["clientSecret"] == form["client_secret"]);

    private static IResult Refusal() => Results.Json(new JsonObject
    {
        ["error"] = "invalid_client",
        ["error_description"] = "The client id or secret is not known to this tenant.",
    }, statusCode: 401);
}
