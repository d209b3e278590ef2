/*
 * Migrates documents through the paged-resource pipeline. The last accepted version and the
 * document version are read directly from the data-file entry's attributes and appended as two
 * text columns after the base ones.
 */
using System.Xml.Linq;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Resources.Abstraction;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources;
using Npgsql;
using NpgsqlTypes;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Resources;

internal sealed class DocumentsMigrator : CpoPagedResourceMigrator<Document>
{
    public DocumentsMigrator(MigratorConfig config) : base(config)
    {
    }

    /// <summary>
    /// This order must match the two Write calls below.
    /// </summary>
    protected override string TableColumns => base.TableColumns + ", Last_Accepted_Version, Document_Version";

    protected override void AddResourceSpecificBasicInformation(Document resource, XElement datafileEntry)
    {
        // A missing attribute leaves the property null instead of failing.
        resource.LastAcceptedVersion = datafileEntry.Attribute("lastAcceptedVersion")?.Value;
        resource.DocumentVersion = datafileEntry.Attribute("documentVersion")?.Value;
    }

    protected override async Task ExportResourceSpecificInformationToSqlAsync(Document resource,
        NpgsqlBinaryImporter writer)
    {
        // The base values go first so that each row stays aligned with TableColumns.
        await base.ExportResourceSpecificInformationToSqlAsync(resource, writer);
        await Write(writer, resource.LastAcceptedVersion, NpgsqlDbType.Text);
        await Write(writer, resource.DocumentVersion, NpgsqlDbType.Text);
    }
}
