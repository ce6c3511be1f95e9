/*
 * Prepares a local SQLite database and reports what it did. `DatabaseInitializer.Initialize`
 * creates the file if needed, applies the schema script only to a database with no user tables,
 * and runs the seed script only while `subjects` is empty. It then checks the database against a
 * fixed list of required table names. The outcome goes into an immutable
 * `DatabaseInitializationResult`, and `DatabaseInitializationFactory` builds an initializer from
 * script files on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace NorraVio.Database;

/// <summary>
/// Snapshot of a single `Initialize` call; the init-only properties are set once in `Initialize`
/// and not changed afterwards.
/// </summary>
public sealed class DatabaseInitializationResult
{
    public string DatabasePath { get; init; } = "";
    public bool DatabaseFileCreated { get; init; }
    public bool SchemaApplied { get; init; }
    public bool SeedApplied { get; init; }
    public bool ValidationPassed { get; init; }
    /// <summary>
    /// Lists the required tables that were missing, in the order they appear in the required list;
    /// it is empty when validation passed.
    /// </summary>
    public IReadOnlyList<string> MissingTables { get; init; } = Array.Empty<string>();
    public int SubjectCount { get; init; }
    public DateTime CompletedAtUtc { get; init; }
}

public sealed class DatabaseInitializer
{
    private readonly string _databasePath;
    private readonly string _schemaSql;
    private readonly string _seedSql;

    /// <summary>
    /// The scripts are stored as SQL text and run later by `Initialize`, not here.
    /// </summary>
    public DatabaseInitializer(string databasePath, string schemaSql, string seedSql)
    {
        _databasePath = databasePath;
        _schemaSql = schemaSql;
        _seedSql = seedSql;
    }

    public DatabaseInitializationResult Initialize()
    {
        // This step comes before opening the connection, so the target directory exists by the
        // time SQLite opens the path.
        var databaseFileCreated = EnsureDatabaseFileExists();

        var schemaApplied = false;
        var seedApplied = false;

        using var connection = CreateOpenConnection();

        // The schema runs only when no user tables exist, so a database that already holds any
        // table keeps its structure untouched.
        if (!HasAnyUserTable(connection))
        {
            ExecuteSqlScript(connection, _schemaSql);
            schemaApplied = true;
        }

        // The count query needs a `subjects` table to exist, so the schema step must have created
        // it by this point.
        if (GetSubjectCount(connection) == 0)
        {
            ExecuteSqlScript(connection, _seedSql);
            seedApplied = true;
        }

        var requiredTables = new[]
        {
            "user_profiles",
            "storage_locations",
            "folder_definitions",
            "app_settings",
            "license_info",
            "subjects",
            "modules",
            "user_module_access",
            "curriculum_profiles",
            "teacher_style_profiles",
            "classrooms",
            "year_plans",
            "sequences",
            "lesson_plans",
            "materials",
            "material_chunks",
            "material_collections",
            "material_collection_items",
            "layout_templates",
            "artifacts",
            "worksheets",
            "activities",
            "artifact_source_links",
            "artifact_files",
            "students",
            "evaluation_templates",
            "submissions",
            "evaluation_results",
            "evaluation_issues",
            "student_profile_snapshots",
            "communication_drafts",
            "tool_categories",
            "tool_definitions",
            "ai_workflow_runs",
            "search_presets",
            "assistant_conversations",
            "assistant_messages",
            "tags",
            "artifact_tags",
            "audit_events"
        };

        // Table names are compared case-insensitively; for example, if only `tags` were absent,
        // `missingTables` would be `["tags"]` and `validationPassed` would be false.
        var missingTables = GetMissingTables(connection, requiredTables);
        var validationPassed = missingTables.Count == 0;
        // This re-reads the count after any seeding, so it reflects the rows the seed script just
        // inserted.
        var subjectCount = GetSubjectCount(connection);

        return new DatabaseInitializationResult
        {
            DatabasePath = _databasePath,
            DatabaseFileCreated = databaseFileCreated,
            SchemaApplied = schemaApplied,
            SeedApplied = seedApplied,
            ValidationPassed = validationPassed,
            MissingTables = missingTables,
            SubjectCount = subjectCount,
            CompletedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Returns true only when it had to create the file, which feeds `DatabaseFileCreated`.
    /// </summary>
    private bool EnsureDatabaseFileExists()
    {
        if (File.Exists(_databasePath))
        {
            return false;
        }

        var directory = Path.GetDirectoryName(_databasePath);
        if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // `File.Create` leaves a zero-length file, which SQLite treats as an empty database; the
        // stream is disposed at once so the connection can open the file.
        using var stream = File.Create(_databasePath);
        return true;
    }

    private SqliteConnection CreateOpenConnection()
    {
        var connection = new SqliteConnection($"Data Source={_databasePath}");
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Names starting with `sqlite_`, such as SQLite's internal bookkeeping tables, are excluded so
    /// they do not count as user tables.
    /// </summary>
    private static bool HasAnyUserTable(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT COUNT(*)
            FROM sqlite_master
            WHERE type = 'table'
              AND name NOT LIKE 'sqlite_%';
            """;

        var count = Convert.ToInt32(command.ExecuteScalar());
        return count > 0;
    }

    /// <summary>
    /// The whole script goes in as one command text, and Microsoft.Data.Sqlite executes its
    /// statements in sequence. If any statement throws, `Commit` is skipped and disposing the
    /// transaction rolls the work back.
    /// </summary>
    private static void ExecuteSqlScript(SqliteConnection connection, string scriptText)
    {
        using var transaction = connection.BeginTransaction();

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = scriptText;
        command.ExecuteNonQuery();

        transaction.Commit();
    }

    private static int GetSubjectCount(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM subjects;";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private static List<string> GetMissingTables(SqliteConnection connection, IReadOnlyList<string> requiredTables)
    {
        // `OrdinalIgnoreCase` matches SQLite's case-insensitive identifiers, so a table created as
        // `Subjects` still satisfies `subjects`.
        var existingTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                """
                SELECT name
                FROM sqlite_master
                WHERE type = 'table';
                """;

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                existingTables.Add(reader.GetString(0));
            }
        }

        var missing = new List<string>();
        foreach (var table in requiredTables)
        {
            if (!existingTables.Contains(table))
            {
                missing.Add(table);
            }
        }

        return missing;
    }

    /// <summary>
    /// This reads the whole file as text, with encoding detected by `File.ReadAllText`.
    /// </summary>
    public static string LoadFileText(string path)
    {
        return File.ReadAllText(path);
    }
}

public static class DatabaseInitializationFactory
{
    public static DatabaseInitializer FromFiles(
        string databasePath,
        string schemaFilePath,
        string seedFilePath)
    {
        // Both files are read before the initializer is built, so a missing or unreadable script
        // throws before any database file is touched.
        var schemaSql = File.ReadAllText(schemaFilePath);
        var seedSql = File.ReadAllText(seedFilePath);

        return new DatabaseInitializer(databasePath, schemaSql, seedSql);
    }
}
