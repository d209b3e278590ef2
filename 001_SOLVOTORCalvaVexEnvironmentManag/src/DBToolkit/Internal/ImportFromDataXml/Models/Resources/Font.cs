/*
 * Adds the font family and style, both optional attribute strings, to the file timestamp and size
 * fields.
 */
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources.Abstraction;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources;

internal sealed class Font : CpoResource
{
    public string? Family { get; set; }
    public string? Style { get; set; }
}
