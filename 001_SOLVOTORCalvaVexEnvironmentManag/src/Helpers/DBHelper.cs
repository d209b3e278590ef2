/*
 * Finds and clears, for one environment, the asset records whose info field holds text. One method
 * returns their IDs, and the other sets that field to null. Both use the same filter, so the list
 * names the rows that a later update changes, provided the data does not change in between. Each
 * call opens its own connection and disposes it on return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;

namespace SOLVOTOR.CalvaVex.Environment.Management.Helpers
{
    internal static class DBHelper
    {
        internal static async Task<List<Guid>> GetListOfBrokenInfoAssetsIdAsync(string environmentName, string dbConnectionString, Action<string>? log = null)
        {
            log?.Invoke($"Getting of list of broken info for assets for environment '{environmentName}' from DB...");

            List<Guid> listOfBrokenInfoAssetsId = new List<Guid>();

            await using var connection = new NpgsqlConnection(dbConnectionString);

            await connection.OpenAsync();

            // The environment is matched case-insensitively through lower(), so % or _ in the name
            // match only themselves. The filter skips info that is null or empty, and any info containing
            // "Clipping" in any case. The name is bound as positional parameter $1.
            await using (var command = new NpgsqlCommand(@"SELECT uuid FROM assets WHERE lower(environment) = lower($1) AND info is not null AND info !='' AND info not ILIKE '%Clipping%'", connection))
            {
                command.Parameters.Add(new NpgsqlParameter { Value = environmentName });

                await using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Reads the uuid column as a Guid.
                        listOfBrokenInfoAssetsId.Add(reader.GetGuid(0));
                    }
                }
            }

            log?.Invoke($"Got of list of broken info for assets for environment '{environmentName}' from the DB.");

            return listOfBrokenInfoAssetsId;
        }

        internal static async Task UpdateAssetsInfoFieldInDatabaseToNullAsync(string environmentName, string dbConnectionString, Action<string> log)
        {
            log?.Invoke($"Updating assets 'info' field in database to 'null' ...");

            await using var connection = new NpgsqlConnection(dbConnectionString);

            await connection.OpenAsync();

            await using (var command = new NpgsqlCommand("UPDATE assets SET info = null WHERE lower(environment) = lower($1) AND info is not null AND info != '' AND info not ilike '%Clipping%'", connection))
            {
                command.Parameters.Add(new NpgsqlParameter { Value = environmentName });

                // The count of changed rows, which is zero when nothing matches.
                int rowsUpdated = await command.ExecuteNonQueryAsync();

                log?.Invoke($"Updated {rowsUpdated} 'info' fields in database to 'null'");
            }
        }
    }
}
