/*
 * Gathers the results of one batch run, with Log and DryRun inherited from ResultBase.
 * GetPODInformation joins each result's text, one line per environment in creation order, and
 * returns an empty string when there are none.
 */
using System.Text;

using SOLVOTOR.CalvaVex.Environment.Management.Commands.CreateEnvironment;

namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.CreateEnvironments;

public sealed record CreateEnvironmentsResult : ResultBase
{
    public List<CreateEnvironmentResult> EnvironmentResults { get; init; } = new();

    public string GetPODInformation()
    {
        var sb = new StringBuilder();
        foreach (var creationResult in EnvironmentResults)
        {
            sb.AppendLine(creationResult.GetPODInformation());
        }

        return sb.ToString();
    }
}
