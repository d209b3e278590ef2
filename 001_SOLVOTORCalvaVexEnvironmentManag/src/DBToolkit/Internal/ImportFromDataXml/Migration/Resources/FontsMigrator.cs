/*
 * Migrates fonts through the file-resource pipeline, which has no paged fields. Family and style
 * are taken from the data-file entry's attributes and written as two text columns after the base
 * ones.
 */
using System.Xml.Linq;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Resources.Abstraction;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources;
using Npgsql;
using NpgsqlTypes;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Resources;

internal sealed class FontsMigrator : CpoAbstractMigrator<Font>
{
    public FontsMigrator(MigratorConfig config) : base(config)
    {
    }

    /// <summary>
    /// Family comes before Style, and the Write calls below follow the same order.
    /// </summary>
    protected override string TableColumns => base.TableColumns + ", Family, Style";

    protected override void AddResourceSpecificBasicInformation(Font resource, XElement datafileEntry)
    {
        // Either attribute may be absent, which leaves the property null.
        resource.Family = datafileEntry.Attribute("family")?.Value;
        resource.Style = datafileEntry.Attribute("style")?.Value;
    }

    protected override async Task ExportResourceSpecificInformationToSqlAsync(Font resource,
        NpgsqlBinaryImporter writer)
    {
        // The base columns are written first to match TableColumns.
        await base.ExportResourceSpecificInformationToSqlAsync(resource, writer);
        await Write(writer, resource.Family, NpgsqlDbType.Text);
        await Write(writer, resource.Style, NpgsqlDbType.Text);
    }
}
