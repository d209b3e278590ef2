/*
 * Part of the cloud stand-in: the Publisher servers, one per tenant at https://<tenant>.<dns zone>,
 * for the REST admin routes that PublisherApiClient calls. An API key is issued only for a
 * backoffice token that the MyCP stand-in issued for that very base URL; every other route asks
 * for such a key (API-KEY header). Environments are created, listed, read and deleted, with their
 * folders (config/environment_settings.xml, Resources/Users/data.xml) in the tenant's file share;
 * saving settings with a deploymentGuid links that MyCP deployment to the tenant and environment;
 * a key's working environment can be switched, and users are added to it.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace CloudStandIn;

public static class Publisher
{
    private static readonly string[] Hosts = ["*.graphics-cloud.example", "*.graphics-cloud-sandbox.example", "*.graphics-staging.example"];

    public static void Map(WebApplication app, State state, Storage storage)
    {
        // Per host: the environments' settings, by name; per API key: its working environment.
        var environments = new ConcurrentDictionary<string, ConcurrentDictionary<string, XElement>>(StringComparer.OrdinalIgnoreCase);
        var workingEnvironments = new ConcurrentDictionary<string, string>();
        var api = app.MapGroup("/rest-api/v1").RequireHost(Hosts);

        ConcurrentDictionary<string, XElement> EnvironmentsOf(HttpRequest request) =>
            environments.GetOrAdd(request.Host.Host, _ => new(StringComparer.OrdinalIgnoreCase));

        api.MapPost("/system/apikey", async (HttpRequest request) =>
        {
            var password = (string?)XElement.Parse(await new StreamReader(request.Body).ReadToEndAsync()).Element("password");
            if (password is null || !state.Tokens.TryGetValue(password, out var audience) || audience != $"backoffice https://{request.Host.Host}")
                return Results.Text("<error>The backoffice token was not issued for this server.</error>", "application/xml", statusCode: 401);

            return Xml(new XElement("apikey", new XAttribute("key", state.IssueToken("publisher " + request.Host.Host))));
        });

        api.MapPost("/system/environments", (string newName, HttpRequest request) =>
        {
            if (Refused(state, request) is { } refusal)
                return refusal;

            var settings = new XElement("environment", new XAttribute("name", newName), new XAttribute("deploymentGuid", ""));
            if (!EnvironmentsOf(request).TryAdd(newName, settings))
                return Results.Text("<error>The environment exists.</error>", "application/xml", statusCode: 409);

            var (account, share) = ShareOf(state, request);
            storage.WriteFile(account, share, $"Environments/{newName}/config/environment_settings.xml", "<settings closed=\"False\" />");
            storage.WriteFile(account, share, $"Environments/{newName}/Resources/Users/data.xml", "<Users><items /></Users>");
            return Xml(settings);
        });

        api.MapGet("/system/environments", (HttpRequest request) =>
            Refused(state, request) ?? Xml(new XElement("environments", EnvironmentsOf(request).Values.OrderBy(e => (string?)e.Attribute("name")))));

        api.MapGet("/system/environments/{name}/settings", (string name, HttpRequest request) =>
            Refused(state, request) ?? (EnvironmentsOf(request).TryGetValue(name, out var settings) ? Xml(settings) : NotFound(name)));

        api.MapDelete("/system/environments/{name}", (string name, HttpRequest request) =>
        {
            if (Refused(state, request) is { } refusal)
                return refusal;
            if (!EnvironmentsOf(request).TryRemove(name, out _))
                return NotFound(name);

            var (account, share) = ShareOf(state, request);
            storage.DeleteDirectory(account, share, $"Environments/{name}");
            return Results.Ok();
        });

        api.MapPut("/system/environments/{name}", async (string name, HttpRequest request) =>
        {
            if (Refused(state, request) is { } refusal)
                return refusal;
            if (!EnvironmentsOf(request).ContainsKey(name))
                return NotFound(name);

            var wrapper = XElement.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            var settings = XElement.Parse(wrapper.Element("xml")!.Value);
            settings.SetAttributeValue("name", name);
            EnvironmentsOf(request)[name] = settings;
            // Linking writes the tenant, the host's first label, and the environment straight into
            // the seed's MyCP deployment under State.Lock; an unknown guid is skipped and the save
            // still succeeds.
            if (Guid.TryParse((string?)settings.Attribute("deploymentGuid"), out var deploymentGuid))
                LinkDeployment(state, deploymentGuid, request.Host.Host.Split('.')[0], name);
            return Results.Ok();
        });

        api.MapPut("/system/apikey/workingenvironment", (string environmentName, HttpRequest request) =>
        {
            if (Refused(state, request) is { } refusal)
                return refusal;
            if (!EnvironmentsOf(request).ContainsKey(environmentName))
                return NotFound(environmentName);

            workingEnvironments[request.Headers["API-KEY"].ToString()] = environmentName;
            return Results.Ok();
        });

        api.MapPost("/resources/Users/items", async (string newName, HttpRequest request) =>
        {
            if (Refused(state, request) is { } refusal)
                return refusal;
            if (!workingEnvironments.TryGetValue(request.Headers["API-KEY"].ToString(), out var environment))
                return Results.Text("<error>No working environment is set for this key.</error>", "application/xml", statusCode: 400);

            var wrapper = XElement.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            var user = XElement.Parse(wrapper.Element("xml")!.Value);
            var (account, share) = ShareOf(state, request);
            var path = $"Environments/{environment}/Resources/Users/data.xml";
            var users = XElement.Parse(storage.ReadFile(account, share, path) ?? "<Users><items /></Users>");
            var items = users.Element("items")!;
            if (items.Elements("item").Any(item => (string?)item.Attribute("name") == newName))
                return Results.Text("<error>The user exists.</error>", "application/xml", statusCode: 409);

            items.Add(user);
            storage.WriteFile(account, share, path, users.ToString());
            return Results.Ok();
        });
    }

    private static IResult? Refused(State state, HttpRequest request) =>
        state.Tokens.TryGetValue(request.Headers["API-KEY"].ToString(), out var audience) && audience == "publisher " + request.Host.Host
            ? null
            : Results.Text("<error>No valid API key.</error>", "application/xml", statusCode: 401);

    /// <summary>
    /// The tenant's share (share-<tenant>) in its data storage account of the seed.
    /// </summary>
    private static (string Account, string Share) ShareOf(State state, HttpRequest request)
    {
        var tenant = request.Host.Host.Split('.')[0];
        lock (state.Lock)
        {
            var account = state.Resources.First(resource => (string?)resource["tags"]?["StorageType"] == "Data" && (string?)resource["tags"]?["Tenant"] == tenant);
            return ((string)account["name"]!, "share-" + tenant);
        }
    }

    private static void LinkDeployment(State state, Guid deploymentGuid, string tenant, string environment)
    {
        lock (state.Lock)
        {
            var deployment = state.Seed["mycp"]!["deployments"]!.AsArray().FirstOrDefault(item => item!["guid"]!.GetValue<Guid>() == deploymentGuid);
            if (deployment is null)
                return;
            deployment["tenantName"] = tenant;
            deployment["environmentName"] = environment;
        }
    }

    private static IResult NotFound(string name) =>
        Results.Text($"<error>No environment '{name}'.</error>", "application/xml", statusCode: 404);

    private static IResult Xml(XElement element) => Results.Text(element.ToString(), "application/xml");
}
