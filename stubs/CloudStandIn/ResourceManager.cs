/*
 * Part of the cloud stand-in: Azure Resource Manager (management.azure.com) for the calls that
 * AzureClient makes, over resources kept in their REST form: the subscription, resource groups
 * (listed by tag), resources listed by type in a subscription or group, fetched by id and created
 * or updated by PUT (DNS record sets, Front Doors), storage account keys, the file-share snapshot
 * size metric, and the Front Door actions: custom-domain validation, which answers from the
 * stand-in's own DNS records, and enabling HTTPS on a frontend endpoint.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CloudStandIn;

/// <summary>
/// Answers every request to the Resource Manager host through one catch-all route. After a token
/// check, Handle tries each call shape in turn under the state lock, and anything unmatched falls
/// to Missing as a 404. A PUT changes the shared State.Resources list that later reads see.
/// </summary>
public static class ResourceManager
{
    private const string Host = "management.azure.com";

    public static void Map(WebApplication app, State state)
    {
        app.Map("/{**path}", async (HttpContext context, ILogger<State> logger) =>
        {
            if (state.AudienceOf(context.Request) is null)
                return Error(401, "AuthenticationFailed", "No token of this stand-in's sign-in was sent.");

            var body = context.Request.ContentLength > 0
                ? (await JsonNode.ParseAsync(context.Request.Body))?.AsObject()
                : null;
            lock (state.Lock)
                return Handle(state, context.Request, body) ?? Missing(context.Request, logger);
        }).RequireHost(Host);
    }

    private static IResult? Handle(State state, HttpRequest request, JsonObject? body)
    {
        // Empty segments are dropped: the monitor client asks for "//subscriptions/...".
        var segments = request.Path.Value!.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var path = "/" + string.Join('/', segments);
        var isGet = HttpMethods.IsGet(request.Method);
        var isPost = HttpMethods.IsPost(request.Method);

        if (isGet && segments is ["subscriptions", var subscriptionId])
            return Subscription(state, subscriptionId);

        if (isGet && segments is ["subscriptions", var subscription, var groups] && Is(groups, "resourcegroups"))
            return ResourceGroups(state, subscription, request.Query["$filter"].ToString());

        const string metricsSuffix = "/providers/microsoft.insights/metrics";
        if (isGet && path.EndsWith(metricsSuffix, StringComparison.OrdinalIgnoreCase))
            return Metrics(state, path[..^metricsSuffix.Length]);

        if (isPost && path.EndsWith("/listKeys", StringComparison.OrdinalIgnoreCase))
            return state.Find(path[..^"/listKeys".Length]) is { } account
                ? Results.Json(new JsonObject { ["keys"] = account["keys"]!.DeepClone() })
                : null;

        if (isPost && path.EndsWith("/validateCustomDomain", StringComparison.OrdinalIgnoreCase))
            return state.Find(path[..^"/validateCustomDomain".Length]) is { } frontDoor
                ? ValidateCustomDomain(state, frontDoor, (string)body!["hostName"]!)
                : null;

        if (isPost && segments.Length > 2 && Is(segments[^1], "enableHttps") && Is(segments[^3], "frontendEndpoints"))
            return EnableHttps(state, string.Join('/', path.Split('/')[..^3]), segments[^2], body!);

        if (isGet && Is(segments[^1], "recordsets"))
            return List(state, resource => Id(resource).StartsWith(path[..^"/recordsets".Length] + "/", StringComparison.OrdinalIgnoreCase));

        var providers = Array.FindLastIndex(segments, segment => Is(segment, "providers"));
        if (isGet && providers > 0 && segments.Length == providers + 3)
        {
            var scope = "/" + string.Join('/', segments[..providers]) + "/";
            var type = segments[providers + 1] + "/" + segments[providers + 2];
            return List(state, resource => Id(resource).StartsWith(scope, StringComparison.OrdinalIgnoreCase) && Is((string)resource["type"]!, type));
        }

        if (isGet)
            return state.Find(path) is { } resource ? Results.Json(resource) : null;

        if (HttpMethods.IsPut(request.Method) && providers > 0)
            return Put(state, path, segments, providers, body!);

        return null;
    }

    private static IResult Subscription(State state, string subscriptionId)
    {
        var subscription = state.Seed["subscriptions"]!.AsArray()
            .FirstOrDefault(node => Is((string)node!["subscriptionId"]!, subscriptionId));
        if (subscription is null)
            return Error(404, "SubscriptionNotFound", $"The subscription '{subscriptionId}' could not be found.");

        return Results.Json(new JsonObject
        {
            ["id"] = "/subscriptions/" + subscriptionId,
            ["subscriptionId"] = subscriptionId,
            ["tenantId"] = state.TenantId,
            ["displayName"] = subscription["displayName"]!.DeepClone(),
            ["state"] = "Enabled",
        });
    }

    private static IResult ResourceGroups(State state, string subscriptionId, string filter)
    {
        // The filter the SDK sends to list by tag: tagName eq 'Region' and tagValue eq 'East US'.
        var tag = Regex.Match(filter, "tagName eq '(?<name>[^']*)' and tagValue eq '(?<value>[^']*)'", RegexOptions.IgnoreCase);
        // Only a tagName/tagValue filter is read. Any other filter is ignored and every group of
        // the subscription is listed.
        return List(state, resource =>
            Is((string)resource["type"]!, "Microsoft.Resources/resourceGroups")
            && Id(resource).StartsWith($"/subscriptions/{subscriptionId}/", StringComparison.OrdinalIgnoreCase)
            && (!tag.Success || (string?)resource["tags"]?[tag.Groups["name"].Value] == tag.Groups["value"].Value));
    }

    private static IResult? Metrics(State state, string resourceUri)
    {
        var account = state.Resources.FirstOrDefault(resource =>
            Is((string)resource["type"]!, "Microsoft.Storage/storageAccounts")
            && resourceUri.StartsWith(Id(resource), StringComparison.OrdinalIgnoreCase));
        if (account is null)
            return null;

        // One point stamped now is returned for FileShareSnapshotSize whatever metric, timespan or
        // interval the query names, unlike Azure Monitor, which answers what was asked.
        return Results.Json(new JsonObject
        {
            ["value"] = new JsonArray(new JsonObject
            {
                ["id"] = resourceUri + "/providers/Microsoft.Insights/metrics/FileShareSnapshotSize",
                ["type"] = "Microsoft.Insights/metrics",
                ["name"] = new JsonObject { ["value"] = "FileShareSnapshotSize", ["localizedValue"] = "File Share Snapshot Size" },
                ["unit"] = "Bytes",
                ["timeseries"] = new JsonArray(new JsonObject
                {
                    ["metadatavalues"] = new JsonArray(),
                    ["data"] = new JsonArray(new JsonObject
                    {
                        ["timeStamp"] = DateTimeOffset.UtcNow.ToString("o"),
                        ["average"] = account["fileShareSnapshotSize"]!.DeepClone(),
                    }),
                }),
            }),
        });
    }

    private static IResult ValidateCustomDomain(State state, JsonObject frontDoor, string hostName)
    {
        // Valid when a CNAME record of a zone names the host and points it at <front door>.azurefd.net.
        var target = $"{frontDoor["name"]}.azurefd.net";
        var valid = state.Resources.Any(record =>
            Is((string)record["type"]!, "Microsoft.Network/dnszones/CNAME")
            && Is(ZoneOf(record) is { } zone ? $"{record["name"]}.{zone}" : "", hostName)
            && Is((string?)record["properties"]?["CNAMERecord"]?["cname"] ?? "", target));

        return Results.Json(new JsonObject
        {
            ["customDomainValidated"] = valid,
            ["reason"] = valid ? null : "NoCnameRecord",
            ["message"] = valid ? null : $"There is no CNAME record that points '{hostName}' at '{target}'.",
        });
    }

    private static IResult? EnableHttps(State state, string frontDoorId, string endpointName, JsonObject configuration)
    {
        var endpoint = state.Find(frontDoorId)?["properties"]?["frontendEndpoints"]?.AsArray()
            .FirstOrDefault(item => Is((string)item!["name"]!, endpointName));
        if (endpoint is null)
            return null;

        endpoint["properties"]!["customHttpsConfiguration"] = configuration.DeepClone();
        // The state becomes Enabled at once, without the Enabling stage Front Door passes through
        // while provisioning.
        endpoint["properties"]!["customHttpsProvisioningState"] = "Enabled";
        return Results.Accepted();
    }

    private static IResult Put(State state, string path, string[] segments, int providers, JsonObject body)
    {
        var existing = state.Find(path);
        var resource = existing ?? new JsonObject();
        // Fields not in the body are kept and properties are merged key by key, whereas a Resource
        // Manager PUT replaces the resource with the body.
        foreach (var (name, value) in body)
        {
            if (name == "properties" && resource["properties"] is JsonObject properties)
            {
                foreach (var (property, propertyValue) in value!.AsObject())
                    properties[property] = propertyValue?.DeepClone();
            }
            else
            {
                resource[name] = value?.DeepClone();
            }
        }

        // The type follows the path: providers/Microsoft.Network/dnsZones/z/CNAME/www gives
        // Microsoft.Network/dnsZones/CNAME.
        resource["id"] = path;
        resource["name"] = segments[^1];
        resource["type"] ??= segments[providers + 1] + "/" + string.Join('/', segments[(providers + 2)..].Where((_, index) => index % 2 == 0));
        foreach (var childList in new[] { "frontendEndpoints", "routingRules" })
        {
            foreach (var child in resource["properties"]?[childList]?.AsArray() ?? [])
                child!["id"] ??= $"{path}/{childList}/{child["name"]}";
        }

        if (existing is null)
            state.Resources.Add(resource);
        return Results.Json(resource, statusCode: existing is null ? 201 : 200);
    }

    private static string? ZoneOf(JsonObject record)
    {
        var match = Regex.Match(Id(record), "/dnszones/([^/]+)/", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : null;
    }

    private static IResult List(State state, Func<JsonObject, bool> predicate) =>
        Results.Json(new JsonObject { ["value"] = new JsonArray(state.Resources.Where(predicate).Select(resource => (JsonNode)resource.DeepClone()).ToArray()) });

    private static string Id(JsonObject resource) => (string)resource["id"]!;

    private static bool Is(string value, string expected) => string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);

    private static IResult Missing(HttpRequest request, ILogger logger)
    {
        logger.LogWarning("No resource for {Method} {Host}{Path}{Query}", request.Method, request.Host, request.Path, request.QueryString);
        return Error(404, "ResourceNotFound", $"The stand-in has no resource at {request.Method} {request.Path}.");
    }

    internal static IResult Error(int status, string code, string message) =>
        Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);
}
