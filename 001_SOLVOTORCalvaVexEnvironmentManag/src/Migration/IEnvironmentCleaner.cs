/*
 * Cleans a SaaS environment, logging through an optional callback; dryRun defaults to false.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Migration;

public interface IEnvironmentCleaner
{
    Task CleanEnvironmentAsync(SaasEnvironment environment, Action<string>? log = null, bool dryRun = false);
}
