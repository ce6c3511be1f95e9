/*
 * Sorts a database file into a startup state and a short display message, for use before the file
 * is opened normally. Inspect opens the file read-only and runs its checks in a fixed order:
 * integrity, schema version, student tables, then the profile table; the first check that fails
 * decides the result. Known SQLite, IO and argument failures inside the checks become states
 * instead of exceptions. MatchesLogicalDatabaseId runs Inspect first, then compares the earliest
 * user_profiles id against the expected identity.
 */
using Microsoft.Data.Sqlite;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// SchemaVersion stays 0 for every result produced before the version is read, which includes
/// missing files, failed integrity checks and all caught exceptions.
/// </summary>
public sealed record TeachingDatabaseInspection(
    TeachingDatabaseStartupState State,
    string SafeMessage,
    int SchemaVersion = 0);

public static class TeachingDatabaseInspector
{
    /// <summary>
    /// Only versions above this value are rejected, as SchemaTooNew; older versions pass on to the
    /// table checks.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    public static TeachingDatabaseInspection Inspect(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return new(TeachingDatabaseStartupState.Unavailable, "The database path is unavailable.");
        }

        // A relative path resolves against the process working directory, so the same input can
        // name different files.
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            return new(TeachingDatabaseStartupState.Missing, "The configured database file was not found.");
        }

        try
        {
            using var connection = TeachingDatabaseConnectionPolicy.Create(fullPath, SqliteOpenMode.ReadOnly);
            connection.Open();
            // The connection policy is applied after Open because its settings act on an open
            // connection.
            TeachingDatabaseConnectionPolicy.Apply(connection);

            using (var quickCheck = connection.CreateCommand())
            {
                quickCheck.CommandText = "PRAGMA quick_check;";
                // ExecuteScalar reads only the first row, and quick_check returns exactly one row,
                // "ok", when it finds nothing wrong; any other text means Corrupt.
                if (!string.Equals(Convert.ToString(quickCheck.ExecuteScalar()), "ok", StringComparison.OrdinalIgnoreCase))
                {
                    return new(TeachingDatabaseStartupState.Corrupt, "The database integrity check did not succeed.");
                }
            }

            var schemaVersion = ReadUserVersion(connection);
            // For example, a user_version of 3 is above 2, so the result is SchemaTooNew and
            // carries 3 for the caller to show.
            if (schemaVersion > CurrentSchemaVersion)
            {
                return new(TeachingDatabaseStartupState.SchemaTooNew, "The database was created by a newer NorraVio version.", schemaVersion);
            }

            // These student tables are checked before user_profiles, so a file holding both still
            // needs migration instead of reporting Available.
            if (HasTable(connection, "student_profiles")
                || HasTable(connection, "student_work_items")
                || HasTable(connection, "teaching_evaluations"))
            {
                return new(
                    TeachingDatabaseStartupState.MigrationRequired,
                    "Student data must be secured in the expected Student Vault before this teaching database can be opened.",
                    schemaVersion);
            }

            var hasProfiles = HasTable(connection, "user_profiles");
            if (!hasProfiles)
            {
                // With no user_profiles table, these tables decide between migration and
                // rejection; an empty SQLite file passes the earlier checks with version 0 and
                // ends here as InvalidDatabase.
                var hasLegacyTable = HasTable(connection, "classrooms") || HasTable(connection, "app_settings") || HasTable(connection, "materials");
                return hasLegacyTable
                    ? new(TeachingDatabaseStartupState.MigrationRequired, "The NorraVio database requires migration.", schemaVersion)
                    : new(TeachingDatabaseStartupState.InvalidDatabase, "The selected file is not a NorraVio database.", schemaVersion);
            }

            return new(TeachingDatabaseStartupState.Available, "The teaching database is available.", schemaVersion);
        }
        catch (UnauthorizedAccessException)
        {
            return new(TeachingDatabaseStartupState.AccessDenied, "Access to the configured database was denied.");
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode is 5 or 6)
        {
            return new(TeachingDatabaseStartupState.Locked, "The database is temporarily locked by another operation.");
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode is 11 or 26)
        {
            return new(TeachingDatabaseStartupState.Corrupt, "The database cannot be read safely.");
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode is 3 or 14)
        {
            return new(TeachingDatabaseStartupState.Unavailable, "The configured storage location is unavailable.");
        }
        catch (IOException)
        {
            return new(TeachingDatabaseStartupState.Unavailable, "The configured storage location is unavailable.");
        }
        catch (SqliteException)
        {
            return new(TeachingDatabaseStartupState.InvalidDatabase, "The file could not be opened as a valid SQLite database.");
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or InvalidOperationException)
        {
            return new(TeachingDatabaseStartupState.Unavailable, "The configured database location is unavailable.");
        }
    }

    /// <summary>
    /// Returns false for a blank id, for any state other than Available, or when a SQLite error
    /// occurs; a user_profiles table with no rows cannot match, because the id has already been
    /// checked as non-blank.
    /// </summary>
    public static bool MatchesLogicalDatabaseId(string? path, string? logicalDatabaseId)
    {
        if (string.IsNullOrWhiteSpace(logicalDatabaseId)
            || Inspect(path).State != TeachingDatabaseStartupState.Available)
        {
            return false;
        }

        try
        {
            // The null-forgiving operator relies on Inspect, which returns Available only for a
            // non-blank path; pooling is off so this connection closes fully on dispose.
            using var connection = TeachingDatabaseConnectionPolicy.Create(Path.GetFullPath(path!), SqliteOpenMode.ReadOnly, pooling: false);
            connection.Open();
            using var command = connection.CreateCommand();
            // Only the row with the earliest created_at counts as the database's identity, and the
            // comparison is ordinal, so letter case matters.
            command.CommandText = "SELECT id FROM user_profiles ORDER BY created_at LIMIT 1;";
            return string.Equals(Convert.ToString(command.ExecuteScalar()), logicalDatabaseId, StringComparison.Ordinal);
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    private static bool HasTable(SqliteConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name;";
        command.Parameters.AddWithValue("$name", table);
        // Table names are unique in sqlite_master, so the count is either 0 or 1.
        return Convert.ToInt32(command.ExecuteScalar()) == 1;
    }

    private static int ReadUserVersion(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        // SQLite keeps user_version at 0 until something sets it.
        return Convert.ToInt32(command.ExecuteScalar());
    }
}
