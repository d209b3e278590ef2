/*
 * Turns a CSV text value into the .NET value for a named PostgreSQL column type, so imported rows
 * can be bound with their proper types. Type names not listed pass through as the original string.
 */
using System.Globalization;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal;

internal static class PostgresDatatypeParser
{
    public static object Convert(string value, string dataType)
    {
        // NumberStyles.Any with the invariant culture accepts signs, thousands separators,
        // exponents and a currency symbol, so "1,234.5" parses as 1234.5 for numeric. Text that
        // cannot be parsed throws FormatException.
        const NumberStyles DEFAULT_PARSE_STYLE = NumberStyles.Any;
        var provider = CultureInfo.InvariantCulture;

        object newValue;

        switch (dataType)
        {
            case "bigint":
                newValue = long.Parse(value, DEFAULT_PARSE_STYLE, provider);
                break;

            case "integer":
                newValue = int.Parse(value, DEFAULT_PARSE_STYLE, provider);
                break;

            case "smallint":
                newValue = short.Parse(value, DEFAULT_PARSE_STYLE, provider);
                break;

            case "numeric":
            case "decimal":
                newValue = decimal.Parse(value, DEFAULT_PARSE_STYLE, provider);
                break;

            case "real":
                newValue = float.Parse(value, DEFAULT_PARSE_STYLE, provider);
                break;

            case "double precision":
                newValue = double.Parse(value, DEFAULT_PARSE_STYLE, provider);
                break;

            case "boolean":
                newValue = bool.Parse(value);
                break;

            case "uuid":
                newValue = Guid.Parse(value);
                break;

            case "timestamp without time zone":
                newValue = DateTime.Parse(value, provider);
                break;

            case "timestamp with time zone":
                // Text without an offset is taken as UTC and text with one is converted to UTC, so
                // the result always has Kind Utc.
                newValue = DateTime.Parse(value, provider, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                break;

            default:
                newValue = value;
                break;
        }

        return newValue;
    }
}
