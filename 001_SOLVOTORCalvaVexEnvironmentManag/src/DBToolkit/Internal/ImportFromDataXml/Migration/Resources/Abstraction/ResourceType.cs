/*
 * What a resource row stands for, as stored in the "type" column: 0 for a file, 1 for a folder
 * (DatabaseQueryBuilder reads files as "type" = 0). Declared in the migrators' namespace, so here it
 * takes the place of the resource kinds of Models.ResourceType.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Resources.Abstraction;

internal enum ResourceType
{
    File = 0,
    Folder = 1
}
