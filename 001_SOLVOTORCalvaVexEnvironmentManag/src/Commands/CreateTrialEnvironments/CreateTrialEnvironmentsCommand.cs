/*
 * Input for creating trial environments: the subscriptions, one environment each, and their target
 * region.
 */
using System.Collections.Immutable;


namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.CreateTrialEnvironments;

public sealed record CreateTrialEnvironmentsCommand : CommandBase<CreateTrialEnvironmentsResult>
{
    public ImmutableList<Guid> SubscriptionGuids { get; init; }
    public Region Region { get; init; }
}
