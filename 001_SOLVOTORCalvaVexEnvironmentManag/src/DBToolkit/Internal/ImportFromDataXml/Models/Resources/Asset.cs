/*
 * Holds an asset's extra fields: the subject and point-of-interest XML taken from extended data,
 * and the info text read from file storage.
 */
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources.Abstraction;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources;

internal sealed class Asset : CpoPagedResource
{
    public string? Subject { get; set; }
    public string? PointOfInterest { get; set; }
    public string? AssetInfo { get; set; }
}
