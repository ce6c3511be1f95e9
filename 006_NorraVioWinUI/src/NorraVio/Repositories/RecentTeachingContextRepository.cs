/*
 * Keeps a most-recently-used list of classroom, sequence and lesson combinations in a SQLite table
 * that this repository creates itself. Every public method runs EnsureSchema first, which opens a
 * separate connection and issues CREATE TABLE IF NOT EXISTS. UpsertCurrentContext normalizes the
 * input and derives a composite id from the three trimmed ids. It then inserts or refreshes the
 * row for that id, so reusing a combination updates its titles and timestamp rather than adding a
 * row. GetRecent returns the newest rows by last_used_at, and Delete removes one row by its
 * composite id.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Repositories;

public sealed class RecentTeachingContextRepository : RepositoryBase
{
    public RecentTeachingContextRepository(IDatabaseConnectionFactory connectionFactory)
        : base(connectionFactory)
    {
    }

    /// <summary>
    /// The check uses the raw input, before trimming: if all three ids are null or whitespace,
    /// nothing is written and the schema is not even created.
    /// </summary>
    public void UpsertCurrentContext(RecentTeachingContext context)
    {
        if (string.IsNullOrWhiteSpace(context.ClassroomId)
            && string.IsNullOrWhiteSpace(context.SequenceId)
            && string.IsNullOrWhiteSpace(context.LessonId))
        {
            return;
        }

        // Opens and closes its own connection before the write connection below is opened.
        EnsureSchema();
        RecentTeachingContext normalized = Normalize(context);
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // The three id columns are left out of the SET list because the row id is built from them,
        // so a conflict always means the same ids. Only the names, tag and timestamp are
        // refreshed.
        command.CommandText =
            @"INSERT INTO recent_teaching_contexts
(id, classroom_id, classroom_name, subject, grade_level, sequence_id, sequence_title,
 lesson_id, lesson_title, last_workspace_tag, last_used_at)
VALUES
($id, $classroom_id, $classroom_name, $subject, $grade_level, $sequence_id, $sequence_title,
 $lesson_id, $lesson_title, $last_workspace_tag, $last_used_at)
ON CONFLICT(id) DO UPDATE SET
    classroom_name = excluded.classroom_name,
    subject = excluded.subject,
    grade_level = excluded.grade_level,
    sequence_title = excluded.sequence_title,
    lesson_title = excluded.lesson_title,
    last_workspace_tag = excluded.last_workspace_tag,
    last_used_at = excluded.last_used_at;";
        AddContextParameters(command, normalized);
        command.ExecuteNonQuery();
    }

    public IReadOnlyList<RecentTeachingContext> GetRecent(int count)
    {
        EnsureSchema();
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            "SELECT * FROM recent_teaching_contexts ORDER BY last_used_at DESC LIMIT $count;";
        // Clamped because SQLite treats a negative LIMIT as no limit. With the clamp, count -1
        // becomes LIMIT 0 and returns an empty list instead of every row.
        AddParameter(command, "$count", Math.Max(0, count));
        using SqliteDataReader reader = command.ExecuteReader();
        List<RecentTeachingContext> contexts = new();
        while (reader.Read())
        {
            contexts.Add(Map(reader));
        }

        return contexts;
    }

    /// <summary>
    /// Expects the composite id stored by UpsertCurrentContext, for example "c1|none|l7". An id
    /// that matches no row deletes nothing and raises no error.
    /// </summary>
    public void Delete(string id)
    {
        EnsureSchema();
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "DELETE FROM recent_teaching_contexts WHERE id = $id;";
        AddParameter(command, "$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Idempotent, so it can run on every call; an existing table is left as it is.
    /// </summary>
    private void EnsureSchema()
    {
        using SqliteConnection connection = OpenConnection();
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS recent_teaching_contexts (
                id TEXT PRIMARY KEY,
                classroom_id TEXT NULL,
                classroom_name TEXT NULL,
                subject TEXT NULL,
                grade_level TEXT NULL,
                sequence_id TEXT NULL,
                sequence_title TEXT NULL,
                lesson_id TEXT NULL,
                lesson_title TEXT NULL,
                last_workspace_tag TEXT NULL,
                last_used_at TEXT NOT NULL
            );
            """);
    }

    /// <summary>
    /// Builds a new instance and leaves the caller's object unchanged. The id is computed from the
    /// trimmed ids, so " c1" and "c1" map to the same row. A default LastUsedAt is replaced with
    /// the current UTC time.
    /// </summary>
    private static RecentTeachingContext Normalize(RecentTeachingContext context)
    {
        string? classroomId = NormalizeId(context.ClassroomId);
        string? sequenceId = NormalizeId(context.SequenceId);
        string? lessonId = NormalizeId(context.LessonId);
        return new RecentTeachingContext
        {
            Id = BuildId(classroomId, sequenceId, lessonId),
            ClassroomId = classroomId,
            ClassroomName = EmptyToNull(context.ClassroomName),
            Subject = EmptyToNull(context.Subject),
            GradeLevel = EmptyToNull(context.GradeLevel),
            SequenceId = sequenceId,
            SequenceTitle = EmptyToNull(context.SequenceTitle),
            LessonId = lessonId,
            LessonTitle = EmptyToNull(context.LessonTitle),
            LastWorkspaceTag = EmptyToNull(context.LastWorkspaceTag),
            LastUsedAt = context.LastUsedAt == default ? DateTime.UtcNow : context.LastUsedAt
        };
    }

    /// <summary>
    /// Blank parts become "none" and the parts are joined with "|". For classroom "c1", no sequence
    /// and lesson "l7", the result is "c1|none|l7".
    /// </summary>
    private static string BuildId(string? classroomId, string? sequenceId, string? lessonId)
    {
        return string.Join("|",
            string.IsNullOrWhiteSpace(classroomId) ? "none" : classroomId,
            string.IsNullOrWhiteSpace(sequenceId) ? "none" : sequenceId,
            string.IsNullOrWhiteSpace(lessonId) ? "none" : lessonId);
    }

    /// <summary>
    /// If the converter returns null for last_used_at, the current UTC time is used at read time.
    /// The other columns stay null when empty.
    /// </summary>
    private static RecentTeachingContext Map(SqliteDataReader reader)
    {
        return new RecentTeachingContext
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            ClassroomId = ReadString(reader, "classroom_id"),
            ClassroomName = ReadString(reader, "classroom_name"),
            Subject = ReadString(reader, "subject"),
            GradeLevel = ReadString(reader, "grade_level"),
            SequenceId = ReadString(reader, "sequence_id"),
            SequenceTitle = ReadString(reader, "sequence_title"),
            LessonId = ReadString(reader, "lesson_id"),
            LessonTitle = ReadString(reader, "lesson_title"),
            LastWorkspaceTag = ReadString(reader, "last_workspace_tag"),
            LastUsedAt = DbValueConverters.DateTimeFromDb(reader["last_used_at"]) ?? DateTime.UtcNow
        };
    }

    /// <summary>
    /// Uses AddStatic rather than the base AddParameter. Every optional value passes through
    /// DbNullIfNull first.
    /// </summary>
    private static void AddContextParameters(SqliteCommand command, RecentTeachingContext context)
    {
        AddStatic(command, "$id", context.Id);
        AddStatic(command, "$classroom_id", DbValueConverters.DbNullIfNull(context.ClassroomId));
        AddStatic(command, "$classroom_name", DbValueConverters.DbNullIfNull(context.ClassroomName));
        AddStatic(command, "$subject", DbValueConverters.DbNullIfNull(context.Subject));
        AddStatic(command, "$grade_level", DbValueConverters.DbNullIfNull(context.GradeLevel));
        AddStatic(command, "$sequence_id", DbValueConverters.DbNullIfNull(context.SequenceId));
        AddStatic(command, "$sequence_title", DbValueConverters.DbNullIfNull(context.SequenceTitle));
        AddStatic(command, "$lesson_id", DbValueConverters.DbNullIfNull(context.LessonId));
        AddStatic(command, "$lesson_title", DbValueConverters.DbNullIfNull(context.LessonTitle));
        AddStatic(command, "$last_workspace_tag", DbValueConverters.DbNullIfNull(context.LastWorkspaceTag));
        AddStatic(command, "$last_used_at", DbValueConverters.DbNullIfNull(context.LastUsedAt));
    }

    /// <summary>
    /// Reads a column by name and passes it to StringFromDb; a column name that is not in the
    /// result set throws.
    /// </summary>
    private static string? ReadString(SqliteDataReader reader, string columnName)
    {
        return DbValueConverters.StringFromDb(reader[columnName]);
    }

    /// <summary>
    /// Trims, and returns null for null, empty or whitespace input: "  c1 " becomes "c1", and "   "
    /// becomes null.
    /// </summary>
    private static string? NormalizeId(string? value)
    {
        string? trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Applies the same rule as NormalizeId to the non-id text fields, so an all-whitespace title
    /// is stored as NULL rather than as spaces.
    /// </summary>
    private static string? EmptyToNull(string? value)
    {
        string? trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Null is replaced with DBNull.Value because Microsoft.Data.Sqlite throws at execution when a
    /// parameter's value is left unset.
    /// </summary>
    private static void AddStatic(SqliteCommand command, string name, object? value)
    {
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }

    /// <summary>
    /// Runs the statement on the given connection and returns nothing; the caller owns and disposes
    /// the connection.
    /// </summary>
    private static void Execute(SqliteConnection connection, string commandText)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = commandText;
        command.ExecuteNonQuery();
    }
}
