/*
 * Creates a production and/or sandbox environment by handing each one to the single-environment
 * handler in turn, always production first. A tenant name combined with both environments is
 * rejected before anything is created. Step messages go to a timestamped list, the logger and the
 * caller's progress. The per-environment results and that list together form the returned result.
 */
using SOLVOTOR.CalvaVex.Environment.Management.Commands.CreateEnvironment;
using SOLVOTOR.CalvaVex.Environment.Management.EnvironmentNames;
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.CreateEnvironments;

public sealed class CreateEnvironmentsCommandHandler : ICommandHandler<CreateEnvironmentsCommand, CreateEnvironmentsResult>
{
    private readonly CreateEnvironmentCommandHandler _createEnvironmentCommandHandler;
    private readonly ILogger<CreateEnvironmentsCommandHandler> _logger;
    private readonly IUniqueEnvironmentNameGenerator _uniqueEnvironmentNameGenerator;

    public CreateEnvironmentsCommandHandler(CreateEnvironmentCommandHandler createEnvironmentCommandHandler,
        ILogger<CreateEnvironmentsCommandHandler> logger, IUniqueEnvironmentNameGenerator uniqueEnvironmentNameGenerator)
    {
        _createEnvironmentCommandHandler = createEnvironmentCommandHandler;
        _logger = logger;
        _uniqueEnvironmentNameGenerator = uniqueEnvironmentNameGenerator;
    }

    public async Task<CreateEnvironmentsResult> ExecuteAsync(CreateEnvironmentsCommand command, IProgress<string>? progress = null)
    {
        ArgumentValidation.ThrowIfNull(nameof(command), command);
        var region = ArgumentValidation.ValidatedNotNull(command.Region, nameof(command.Region));
        var results = new List<CreateEnvironmentResult>();
        var log = new List<string>();

        // Every step message is written three ways, and only the list copy carries a sortable
        // local timestamp; that list becomes the result's Log.
        void Log(string message)
        {
            log.Add($"{DateTime.Now:s} {message}");
            _logger.LogInformation(message);
            progress?.Report(message);
        }

        var tenantName = command.TenantName;

        var environments = new List<Environment>();
        if (command.CreateProduction)
        {
            environments.Add(Environment.Production);
        }

        if (command.CreateSandbox)
        {
            environments.Add(Environment.Sandbox);
        }

        // Checked before the loop so a rejected request creates nothing; the exception ends the
        // call, so the log list is never returned.
        if (tenantName != null && environments.Count > 1)
        {
            Log("Can not deploy multiple environments (PRD, SBX,...) to the same tenant!");
            throw new Exception("Can not deploy multiple environments (PRD, SBX,...) to the same tenant!");
        }

        foreach (var environment in environments)
        {
            Log($"Creating {environment.Name}...");

            // Without a given name, a fresh one is generated for each environment, so production
            // and sandbox get different names; a given name is reused for both. DeploymentGuid,
            // AllowRandomTenant and DeferFrontDoorUpdate keep their defaults.
            var createCalvavexCommand = new CreateEnvironmentCommand
            {
                SubscriptionGuid = command.SubscriptionGuid,
                DryRun = command.DryRun,
                EnableSoapApi = command.EnableSoapApi,
                Environment = environment,
                Region = region,
                UseCase = command.UseCase,
                Sector = command.Sector,
                TenantName = tenantName,
                EnvironmentName = string.IsNullOrWhiteSpace(command.EnvironmentName) ? await _uniqueEnvironmentNameGenerator.GenerateUniqueEnvironmentNameAsync() : command.EnvironmentName
            };

            // Prefixes each inner message with the environment's short name and a colon; these
            // messages reach only the caller's progress, never the returned log, and are dropped
            // when progress is null.
            var createEnvironmentProgress = new Progress<string>(message => { progress?.Report(environment.ShortName + ": " + message); });

            // Awaited one at a time; if it throws, the results already gathered are not returned.
            var createCalvavexResult = await _createEnvironmentCommandHandler.ExecuteAsync(createCalvavexCommand, createEnvironmentProgress);

            results.Add(createCalvavexResult);

            Log($"Created {environment.Name}");
        }

        Log("Done");

        return new CreateEnvironmentsResult
        {
            EnvironmentResults = results,
            Log = log,
            DryRun = command.DryRun
        };
    }
}
