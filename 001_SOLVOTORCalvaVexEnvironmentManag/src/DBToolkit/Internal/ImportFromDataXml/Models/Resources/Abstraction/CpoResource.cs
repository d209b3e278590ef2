/*
 * Adds an optional file-info refresh time and file size to the base resource.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources.Abstraction;

internal class CpoResource : Resource
{
    public DateTime? TimestampFileInfoRefreshed { get; set; }

    public long? FileSize { get; set; }
}
