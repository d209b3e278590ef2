/*
 * Part of the cloud stand-in: the MyCP portal (my.portal.example) for the routes of the SDK's
 * generated client. A login with a user and password of the seed answers a bearer token; every
 * other route refuses a request without such a token. Subscriptions, deployments, licences and
 * active servers come from the seed; a created deployment is kept with what it was created with.
 * The backoffice route issues a token bound to the URL it was asked for, which the Publisher
 * stand-in accepts for that URL alone.
 */
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static class MyCp
{
    private const string Host = "my.portal.example";
    private const string Audience = "mycp";

    public static void Map(WebApplication app, State state)
    {
        var portal = (JsonObject)state.Seed["mycp"]!;
        var routes = app.MapGroup("/api/v1").RequireHost(Host);

        routes.MapPost("/auth/login", async (HttpRequest request) =>
        {
            var login = (await JsonNode.ParseAsync(request.Body))!;
            var known = portal["users"]!.AsArray().Any(user =>
                (string?)user!["username"] == (string?)login["username"] && (string?)user["password"] == (string?)login["password"]);
            return known
                ? Results.Json(new JsonObject { ["token"] = state.IssueToken(Audience) })
                : Results.Json(new JsonObject { ["error"] = "Wrong username or password." }, statusCode: 401);
        });

        routes.MapGet("/subscriptions/{guid:guid}", (Guid guid, HttpRequest request) =>
            Authorized(state, request) ?? One(state, portal, "subscriptions", guid));

        routes.MapGet("/licenses/{guid:guid}", (Guid guid, HttpRequest request) =>
            Authorized(state, request) ?? One(state, portal, "licenses", guid));

        routes.MapGet("/deployments/{guid:guid}", (Guid guid, HttpRequest request) =>
            Authorized(state, request) ?? One(state, portal, "deployments", guid, "guid", "subscriptionGuid", "deploymentType", "notesSolvotorOnly", "useCase", "sector"));

        routes.MapGet("/internal/deployments/{guid:guid}", (Guid guid, HttpRequest request) =>
            Authorized(state, request) ?? One(state, portal, "deployments", guid, "guid", "tenantName", "environmentName"));

        routes.MapGet("/deployments/forsubscription/{guid:guid}", (Guid guid, HttpRequest request) =>
        {
            lock (state.Lock)
            {
                return Authorized(state, request) ?? Results.Json(new JsonArray(portal["deployments"]!.AsArray()
                    .Where(deployment => deployment!["subscriptionGuid"]!.GetValue<Guid>() == guid)
                    .Select(deployment => (JsonNode)deployment!.DeepClone()).ToArray()));
            }
        });

        routes.MapPut("/deployments", async (HttpRequest request) =>
        {
            if (Authorized(state, request) is { } refusal)
                return refusal;

            var deployment = (await JsonNode.ParseAsync(request.Body))!.AsObject();
            lock (state.Lock)
            {
                if (Find(portal, "subscriptions", deployment["subscriptionGuid"]!.GetValue<Guid>()) is null)
                    return Results.Json(new JsonObject { ["error"] = "Unknown subscription." }, statusCode: 400);

                var guid = Guid.NewGuid();
                deployment["guid"] = guid;
                portal["deployments"]!.AsArray().Add(deployment);
                return Results.Json(guid);
            }
        });

        routes.MapGet("/internal/servers/active", (HttpRequest request) =>
        {
            lock (state.Lock)
            {
                return Authorized(state, request) ?? Results.Json(new JsonArray(portal["servers"]!.AsArray()
                    .Where(server => (bool?)server!["active"] == true)
                    .Select(server => (JsonNode)new JsonObject { ["name"] = server!["name"]!.DeepClone() }).ToArray()));
            }
        });

        routes.MapPost("/backoffice/generate", async (HttpRequest request) =>
        {
            if (Authorized(state, request) is { } refusal)
                return refusal;

            var url = (string)(await JsonNode.ParseAsync(request.Body))!["url"]!;
            return Results.Json(new JsonObject { ["token"] = state.IssueToken("backoffice " + url) });
        });
    }

    private static IResult? Authorized(State state, HttpRequest request) =>
        state.AudienceOf(request) == Audience ? null : Results.Json(new JsonObject { ["error"] = "Not logged in." }, statusCode: 401);

    private static JsonObject? Find(JsonObject portal, string collection, Guid guid) =>
        portal[collection]!.AsArray().FirstOrDefault(item => item!["guid"]!.GetValue<Guid>() == guid)?.AsObject();

    /// <summary>
    /// One item of a collection by its guid, with the named fields only (all when none are named).
    /// </summary>
    private static IResult One(State state, JsonObject portal, string collection, Guid guid, params string[] fields)
    {
        lock (state.Lock)
        {
            var item = Find(portal, collection, guid);
            if (item is null)
                return Results.Json(new JsonObject { ["error"] = $"No {collection} item {guid}." }, statusCode: 404);

            var view = (JsonObject)item.DeepClone();
            foreach (var name in view.Select(property => property.Key).Where(name => fields.Length > 0 && !fields.Contains(name)).ToList())
                view.Remove(name);
            return Results.Json(view);
        }
    }
}
