/*
 * Carries the fields every migrated resource shares: its identity, name, place in the tree, type,
 * and the data file and index it came from.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources.Abstraction;

internal class Resource
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string RelativePath { get; set; }
    public string ParentPath { get; set; }
    public int TreeDepth { get; set; }
    public int Type { get; set; }
    public DataFile DataFile { get; set; }
    public long DatafileRelativeIndex { get; set; }
}
