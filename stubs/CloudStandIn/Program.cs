/*
 * The cloud stand-in: one process that stands in for the outside servers the libraries call over
 * HTTPS (Azure sign-in, Resource Manager, Key Vault, blob and file storage, the MyCP portal, the
 * Publisher servers, the platform's device sign-in and dropzone link, AzCopy's download).
 * Clients reach it without a change to their code: HTTPS_PROXY points at the CONNECT proxy on
 * STANDIN_PROXY_PORT, which pipes each tunnel to the HTTPS port (STANDIN_HTTPS_PORT); there a
 * certificate for the asked host name is made, signed by a CA whose PEM is written to
 * STANDIN_CA_FILE (the clients' SSL_CERT_FILE). Requests are routed by Host; one that no route
 * answers is logged and answered 404. State is seeded from STANDIN_SEED (default: seed.json beside
 * the program); storage contents are kept in STANDIN_DATA_DIR (default: a new temporary folder).
 */
using CloudStandIn;

var proxyPort = int.Parse(Setting("STANDIN_PROXY_PORT", "18080"));
var httpsPort = int.Parse(Setting("STANDIN_HTTPS_PORT", "18443"));
var tls = new Tls(Setting("STANDIN_CA_FILE", Path.Combine(Path.GetTempPath(), "cloud-stand-in-ca.pem")));
var state = new State(Setting("STANDIN_SEED", Path.Combine(AppContext.BaseDirectory, "seed.json")));
var dataDir = Setting("STANDIN_DATA_DIR", "");
var storage = new Storage(dataDir.Length > 0 ? dataDir : Directory.CreateTempSubdirectory("cloud-stand-in-").FullName);

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(System.Net.IPAddress.Loopback, httpsPort,
    listen => listen.UseHttps(https => https.ServerCertificateSelector = (_, hostName) => tls.CertificateFor(hostName))));
builder.Services.AddHostedService(services => new ProxyService(proxyPort, httpsPort, services.GetRequiredService<ILogger<ProxyService>>()));

var app = builder.Build();
AzureSignIn.Map(app, state);
KeyVault.Map(app, state);
MyCp.Map(app, state);
storage.Map(app);
Publisher.Map(app, state, storage);
Platform.Map(app, state, storage);
ResourceManager.Map(app, state);
app.MapFallback((HttpContext context, ILogger<State> logger) =>
{
    logger.LogWarning("No route for {Method} {Host}{Path}{Query}", context.Request.Method, context.Request.Host, context.Request.Path, context.Request.QueryString);
    return ResourceManager.Error(404, "NoRoute", $"The stand-in has no route for {context.Request.Method} {context.Request.Host}{context.Request.Path}.");
});

app.Run();

static string Setting(string name, string fallback) => System.Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;

internal sealed class ProxyService(int proxyPort, int httpsPort, ILogger<ProxyService> logger) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => ConnectProxy.RunAsync(proxyPort, httpsPort, logger, stoppingToken);
}
