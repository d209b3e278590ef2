/*
 * Adds the last accepted version and the document version to the paged resource fields, both as
 * raw attribute strings.
 */
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources.Abstraction;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources;

internal sealed class Document : CpoPagedResource
{
    public string? LastAcceptedVersion { get; set; }

    public string? DocumentVersion { get; set; }
}
