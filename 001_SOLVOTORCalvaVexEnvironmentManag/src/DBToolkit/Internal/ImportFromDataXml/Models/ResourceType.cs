/*
 * Four resource kinds. Assets comes first, so it is the enum's default value.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models;

/// <summary>
/// Resources to import from DXF
/// </summary>
internal enum ResourceType
{
    Assets,
    Documents,
    Fonts,
    Templates
}
