/*
 * Builds the PostgreSQL statements the toolkit runs, as plain strings. They cover selects filtered
 * by resource type or environment, schema lookups in information_schema, the newest applied
 * migration, a binary COPY for bulk loading and a parameterized delete. Table names are wrapped in
 * double quotes so mixed-case names keep their case. Environment values are inlined and compared
 * case-insensitively through lower(), not as patterns. No method holds state, so they can be called
 * in any order.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.Database
{
    internal static class DatabaseQueryBuilder
    {
        public static string SelectResourcesFromTable(string table)
        {
            return $@"SELECT * FROM ""{table}"" WHERE ""type"" = 0;";
        }

        public static string SelectResourcesFromTableWhereEnvironment(string table, string environment)
        {
            // Doubling each single quote keeps the environment value inside the SQL string
            // literal; lower() compares without case, and % or _ in the value match only
            // themselves.
            return $@"SELECT * FROM ""{table}"" WHERE ""type"" = 0 AND lower(""environment"") = lower('{environment?.Replace("'", "''")}');";
        }

        public static string SelectAllFromTableWhereEnvironment(string table, string environment)
        {
            return $@"SELECT * FROM ""{table}"" WHERE lower(""environment"") = lower('{environment?.Replace("'", "''")}');";
        }

        // https://dba.stackexchange.com/questions/166170/check-if-table-exists-within-a-postgres-function
        public static string SelectExistsFromTable(string table)
        {
            return $@"SELECT EXISTS (SELECT 1 FROM information_schema.tables WHERE table_schema = 'public' AND table_name = '{table}');";
        }

        // https://stackoverflow.com/questions/483596/get-table-structure
        public static string SelectDataTypesFromTable(string table)
        {
            return $@"SELECT column_name, data_type FROM information_schema.columns WHERE table_name = '{table}';";
        }

        // https://stackoverflow.com/questions/11625967/how-to-get-max-value-of-a-column-in-postgresql
        public static string SelectMigrationVersion()
        {
            // Sorting the ids as text and taking one row yields the newest migration, because
            // Entity Framework migration ids start with a sortable timestamp.
            return $@"SELECT migration_id FROM ""__EFMigrationsHistory"" ORDER BY migration_id DESC LIMIT 1;";
        }

        public static string CopyTableFromStdin(string table, IEnumerable<string> columns)
        {
            // Column names are joined unquoted, so columns a and b on table t give COPY "t" (a, b)
            // FROM STDIN (FORMAT BINARY); the caller must write binary rows in that same column
            // order.
            return $@"COPY ""{table}"" ({string.Join(", ", columns)}) FROM STDIN (FORMAT BINARY);";
        }

        // https://stackoverflow.com/questions/4253367/how-to-escape-a-for-like-in-sqlalchemy
        public static string DeleteFromTableWhereWithParameters(string table)
        {
            // $1 and $2 are positional parameters bound by the caller; $2 is cast to uuid so a
            // text value can be passed.
            return $@"DELETE FROM ""{table}"" WHERE lower(""environment"") = lower($1) AND ""uuid"" = $2::uuid;";
        }
    }
}
