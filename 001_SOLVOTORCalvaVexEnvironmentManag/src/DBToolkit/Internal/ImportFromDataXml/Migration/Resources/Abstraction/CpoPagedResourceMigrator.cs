/*
 * Adds page count, resolution, width, height and the raw metaData and boxes XML of paged resources
 * to the file-level fields. Each step first calls the base step. The parent's columns and values
 * therefore come first, and the paged ones follow in the order listed in TableColumns.
 */
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Folders;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources.Abstraction;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Parsing;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Models;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Xml.Linq;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Resources.Abstraction;

internal abstract class CpoPagedResourceMigrator<TResource>(MigratorConfig config) : CpoAbstractMigrator<TResource>(config) where TResource : CpoPagedResource, new()
{
	protected override string TableColumns => base.TableColumns + ", Num_Pages, Resolution, Width, Height, Meta_Data, Boxes";

	protected override void AddResourceSpecificExtendedInformation(TResource resource, XDocument xmlDocument)
	{
		base.AddResourceSpecificExtendedInformation(resource, xmlDocument);
		resource.NumPages = ResourceParser.ParseInt(xmlDocument.Root.Attribute("numPages")?.Value);
		resource.Resolution = ResourceParser.ParseDouble(xmlDocument.Root.Attribute("resolution")?.Value);
		resource.Width = ResourceParser.ParseDouble(xmlDocument.Root.Attribute("width")?.Value);
		resource.Height = ResourceParser.ParseDouble(xmlDocument.Root.Attribute("height")?.Value);
		// XElement.ToString keeps the element's own tag along with its children, so the stored
		// text is a whole XML fragment. An absent element leaves the value null.
		resource.MetaData = xmlDocument.Root.Element("metaData")?.ToString();
		resource.Boxes = xmlDocument.Root.Element("boxes")?.ToString();
	}

	protected override async Task ExportResourceSpecificInformationToSqlAsync(TResource resource, NpgsqlBinaryImporter writer)
	{
		await base.ExportResourceSpecificInformationToSqlAsync(resource, writer);
		await Write(writer, resource.NumPages, NpgsqlDbType.Integer);
		// Resolution, width and height are parsed as double but sent as real, so the database
		// keeps them at single precision.
		await Write(writer, resource.Resolution, NpgsqlDbType.Real);
		await Write(writer, resource.Width, NpgsqlDbType.Real);
		await Write(writer, resource.Height, NpgsqlDbType.Real);
		await Write(writer, resource.MetaData, NpgsqlDbType.Text);
		await Write(writer, resource.Boxes, NpgsqlDbType.Text);
	}
}
