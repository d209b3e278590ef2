/*
 * Result of creating trial environments: one single-environment result per subscription, in
 * subscription order.
 */
using System.Collections.Immutable;


namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.CreateTrialEnvironments;

public sealed record CreateTrialEnvironmentsResult : ResultBase
{
    public List<CreateEnvironment.CreateEnvironmentResult> EnvironmentResults { get; init; } = [];
}
