/*
 * Result record for an environment import that adds no members; its text form only changes the
 * type name, giving "ImportEnvironmentResult { DryRun = True, Log = ... }".
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.ImportEnvironment;

public sealed record ImportEnvironmentResult : ResultBase;
