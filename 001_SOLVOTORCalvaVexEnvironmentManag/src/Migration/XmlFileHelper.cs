/*
 * Downloads an XML file from a file share into memory, lets a caller change the parsed document,
 * and uploads the result, creating any missing parent directories first. ModifyXmlAsync chains
 * ReadXmlDocumentAsync and SaveXmlDocumentAsync. Both transfers use an empty access condition, so
 * the upload replaces whatever is stored at that moment.
 */
using System.Xml;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.File;
using Microsoft.Azure.Storage.Shared.Protocol;

namespace SOLVOTOR.CalvaVex.Environment.Management.Migration;

internal static class XmlFileHelper
{
    public static async Task ModifyXmlAsync(CloudFile file, Action<XmlDocument> modifyAction)
    {
        XmlDocument xmlDocument = await ReadXmlDocumentAsync(file);

        modifyAction(xmlDocument);

        await SaveXmlDocumentAsync(xmlDocument, file);
    }

    public static async Task<XmlDocument> ReadXmlDocumentAsync(CloudFile file)
    {
        await using MemoryStream memStream = new MemoryStream();

        // Content MD5 validation is turned off, so a stored checksum that does not match the
        // content does not fail the read.
        await file.DownloadToStreamAsync(
            memStream,
            AccessCondition.GenerateEmptyCondition(),
            new FileRequestOptions
            {
                ChecksumOptions = new ChecksumOptions
                {
                    DisableContentMD5Validation = true
                }
            },
            new OperationContext());

        // The download leaves the stream positioned at its end, so it is rewound to let Load read
        // from the start.
        memStream.Position = 0;

        XmlDocument xmlDocument = new XmlDocument();
        xmlDocument.Load(memStream);

        return xmlDocument;
    }

    public static async Task SaveXmlDocumentAsync(XmlDocument xmlDocument, CloudFile file)
    {
        await using MemoryStream memStream = new MemoryStream();

        xmlDocument.Save(memStream);

        // The stream is rewound for the same reason, so the upload sends the saved bytes from the
        // beginning.
        memStream.Position = 0;

        // An upload into a directory that does not exist fails, so the whole parent chain is
        // created first.
        if (file.Parent is not null)
        {
            await CreateDirectoryRecursivelyAsync(file.Parent);
        }

        // StoreContentMD5 makes the service keep a checksum of the uploaded content.
        await file.UploadFromStreamAsync(
            memStream,
            AccessCondition.GenerateEmptyCondition(),
            new FileRequestOptions
            {
                ChecksumOptions = new ChecksumOptions
                {
                    StoreContentMD5 = true
                }
            },
            new OperationContext());
    }

    /// <summary>
    /// Recurses to the top of the chain first, so directories are created from the root down, each
    /// only if it is absent.
    /// </summary>
    private static async Task CreateDirectoryRecursivelyAsync(CloudFileDirectory directory)
    {
        if (directory.Parent is not null)
        {
            await CreateDirectoryRecursivelyAsync(directory.Parent);
        }

        await directory.CreateIfNotExistsAsync();
    }
}
