/*
 * Deletes environment rows from a set of PostgreSQL tables, either all rows or only rows whose
 * environment column matches a name. Both methods open one connection, run one DELETE per table in
 * list order and log how many rows each removed. No transaction is used, so tables already cleared
 * stay cleared if a later statement fails.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit;

public sealed class Cleaner
{
	/// <summary>
	/// Allows a plain or schema-qualified identifier such as public.assets; names with spaces,
	/// quotes or semicolons fail.
	/// </summary>
	private static readonly Regex TableNamePattern =
		new(@"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$");

	private readonly ILogger<Cleaner> logger;

	private readonly string sqlConnectionString;

	private readonly IReadOnlyCollection<string> tables = new List<string>
	{
		"assets",
		"fonts",
		"documents",
		"templates",
		"template_collections"
	};

	public Cleaner(
		string sqlConnectionString,
		ILogger<Cleaner> logger,
		IReadOnlyCollection<string>? tables = null)
	{
		this.sqlConnectionString = sqlConnectionString;
		this.logger = logger;
		if (tables != null)
		{
			this.tables = tables;
		}
	}

	public async Task CleanAllAsync()
	{
		logger.LogInformation("Cleaning ALL environment data from DB...");

		await using var connection = new NpgsqlConnection(this.sqlConnectionString);
		await connection.OpenAsync();

		foreach (var table in tables)
		{
			// Table names cannot be bound as parameters, so only names that pass the pattern are
			// placed into the SQL text.
			if (!IsValidTableName(table))
			{
				logger.LogWarning("Skipping invalid table name {TableName}", table);
				continue;
			}

			await using var command = new NpgsqlCommand($"DELETE FROM {table}", connection);
			var deleted = await command.ExecuteNonQueryAsync();

			logger.LogInformation("Deleted {DeletedRows} rows from table {TableName}", deleted, table);
		}
	}

	public async Task CleanEnvironmentAsync(string environmentName = null)
	{
		logger.LogInformation("Cleaning data for environment '{EnvironmentName}' from DB...", environmentName);

		await using var connection = new NpgsqlConnection(this.sqlConnectionString);
		await connection.OpenAsync();

		foreach (var table in tables)
		{
			if (!IsValidTableName(table))
			{
				logger.LogWarning("Skipping invalid table name {TableName}", table);
				continue;
			}

			// lower() on both sides compares case-insensitively, with no pattern wildcards, and the
			// name is bound as the positional parameter $1 rather than inserted into the text.
			await using var command = new NpgsqlCommand($"DELETE FROM {table} WHERE lower(environment) = lower($1)", connection);
			command.Parameters.Add(new NpgsqlParameter { Value = environmentName });
			var deleted = await command.ExecuteNonQueryAsync();

			logger.LogInformation("Deleted {DeletedRows} rows from table {TableName}", deleted, table);
		}
	}

	private static bool IsValidTableName(string table)
	{
		return table != null && TableNamePattern.IsMatch(table);
	}
}
