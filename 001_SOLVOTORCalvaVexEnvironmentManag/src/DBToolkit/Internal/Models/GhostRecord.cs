/*
 * Holds one record's resource type, environment and path, plus two string lists, Columns and
 * Header. Every property defaults to empty rather than null.
 */
using System.Collections.Generic;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.Models;

internal sealed class GhostRecord
{
    public string ResourceType { get; init; } = string.Empty;
    public string Environment { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public List<string> Columns { get; init; } = new();
    public List<string> Header { get; init; } = new();
}
