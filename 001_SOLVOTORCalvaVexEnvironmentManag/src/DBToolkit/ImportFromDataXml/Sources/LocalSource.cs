/*
 * Supplies an import source that reads from a local data directory, wrapping it in a new local
 * share client on every read of Client and always reporting the tenant name "local".
 */
using System;
using System.IO;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Abstraction;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Local;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.ImportFromDataXml.Sources;

public sealed class LocalSource : Source
{
    private readonly string dataDirectoryPath;

    public LocalSource(string dataDirectoryPath)
    {
        this.dataDirectoryPath = dataDirectoryPath;
    }

    internal override IShareClient Client => new LocalShareClient(new DirectoryInfo(dataDirectoryPath));

    internal override string TenantName => "local";
}
