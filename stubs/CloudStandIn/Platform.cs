/*
 * Part of the cloud stand-in: what the export tool's sync reaches besides storage. The platform's
 * device sign-in at login.platform.example (a sign-in service is not rebuilt: the first poll of a
 * device code answers authorization_pending, the next grants a token), the platform's dropzone-link
 * route at platform.example (for a granted token: a container SAS URL of the environment's dropzone,
 * the container named by the deployment GUID in a migration storage account), and AzCopy's download
 * address (aka.ms), answered with a .tar.gz that holds the AzCopy executable found at STANDIN_AZCOPY
 * (from the npm package @azure-tools/azcopy-linux, which the project's scripts install).
 */
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static class Platform
{
    private const string Audience = "platform";

    public static void Map(WebApplication app, State state, Storage storage)
    {
        var clientId = (string)state.Seed["platform"]!["clientId"]!;
        // Per device code: whether it was polled before.
        var deviceCodes = new ConcurrentDictionary<string, bool>();

        app.MapPost("/oauth/device/code", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != clientId)
                return Results.Json(new JsonObject { ["error"] = "unauthorized_client" }, statusCode: 401);

            var deviceCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var userCode = RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ", 8);
            deviceCodes[deviceCode] = false;
            return Results.Json(new JsonObject
            {
                ["device_code"] = deviceCode,
                ["user_code"] = userCode,
                ["verification_uri"] = "https://login.platform.example/activate",
                ["verification_uri_complete"] = "https://login.platform.example/activate?user_code=" + userCode,
                ["expires_in"] = 30,
                ["interval"] = 1,
            });
        }).RequireHost("login.platform.example");

        app.MapPost("/oauth/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var deviceCode = form["device_code"].ToString();
            if (form["client_id"] != clientId || !deviceCodes.TryGetValue(deviceCode, out var polledBefore))
                return Results.Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Unknown device code." }, statusCode: 403);
            if (!polledBefore)
            {
                deviceCodes[deviceCode] = true;
                return Results.Json(new JsonObject { ["error"] = "authorization_pending", ["error_description"] = "User has yet to authorize device code." }, statusCode: 403);
            }

            deviceCodes.TryRemove(deviceCode, out _);
            return Results.Json(new JsonObject { ["access_token"] = state.IssueToken(Audience), ["token_type"] = "Bearer", ["expires_in"] = 86400 });
        }).RequireHost("login.platform.example");

        app.MapGet("/api/dropzones/{environmentId}/link", (string environmentId, HttpRequest request) =>
        {
            if (state.AudienceOf(request) != Audience)
                return Results.Json(new JsonObject { ["error"] = "Not signed in." }, statusCode: 401);

            List<string> accounts;
            lock (state.Lock)
            {
                accounts = state.Resources.Where(resource => (string?)resource["tags"]?["StorageType"] == "Migration")
                    .Select(resource => (string)resource["name"]!).ToList();
            }

            var account = accounts.FirstOrDefault(name => storage.ContainerExists(name, environmentId));
            return account is null
                ? Results.Json(new JsonObject { ["error"] = $"No dropzone for environment {environmentId}." }, statusCode: 404)
                : Results.Json(new JsonObject { ["url"] = $"https://{account}.blob.core.windows.net/{environmentId}?sv=2023-11-03&se=2099-01-01T00%3A00%3A00Z&sr=c&sp=racwdl&sig=c3RhbmQtaW4%3D" });
        }).RequireHost("platform.example");

        app.MapGet("/downloadazcopy-v10-linux", async (HttpContext context) =>
        {
            var executable = System.Environment.GetEnvironmentVariable("STANDIN_AZCOPY");
            if (string.IsNullOrEmpty(executable) || !File.Exists(executable))
                return Results.NotFound();

            using var archive = new MemoryStream();
            await using (var gzip = new GZipStream(archive, CompressionLevel.Fastest, leaveOpen: true))
            await using (var tar = new TarWriter(gzip))
            {
                await tar.WriteEntryAsync(executable, "azcopy_linux_amd64/azcopy");
            }

            return Results.File(archive.ToArray(), "application/gzip", "azcopy_linux_amd64.tar.gz");
        }).RequireHost("aka.ms");
    }
}
