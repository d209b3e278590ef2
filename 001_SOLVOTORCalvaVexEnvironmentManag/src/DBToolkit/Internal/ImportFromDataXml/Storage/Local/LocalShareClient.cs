/*
 * Acts as the share root for a local data folder, joining each requested subfolder to the folder's
 * full path. Under Path.Combine a rooted subFolder replaces that path entirely.
 */
using System.IO;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Abstraction;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Local;

internal sealed class LocalShareClient : IShareClient
{
    private readonly DirectoryInfo dataFolder;

    public LocalShareClient(DirectoryInfo dataFolder)
    {
        this.dataFolder = dataFolder;
    }

    public IDirectoryClient GetDirectoryClient(string subFolder)
    {
        return new LocalDirectoryClient(Path.Combine(dataFolder.FullName, subFolder));
    }
}
