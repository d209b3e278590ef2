/*
 * Names one data file and its environment. The environment is lower-cased invariantly, so inputs
 * that differ only in case end up identical.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models;

internal sealed class DataFile
{
    public DataFile(string name, string environment)
    {
        Name = name;
        Environment = environment.ToLowerInvariant();
    }

    public string Name { get; set; }
    public string Environment { get; set; }
}
