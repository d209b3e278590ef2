/*
 * Holds the per-environment results of a batch run and joins their POD delegation text into a
 * single string.
 */
using System.Text;
using SOLVOTOR.CalvaVex.Environment.Management.Commands.CreateEnvironment;

namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.BulkCreateEnvironments;

/// <summary>
///     Result of the execution of the <see cref="BulkCreateEnvironmentsCommand" />.
/// </summary>
public sealed record BulkCreateEnvironmentsResult : ResultBase
{
    /// <summary>
    ///     List of all created environments.
    /// </summary>
    public List<CreateEnvironmentResult> EnvironmentResults { get; init; } = new();

    /// <summary>
    ///     Generates a POD delegation informations for all created environments.
    /// </summary>
    public string GetPODInformation()
    {
        // Appends each environment's text followed by a line break, in list order. An empty list
        // yields an empty string.
        var podInformation = new StringBuilder();
        foreach (var environment in EnvironmentResults)
        {
            podInformation.AppendLine(environment.GetPODInformation());
        }

        return podInformation.ToString();
    }
}
