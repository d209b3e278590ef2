/*
 * Adds page count, resolution, width, height, metadata and box data to the file fields; only code
 * in this assembly can set them.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources.Abstraction;

internal class CpoPagedResource : CpoResource
{
    public int? NumPages { get; internal set; }

    public double? Resolution { get; internal set; }

    public double? Width { get; internal set; }

    public double? Height { get; internal set; }

    public string? MetaData { get; internal set; }

    public string? Boxes { get; internal set; }
}
