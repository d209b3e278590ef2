/*
 * Part of the cloud stand-in: the secrets of the Key Vaults in the seed (<vault>.vault.azure.net).
 * A request without a token issued for https://vault.azure.net gets the 401 challenge that names
 * the tenant's sign-in authority, as SecretClient expects before it signs in.
 */
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static class KeyVault
{
    public static void Map(WebApplication app, State state)
    {
        app.MapGet("/secrets/{name}/{version?}", (string name, HttpContext context) =>
        {
            if (state.AudienceOf(context.Request) != "https://vault.azure.net")
            {
                context.Response.Headers.WWWAuthenticate =
                    $"Bearer authorization=\"https://login.microsoftonline.com/{state.TenantId}\", resource=\"https://vault.azure.net\"";
                return ResourceManager.Error(401, "Unauthorized", "AKV10000: Request is missing a Bearer or PoP token.");
            }

            var vaultUri = $"https://{context.Request.Host.Host}/";
            JsonNode? secret;
            lock (state.Lock)
            {
                secret = state.Resources.FirstOrDefault(resource => string.Equals((string?)resource["properties"]?["vaultUri"], vaultUri, StringComparison.OrdinalIgnoreCase))
                    ?["secrets"]?[name];
            }

            if (secret is null)
                return ResourceManager.Error(404, "SecretNotFound", $"A secret with (name/id) {name} was not found in this key vault.");

            return Results.Json(new JsonObject
            {
                ["value"] = secret.DeepClone(),
                ["id"] = $"{vaultUri}secrets/{name}/0",
                ["attributes"] = new JsonObject { ["enabled"] = true },
            });
        }).RequireHost("*.vault.azure.net");
    }
}
