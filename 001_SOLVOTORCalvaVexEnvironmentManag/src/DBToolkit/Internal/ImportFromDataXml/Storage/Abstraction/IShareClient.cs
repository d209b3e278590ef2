/*
 * Hands out a directory client for a directory path in the share.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Abstraction;

internal interface IShareClient
{
    IDirectoryClient GetDirectoryClient(string directoryPath);
}
