/*
 * Reads and edits an environment's XML data on a file share: it finds a user record by name,
 * appends a user record, and sets the environment's closed flag. Every edit loads the whole file
 * and uploads it again through XmlFileHelper.
 */
using System.Linq;
using System.Xml;
using Microsoft.Azure.Storage.File;
using static SOLVOTOR.CalvaVex.Environment.Management.Migration.XmlFileHelper;

namespace SOLVOTOR.CalvaVex.Environment.Management.Migration;

internal static class PublisherXmlHelper
{
    public static async Task<XmlElement?> GetUserAsync(CloudFileDirectory envDir, string userName)
    {
        XmlNodeList xmlNodes = (await ReadXmlDocumentAsync(envDir.GetFileReference("Resources/Users/data.xml"))).SelectNodes("Users/items/item");

        // Returns the first item whose name attribute matches exactly, case included. It returns
        // null when no item matches, and items with no name attribute never match.
        return xmlNodes.OfType<XmlElement>().FirstOrDefault(element => element.Attributes["name"]?.Value == userName);
    }

    public static Task MergeInUserAsync(CloudFileDirectory envDir, XmlElement userXml)
    {
        return ModifyXmlAsync(
            envDir.GetFileReference("Resources/Users/data.xml"),
            xmlDoc =>
            {
                // The element may belong to another document, so it is deep-imported first,
                // because appending a node from a foreign document throws.
                XmlElement xml = (XmlElement)xmlDoc.ImportNode(userXml, true);
                xmlDoc["Users"]["items"].AppendChild(xml);
            });
    }

    public static async Task SetEnvironmentLockAsync(CloudFileDirectory envDir, bool lockEnvironment, bool dryRun)
    {
        await ModifyXmlAsync(
            envDir.GetFileReference("config/environment_settings.xml"),
            xmlDoc =>
            {
                XmlElement settingsElement = xmlDoc["settings"];
                // On a dry run the settings file is still read and uploaded again, unchanged.
                if (!dryRun)
                {
                    settingsElement.SetAttribute("closed", lockEnvironment.ToString());
                }
            });
    }
}
