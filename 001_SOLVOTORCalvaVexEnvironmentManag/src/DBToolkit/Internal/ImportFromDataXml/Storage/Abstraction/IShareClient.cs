/*
 * Hands out a directory client for the string it is given.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Abstraction;

internal interface IShareClient
{
    IDirectoryClient GetDirectoryClient(string v);
}
