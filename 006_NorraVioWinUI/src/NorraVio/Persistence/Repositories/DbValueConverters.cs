/*
 * Converts values between the models and the SQLite column values read and written through
 * Microsoft.Data.Sqlite. Dates are written as UTC text in ISO-8601 form and read back as UTC
 * DateTime, bools as 1 or 0, and enums as their member names. Each reader accepts several stored
 * shapes and returns null, false or a fallback when a value is missing, blank or unreadable,
 * instead of throwing. The exception is IntFromDb, which throws on overflow. The DbNullIfNull
 * overloads turn null into DBNull.Value for command parameters.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorraVio.Models;

namespace NorraVio.Persistence.Repositories;

public static class DbValueConverters
{
    /// <summary>
    /// Seven fraction digits keep full tick precision, and K writes "Z" for UTC values, so the
    /// stored text parses back unchanged in DateTimeFromDb.
    /// </summary>
    private const string IsoFormat = "yyyy-MM-ddTHH:mm:ss.fffffffK";

    public static string? DateTimeToDb(DateTime? value)
    {
        if (value is null)
        {
            return null;
        }

        // An unspecified kind is taken to be UTC already and only relabelled, not shifted; a local
        // value is converted.
        var utcValue = value.Value.Kind switch
        {
            DateTimeKind.Utc => value.Value,
            DateTimeKind.Local => value.Value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value.Value, DateTimeKind.Utc)
        };

        return utcValue.ToString(IsoFormat, CultureInfo.InvariantCulture);
    }

    public static DateTime? DateTimeFromDb(object? value)
    {
        if (value is null || value is DBNull)
        {
            return null;
        }

        var raw = value.ToString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Values stored without a zone are treated as UTC.
        if (DateTime.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        return null;
    }

    public static int BoolToDb(bool value) => value ? 1 : 0;

    public static bool BoolFromDb(object? value)
    {
        if (value is null || value is DBNull)
        {
            return false;
        }

        // Strings go through int parsing first, so "2" reads as true, and "True" or "false" go
        // through bool parsing. A double or other unlisted type reads as false.
        return value switch
        {
            bool b => b,
            long l => l != 0,
            int i => i != 0,
            short s => s != 0,
            byte b => b != 0,
            string s when int.TryParse(s, out var parsed) => parsed != 0,
            string s when bool.TryParse(s, out var parsed) => parsed,
            _ => false
        };
    }

    /// <summary>
    /// Names are stored rather than numbers, so renaming an enum member makes existing rows that
    /// hold the old name parse to the fallback.
    /// </summary>
    public static string? EnumToDb<TEnum>(TEnum? value) where TEnum : struct, Enum
    {
        return value?.ToString();
    }

    public static string EnumToDb<TEnum>(TEnum value) where TEnum : struct, Enum => value.ToString();

    public static TEnum EnumFromDb<TEnum>(object? value, TEnum fallback = default)
        where TEnum : struct, Enum
    {
        if (value is null || value is DBNull)
        {
            return fallback;
        }

        var raw = value.ToString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }

        // Case-insensitive. Numeric text also succeeds here, even for a number with no named
        // member.
        return Enum.TryParse<TEnum>(raw, true, out var parsed)
            ? parsed
            : fallback;
    }

    public static string? StringFromDb(object? value)
    {
        if (value is null || value is DBNull)
        {
            return null;
        }

        var text = value.ToString();
        // Whitespace-only text becomes null, so blank and missing columns read the same way.
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    public static int? IntFromDb(object? value)
    {
        if (value is null || value is DBNull)
        {
            return null;
        }

        // The checked cast throws OverflowException for a long outside the int range instead of
        // wrapping; unparseable strings and other types give null.
        return value switch
        {
            int i => i,
            long l => checked((int)l),
            short s => s,
            byte b => b,
            string s when int.TryParse(s, out var parsed) => parsed,
            _ => null
        };
    }

    public static long? LongFromDb(object? value)
    {
        if (value is null || value is DBNull)
        {
            return null;
        }

        return value switch
        {
            long l => l,
            int i => i,
            short s => s,
            byte b => b,
            string s when long.TryParse(s, out var parsed) => parsed,
            _ => null
        };
    }

    public static double? DoubleFromDb(object? value)
    {
        if (value is null || value is DBNull)
        {
            return null;
        }

        // Strings parse with the invariant culture and allow thousands separators: "1,234.5" reads
        // as 1234.5. Short, byte and other types give null.
        return value switch
        {
            double d => d,
            float f => f,
            decimal m => (double)m,
            long l => l,
            int i => i,
            string s when double.TryParse(
                s,
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out var parsed) => parsed,
            _ => null
        };
    }

    public static byte[]? BytesFromDb(object? value)
    {
        if (value is null || value is DBNull)
        {
            return null;
        }

        // A non-null value that is not a byte array gives null rather than being converted.
        return value as byte[];
    }

    public static object DbNullIfNull(string? value) => value ?? (object)DBNull.Value;
    public static object DbNullIfNull(int? value) => value ?? (object)DBNull.Value;
    public static object DbNullIfNull(long? value) => value ?? (object)DBNull.Value;
    public static object DbNullIfNull(double? value) => value ?? (object)DBNull.Value;
    /// <summary>
    /// Routed through DateTimeToDb, so a date parameter is stored in the same UTC text form the
    /// reader expects.
    /// </summary>
    public static object DbNullIfNull(DateTime? value) => DateTimeToDb(value) ?? (object)DBNull.Value;
    public static object DbNullIfNull(byte[]? value) => value ?? (object)DBNull.Value;
}
