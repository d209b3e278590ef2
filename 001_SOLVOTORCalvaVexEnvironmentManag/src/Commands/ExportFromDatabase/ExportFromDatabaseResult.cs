/*
 * Result record for the database export command; it adds nothing to ResultBase.
 */
using System.Collections.Immutable;


namespace SOLVOTOR.CalvaVex.Environment.Management.Commands.ExportFromDatabase;

public sealed record ExportFromDatabaseResult : ResultBase;
