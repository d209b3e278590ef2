/*
 * Extends the base migration for file-backed resources with three columns: the file size and index
 * time, both read from root attributes of each resource's XML, and a flag that marks every row as
 * legacy. Folders are found by a folder exporter that walks each environment's resource folder
 * with 32 parallel workers.
 */
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Folders;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Models.Resources.Abstraction;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Parsing;
using SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Storage.Models;
using Npgsql;
using NpgsqlTypes;
using System.Xml.Linq;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Migration.Resources.Abstraction;

internal abstract class CpoAbstractMigrator<TResource>(MigratorConfig config) : BaseMigrator<TResource>(config, new CpoFolderExporter(config.Logger, config.Source.Client, 32, BaseMigrator<TResource>.ResourceName)) where TResource : CpoResource, new()
{

	protected override string TableColumns => base.TableColumns + ", Timestamp_File_Info_Refreshed, File_Size, Is_Legacy_Record";

	protected override void AddResourceSpecificExtendedInformation(TResource resource, XDocument xmlDocument)
	{
		resource.FileSize = ResourceParser.ParseSize(xmlDocument.Root.Attribute("fileSize")?.Value);
		resource.TimestampFileInfoRefreshed = ResourceParser.ParseDate(xmlDocument.Root.Attribute("fileIndexed")?.Value);
	}

	protected override async Task ExportResourceSpecificInformationToSqlAsync(TResource resource, NpgsqlBinaryImporter writer)
	{
		// The binary import matches values to columns by position, so these writes must stay in
		// the same order as the names appended to TableColumns.
		await Write(writer, resource.TimestampFileInfoRefreshed, NpgsqlDbType.Timestamp);
		await Write(writer, resource.FileSize, NpgsqlDbType.Bigint);
		await Write(writer, true, NpgsqlDbType.Boolean);
	}
}
