/*
 * Supplies an import source backed by an Azure file share, building a new share client on every
 * read of Client.
 */
using System;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Abstraction;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Azure;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.ImportFromDataXml.Sources;

public sealed class AzureFilesSource : Source
{
    private readonly string connectionString;
    private readonly string shareName;

    public AzureFilesSource(string connectionString, string shareName)
    {
        this.connectionString = connectionString;
        this.shareName = shareName;
    }

    internal override IShareClient Client => new AzureShareClient(connectionString, shareName);

    /// <summary>
    /// Removes the first six characters, the length of "share-", without checking the prefix, so
    /// "share-acme" gives "acme" and a name shorter than six characters throws.
    /// </summary>
    internal override string TenantName => shareName.Remove(0, "share-".Length);
}
