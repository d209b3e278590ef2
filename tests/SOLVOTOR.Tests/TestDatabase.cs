/*
 * The test PostgreSQL server, found through POSTGRES_CONNECTION_STRING (set by scripts/test.sh),
 * with small helpers to seed and read rows. Tests that use it share one collection, so that
 * CleanAllAsync never runs beside another test's rows.
 */
using Npgsql;
using Xunit;

namespace SOLVOTOR.Tests;

[CollectionDefinition("database")]
public class DatabaseCollection
{
}

internal static class TestDatabase
{
    public static string ConnectionString =>
        System.Environment.GetEnvironmentVariable("POSTGRES_CONNECTION_STRING")
        ?? throw new InvalidOperationException("POSTGRES_CONNECTION_STRING is not set: run the tests through scripts/test.sh");

    public static string NewEnvironmentName(string prefix) => $"{prefix}-{Guid.NewGuid():N}"[..20];

    public static async Task ExecuteAsync(string sql, params object[] values)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        foreach (var value in values)
            command.Parameters.Add(new NpgsqlParameter { Value = value });
        await command.ExecuteNonQueryAsync();
    }

    public static async Task<List<object?[]>> QueryAsync(string sql, params object[] values)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        foreach (var value in values)
            command.Parameters.Add(new NpgsqlParameter { Value = value });
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<object?[]>();
        while (await reader.ReadAsync())
        {
            var row = new object?[reader.FieldCount];
            for (var i = 0; i < row.Length; i++)
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }

        return rows;
    }

    public static async Task<long> CountAsync(string table, string environment) =>
        (long)(await QueryAsync($"SELECT count(*) FROM {table} WHERE environment = $1", environment))[0][0]!;

    /// <summary>
    /// One file row of the given table, with the columns every table has.
    /// </summary>
    public static Task InsertFileRowAsync(string table, string environment, Guid uuid, string path) =>
        ExecuteAsync($"INSERT INTO {table} (uuid, environment, name, path, parent_path, tree_depth, type) VALUES ($1, $2, $3, $4, '', 1, 0)",
            uuid, environment, Path.GetFileName(path), path);
}
