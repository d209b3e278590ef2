/*
 * Example caller of the two libraries, as a console tool would use them: it builds the real
 * classes from settings (environment variables under the sections "Azure" and "MyCP", e.g.
 * Azure__ClientId, MyCP__Username), creates one environment in the region and stage given on the
 * command line for a MyCP subscription, prints its log and POD information, then cleans that
 * environment by its deployment GUID and prints the clean-up log.
 *
 * Usage: SOLVOTOR.Example <region> <stage> <subscription GUID>, e.g. EastUs Sandbox 5ab1c0de-...
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SOLVOTOR.CalvaVex.Environment.Management;
using SOLVOTOR.CalvaVex.Environment.Management.Azure;
using SOLVOTOR.CalvaVex.Environment.Management.Commands.CleanEnvironment;
using SOLVOTOR.CalvaVex.Environment.Management.Commands.CreateEnvironment;
using SOLVOTOR.CalvaVex.Environment.Management.EnvironmentNames;
using SOLVOTOR.CalvaVex.Environment.Management.Migration;
using SOLVOTOR.MyCP.SDK;
using Environment = SOLVOTOR.CalvaVex.Environment.Management.Environment;

if (args.Length != 3)
{
    Console.Error.WriteLine("Usage: SOLVOTOR.Example <region> <stage> <subscription GUID>");
    return 2;
}

var configuration = new ConfigurationBuilder().AddEnvironmentVariables().Build();
var azureOptions = configuration.GetSection(AzureOptions.SectionName).Get<AzureOptions>() ?? new AzureOptions();
var myCpOptions = configuration.GetSection(MyCpOptions.SectionName).Get<MyCpOptions>() ?? new MyCpOptions();

var azureClient = new AzureClient(azureOptions);
var myCpClient = new MyCpClient(Options.Create(myCpOptions));
var tenantFinder = new TenantFinder(azureClient);
var dataLocator = new DataLocator(azureClient);
var postgresLocator = new PostgresLocator(azureClient);
var createHandler = new CreateEnvironmentCommandHandler(NullLogger<CreateEnvironmentCommandHandler>.Instance, azureClient, myCpClient, tenantFinder,
    new DnsBasedUniqueEnvironmentNameGenerator(azureClient), new DropZoneCreator(azureClient, NullLogger<DropZoneCreator>.Instance));
var cleanHandler = new CleanEnvironmentCommandHandler(myCpClient, tenantFinder,
    new EnvironmentCleaner(dataLocator, NullLoggerFactory.Instance, postgresLocator), NullLogger<CleanEnvironmentCommandHandler>.Instance);

var created = await createHandler.ExecuteAsync(new CreateEnvironmentCommand
{
    Region = Region.FromName(args[0]),
    Environment = Environment.FromName(args[1]),
    SubscriptionGuid = Guid.Parse(args[2]),
});
Console.WriteLine(string.Join(System.Environment.NewLine, created.Log));
Console.WriteLine();
Console.WriteLine(created.GetPODInformation());

var cleaned = await cleanHandler.ExecuteAsync(new CleanEnvironmentCommand(created.DeploymentGuid, created.EnvironmentName));
Console.WriteLine(string.Join(System.Environment.NewLine, cleaned.Log));
return 0;
