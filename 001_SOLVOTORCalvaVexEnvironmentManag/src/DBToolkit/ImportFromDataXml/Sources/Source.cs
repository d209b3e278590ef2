/*
 * Base for import sources: each supplies a share client to read files from and a tenant name that
 * shows in import logs.
 */
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Abstraction;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.ImportFromDataXml.Sources;

public abstract class Source
{
    internal abstract IShareClient Client { get; }
    internal abstract string TenantName { get; }
}
