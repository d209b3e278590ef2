/*
 * Reads and writes PostgreSQL table rows as lists of strings, where the first list is a header of
 * "name:type" entries. Each read opens its own connection inside the lazy
 * ExecuteQueryWithReaderAsync, quotes every value and marks nulls as "[NULL]", with types taken
 * from GetColumnsWithDataTypes. WriteRowsAsync takes the same shape: it reads the header, checks
 * it against the table, then binary-copies the remaining rows. DeleteGhostRecordsAsync also reads
 * a header first, then deletes one record per row by environment and UUID.
 */
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Dasync.Collections;
using Npgsql;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.Database;

internal sealed class DataAccessLayer(string sqlConnectionString)
{
    /// <summary>
    /// Only the existence check runs here; the returned sequence does not query the database until
    /// it is enumerated.
    /// </summary>
    public async Task<IAsyncEnumerable<List<string>>> GetRowsAsync(string table, string environment)
    {
        if (await CheckIfTableExistsAsync(table))
        {
            var query = DatabaseQueryBuilder.SelectAllFromTableWhereEnvironment(table, environment);
            return ExecuteQueryWithReaderAsync(table, query);
        }
        throw new ArgumentException($"Table '{table}' does not exist");
    }

    /// <summary>
    /// No existence check is made, so a missing table only fails once the sequence is enumerated.
    /// </summary>
    public IAsyncEnumerable<List<string>> GetResourceRowsAsync(string table, string environment = null)
    {
        var query = environment != null
            ? DatabaseQueryBuilder.SelectResourcesFromTableWhereEnvironment(table, environment)
            : DatabaseQueryBuilder.SelectResourcesFromTable(table);

        return ExecuteQueryWithReaderAsync(table, query);
    }

    /// <summary>
    /// When the table is missing, this returns null if mandatory is false and throws if it is true.
    /// </summary>
    public async Task<IAsyncEnumerable<List<string>>?> GetRowsAsync(
        string table, string environment, bool mandatory)
    {
        if (await CheckIfTableExistsAsync(table))
        {
            var query = DatabaseQueryBuilder.SelectAllFromTableWhereEnvironment(table, environment);
            return ExecuteQueryWithReaderAsync(table, query);
        }

        return mandatory
            ? throw new ArgumentException($"Table '{table}' does not exist")
            : null;
    }

    public async Task<string> GetMigrationVersionAsync()
    {
        await using var connection = new NpgsqlConnection(sqlConnectionString);
        await connection.OpenAsync();

        var sql = DatabaseQueryBuilder.SelectMigrationVersion();
        await using var command = new NpgsqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();

        // The result of ReadAsync is ignored, so a query that returns no row makes GetString
        // throw.
        await reader.ReadAsync();
        return reader.GetString(0);
    }

    public async Task DeleteGhostRecordsAsync(
        string table, IAsyncEnumerable<IEnumerable<string>> rows)
    {
        await using var enumerator = rows.GetAsyncEnumerator();
        // The first element must be the header row, and the result of MoveNextAsync is not
        // checked.
        await enumerator.MoveNextAsync();

        var header = enumerator.Current.ToList();
        // These uppercase lookups give -1 when the name is absent, and row[-1] then throws on the
        // first data row.
        var environmentIndex = header.IndexOf("ENVIRONMENT");
        var uuidIndex = header.IndexOf("UUID");

        await using var connection = new NpgsqlConnection(sqlConnectionString);
        await connection.OpenAsync();

        while (await enumerator.MoveNextAsync())
        {
            var row = enumerator.Current.ToList();

            // Quotes are trimmed because ReadRow wraps every value in double quotes.
            var environment = row[environmentIndex].Trim('\"');
            var uuid = row[uuidIndex].Trim('\"');

            var sql = DatabaseQueryBuilder.DeleteFromTableWhereWithParameters(table);
            await using var command = new NpgsqlCommand(sql, connection);
            // The parameters are positional, so the order environment then UUID must match the
            // query's placeholders.
            command.Parameters.Add(new NpgsqlParameter { Value = environment });
            command.Parameters.Add(new NpgsqlParameter { Value = uuid });

            await command.ExecuteNonQueryAsync();
        }
    }

    public async Task WriteRowsAsync(
        string table, IAsyncEnumerable<IEnumerable<string>> rows, string? environmentName = null)
    {
        await using var enumerator = rows.GetAsyncEnumerator();
        var header = (await GetImportedHeaderAsync(enumerator)).ToList();

        // Validation runs before a connection opens, so a bad header throws before any data is
        // written.
        await ValidateHeaderAsync(table, header);


        await using var connection = new NpgsqlConnection(sqlConnectionString);
        await connection.OpenAsync();

        // The copy column list drops "id" in the same way the row loop skips it, so the two stay
        // aligned; for example, a header ["id:integer", "name:text"] copies only name.
        var sql = DatabaseQueryBuilder.CopyTableFromStdin(
            table,
            header
                .Select(column => column.Split(':')[0])
                .Where(column => !column.Equals("id")));

        await using var importer = await connection.BeginBinaryImportAsync(sql);

        while (await enumerator.MoveNextAsync())
        {
            var row = enumerator.Current.ToList();

            await importer.StartRowAsync();
            for (var i = 0; i < row.Count; i++)
            {
                var cell = row[i];

                // Cell i is typed by header[i], so every row must follow the header's column
                // order.
                var columns = header[i].Split(':');
                var name = columns[0];

                if (name.Equals("id")) continue;

                // The override replaces the cell before the null check, so a "[NULL]" environment
                // becomes environmentName.
                if (environmentName != null && name.Equals("environment")) cell = environmentName;

                var type = columns[1];

                // "[NULL]" is the null marker that ReadRow produces; other cells are unquoted,
                // converted, and written with the header's type name.
                if (cell.Equals("[NULL]")) await importer.WriteNullAsync();
                else await importer.WriteAsync(PostgresDatatypeParser.Convert(cell.Trim('\"'), type), type);
            }
        }

        // In Npgsql, an importer disposed without CompleteAsync cancels the import, so no rows are
        // stored.
        await importer.CompleteAsync();
    }

    private static async Task<IEnumerable<string>> GetImportedHeaderAsync(IAsyncEnumerator<IEnumerable<string>> enumerator)
    {
        await enumerator.MoveNextAsync();

        return enumerator.Current;
    }

    private async Task ValidateHeaderAsync(string table, IEnumerable<string> header)
    {
        var columns = await GetColumnsWithDataTypes(table);

        foreach (var column in header)
        {
            // A header entry without ':' makes attributes[1] throw.
            var attributes = column.Split(':');

            var name = attributes[0];
            var type = attributes[1];

            // Names are compared in uppercase, matching the dictionary keys, while types must
            // match exactly; the header's "id" column must also exist in the table.
            if (!columns.TryGetValue(name.ToUpperInvariant(), out var dataType))
            {
                throw new ArgumentException($"Column {name} does not exist in table {table}, possible data loss");
            }

            if (dataType != type)
            {
                throw new ArgumentException($"Column type of {name} {type} does not match database data type {dataType}");
            }
        }
    }

    private async Task<bool> CheckIfTableExistsAsync(string table)
    {
        await using var connection = new NpgsqlConnection(sqlConnectionString);
        await connection.OpenAsync();

        var sql = DatabaseQueryBuilder.SelectExistsFromTable(table);
        await using var command = new NpgsqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();

        await reader.ReadAsync();

        return reader.GetBoolean(0);
    }

    private async Task<Dictionary<string, string>> GetColumnsWithDataTypes(string table)
    {
        await using var connection = new NpgsqlConnection(sqlConnectionString);
        await connection.OpenAsync();

        var sql = DatabaseQueryBuilder.SelectDataTypesFromTable(table);
        await using var command = new NpgsqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();

        var dataTypes = new Dictionary<string, string>();

        // The first field is the column name, uppercased for case-insensitive lookup; Add throws
        // if two names collide after uppercasing.
        while (await reader.ReadAsync())
            dataTypes.Add(
                reader.GetString(0).ToUpper(CultureInfo.InvariantCulture),
                reader.GetString(1));

        return dataTypes;
    }

    private async IAsyncEnumerable<string> GetHeaderAsync(NpgsqlDataReader reader, string table)
    {
        var columns = await reader.GetColumnSchemaAsync();
        var columnsWithDataType = await GetColumnsWithDataTypes(table);

        foreach (var column in columns)
        {
            // The indexer throws if a result column is missing from the type map.
            var dataType = columnsWithDataType[column.ColumnName.ToUpper(CultureInfo.InvariantCulture)];

            yield return $"{column.ColumnName}:{dataType}";
        }
    }

    /// <summary>
    /// Each value is quoted in invariant culture, so 1.5 becomes "\"1.5\"", and DBNull becomes
    /// "[NULL]".
    /// </summary>
    private static List<string> ReadRow(IDataRecord reader)
    {
        var row = new List<string>();

        for (var i = 0; i < reader.FieldCount; i++)
        {
            var value = reader.GetValue(i);

            row.Add(Convert.IsDBNull(value)
                ? "[NULL]"
                : '\"' + Convert.ToString(value, CultureInfo.InvariantCulture) + '\"');
        }

        return row;
    }

    /// <summary>
    /// The connection opens on the first MoveNextAsync and is disposed when enumeration ends or the
    /// enumerator is disposed; the first item yielded is the header.
    /// </summary>
    private async IAsyncEnumerable<List<string>> ExecuteQueryWithReaderAsync(string table, string query)
    {
        await using var connection = new NpgsqlConnection(sqlConnectionString);
        await connection.OpenAsync();

        await using var command = new NpgsqlCommand(query, connection);
        await using var reader = await command.ExecuteReaderAsync();

        // store reader header
        yield return await GetHeaderAsync(reader, table).ToListAsync();

        while (await reader.ReadAsync())
        {
            yield return ReadRow(reader);
        }
    }
}
