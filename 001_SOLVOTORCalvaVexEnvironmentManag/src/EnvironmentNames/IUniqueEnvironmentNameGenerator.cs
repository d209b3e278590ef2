/*
 * Produces unique environment names. The batch method may return more names than requested, so
 * callers that need an exact count must take only what they need.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.EnvironmentNames;

public interface IUniqueEnvironmentNameGenerator
{
    /// <summary>
    /// Generates only one name (which is unique) that can be used to deploy the environment with the SAAS deployer.
    /// </summary>
    Task<string> GenerateUniqueEnvironmentNameAsync();

    /// <summary>
    /// Generates at least the given <paramref name="quantity"/> names (which are unique) that can be used to deploy the environment with the SAAS deployer.
    /// </summary>
    Task<IReadOnlyCollection<string>> GenerateUniqueEnvironmentNamesAsync(int quantity);
}
