/*
 * Reads and writes teaching lesson rows in SQLite, opening a fresh connection per call. Writes
 * (Insert, Update, SaveAggregate) run inside ExecuteStorage with their own transaction and call
 * Checkpoint at named points before Commit. An exception before Commit leaves the transaction
 * uncommitted, and disposing it rolls the write back. The private Insert and Update overloads take
 * an existing connection and transaction, so SaveAggregate can pair the lesson write with
 * replacing its plan items atomically. Reads share one ordering and the Map projection, except the
 * list query, which maps a reduced column set itself.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;
using static NorraVio.Persistence.Repositories.RepositoryBase;

namespace NorraVio.Repositories;

/// <summary>
/// Every query binds caller values as named $parameters and puts only fixed text into the SQL
/// string.
/// </summary>
public sealed class LessonRepository : RepositoryBase
{
    public LessonRepository(IDatabaseConnectionFactory connectionFactory)
        : base(connectionFactory)
    {
    }

    /// <summary>
    /// Inserts one lesson on its own and touches no plan items; use SaveAggregate to write the
    /// lesson and its items together.
    /// </summary>
    public void Insert(TeachingLesson lesson)
    {
        ExecuteStorage("Lesson.Insert", () =>
        {
            using SqliteConnection connection = OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            Insert(connection, transaction, lesson);
            // These calls run after the row is written but before Commit, so anything thrown here
            // discards the insert.
            Checkpoint("Lesson.Insert", RepositoryStorageFaultPoint.AfterPrimaryWrite);
            Checkpoint("Lesson.Insert", RepositoryStorageFaultPoint.BeforeCommit);
            transaction.Commit();
        });
    }

    /// <summary>
    /// Shared by the public Insert and by SaveAggregate; it runs on the caller's transaction and
    /// never commits.
    /// </summary>
    private static void Insert(SqliteConnection connection, SqliteTransaction transaction, TeachingLesson lesson)
    {
        using SqliteCommand insertCommand = connection.CreateCommand();
        insertCommand.Transaction = transaction;
        insertCommand.CommandText =
            "INSERT INTO teaching_lessons (id, classroom_id, sequence_id, title, lesson_date, school_year, term, length_minutes, learning_objectives, success_criteria, notes, created_at, updated_at) VALUES ($id, $classroom_id, $sequence_id, $title, $lesson_date, $school_year, $term, $length_minutes, $learning_objectives, $success_criteria, $notes, $created_at, $updated_at);";
        // Binds all thirteen columns from the lesson; null optional fields become database NULLs.
        AddLessonParameters(insertCommand, lesson);
        insertCommand.ExecuteNonQuery();
    }

    public void Update(TeachingLesson lesson)
    {
        ExecuteStorage("Lesson.Update", () =>
        {
            using SqliteConnection connection = OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            // Throws if no row has this id, and the exception leaves the transaction uncommitted.
            Update(connection, transaction, lesson);
            Checkpoint("Lesson.Update", RepositoryStorageFaultPoint.AfterPrimaryWrite);
            Checkpoint("Lesson.Update", RepositoryStorageFaultPoint.BeforeCommit);
            transaction.Commit();
        });
    }

    /// <summary>
    /// Shared by the public Update and by SaveAggregate; it runs on the caller's transaction and
    /// never commits.
    /// </summary>
    private static void Update(SqliteConnection connection, SqliteTransaction transaction, TeachingLesson lesson)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // The SET list leaves out id and created_at, so an update keeps the stored creation time
        // even though AddLessonParameters also binds $created_at.
        command.CommandText =
            "UPDATE teaching_lessons SET classroom_id = $classroom_id, sequence_id = $sequence_id, title = $title, lesson_date = $lesson_date, school_year = $school_year, term = $term, length_minutes = $length_minutes, learning_objectives = $learning_objectives, success_criteria = $success_criteria, notes = $notes, updated_at = $updated_at WHERE id = $id;";
        AddLessonParameters(command, lesson);
        // A count other than one means the id matched nothing (for example a row deleted elsewhere
        // gives 0), so the call fails instead of silently writing nothing.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new System.InvalidOperationException("TeachingLesson '" + lesson.Id + "' was not found for update.");
        }
    }

    /// <summary>
    /// Writes the lesson row and replaces its plan items in one transaction, so both change or
    /// neither does. isNew chooses insert or update; an update for a missing id throws and discards
    /// the item changes too.
    /// </summary>
    public void SaveAggregate(TeachingLesson lesson, IReadOnlyList<LessonPlanItem> items, bool isNew)
    {
        System.ArgumentNullException.ThrowIfNull(lesson);
        System.ArgumentNullException.ThrowIfNull(items);
        // Checked before any storage work: a blank id would be written as the lesson's key and
        // also used to scope the item replacement.
        if (string.IsNullOrWhiteSpace(lesson.Id))
        {
            throw new RepositoryValidationException("Lesson id is required.");
        }

        ExecuteStorage("Lesson.SaveAggregate", () =>
        {
            using SqliteConnection connection = OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            if (isNew)
            {
                Insert(connection, transaction, lesson);
            }
            else
            {
                Update(connection, transaction, lesson);
            }

            Checkpoint("Lesson.SaveAggregate", RepositoryStorageFaultPoint.AfterPrimaryWrite);
            // Runs on the same connection and transaction as the lesson write, so the item changes
            // commit or roll back with it. Attachments are included in the replacement.
            LessonPlanItemRepository.ReplaceForLesson(connection, transaction, lesson.Id, items, includeAttachments: true);
            Checkpoint("Lesson.SaveAggregate", RepositoryStorageFaultPoint.BeforeCommit);
            transaction.Commit();
        });
    }

    /// <summary>
    /// Runs without an explicit transaction or ExecuteStorage, and an unknown id deletes nothing
    /// without raising an error.
    /// </summary>
    public void Delete(string id)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "DELETE FROM teaching_lessons WHERE id = $id;";
        AddParameter(command, "$id", id);
        command.ExecuteNonQuery();
    }

    public TeachingLesson? GetById(string id)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM teaching_lessons WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using SqliteDataReader reader = command.ExecuteReader();
        // Returns null when no row matches; the query has LIMIT 1, so at most one row is mapped.
        return reader.Read() ? Map(reader) : null;
    }

    public IReadOnlyList<TeachingLesson> GetAll()
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // The always-true condition lets SelectOrdered return every lesson with the shared
        // ordering.
        command.CommandText = SelectOrdered("1 = 1");
        using SqliteDataReader reader = command.ExecuteReader();
        return ReadAll(reader);
    }

    public IReadOnlyList<TeachingLesson> GetByClassroomId(string classroomId)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = SelectOrdered("classroom_id = $classroom_id");
        AddParameter(command, "$classroom_id", classroomId);
        using SqliteDataReader reader = command.ExecuteReader();
        return ReadAll(reader);
    }

    public IReadOnlyList<TeachingLesson> GetBySequenceId(string sequenceId)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = SelectOrdered("sequence_id = $sequence_id");
        AddParameter(command, "$sequence_id", sequenceId);
        using SqliteDataReader reader = command.ExecuteReader();
        return ReadAll(reader);
    }

    /// <summary>Returns lessons for list display, with only the id, classroom, sequence, title, date, length and timestamps filled in.</summary>
    public IReadOnlyList<TeachingLesson> GetListBySequenceId(string sequenceId, string? schoolYear, string? term)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        bool useSchoolYear = !string.IsNullOrWhiteSpace(schoolYear);
        // The term "Full year", in any letter case, is treated like an empty term, so no term
        // filter is applied. For example, term "FULL YEAR" with school year "2024" filters on
        // sequence and school year only.
        bool useTerm = !string.IsNullOrWhiteSpace(term) && !string.Equals(term, "Full year", System.StringComparison.OrdinalIgnoreCase);
        // "lesson_date IS NULL" is 0 for dated rows and 1 for undated rows, so dated lessons come
        // first by date, and undated ones go last. Ties are ordered by creation time, then by
        // title ignoring case.
        command.CommandText = "SELECT id, classroom_id, sequence_id, title, lesson_date, length_minutes, created_at, updated_at FROM teaching_lessons WHERE sequence_id = $sequence_id " + (useSchoolYear ? "AND school_year = $school_year " : "") + (useTerm ? "AND term = $term " : "") + "ORDER BY lesson_date IS NULL, lesson_date ASC, created_at ASC, title COLLATE NOCASE ASC;";
        AddParameter(command, "$sequence_id", sequenceId);
        if (useSchoolYear) { AddParameter(command, "$school_year", schoolYear); }
        if (useTerm) { AddParameter(command, "$term", term); }
        using SqliteDataReader reader = command.ExecuteReader();
        List<TeachingLesson> list = [];
        while (reader.Read())
        {
            list.Add(new TeachingLesson
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                ClassroomId = DbValueConverters.StringFromDb(reader["classroom_id"]),
                SequenceId = DbValueConverters.StringFromDb(reader["sequence_id"]),
                Title = reader.GetString(reader.GetOrdinal("title")),
                LessonDate = DbValueConverters.DateTimeFromDb(reader["lesson_date"]),
                LengthMinutes = DbValueConverters.IntFromDb(reader["length_minutes"]) ?? 45,
                CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? System.DateTime.UtcNow,
                UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? System.DateTime.UtcNow
            });
        }

        return list;
    }

    /// <summary>Returns the number of lessons linked to <paramref name="sequenceId"/> matching the optional schoolYear/term filters.</summary>
    public int GetListCountBySequenceId(string sequenceId, string? schoolYear, string? term)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        bool useSchoolYear = !string.IsNullOrWhiteSpace(schoolYear);
        // Uses the same filter rules as GetListBySequenceId, so the count matches the length of
        // that list for the same arguments; change both together.
        bool useTerm = !string.IsNullOrWhiteSpace(term) && !string.Equals(term, "Full year", System.StringComparison.OrdinalIgnoreCase);
        command.CommandText = "SELECT COUNT(*) FROM teaching_lessons WHERE sequence_id = $sequence_id " + (useSchoolYear ? "AND school_year = $school_year " : "") + (useTerm ? "AND term = $term " : "") + ";";
        AddParameter(command, "$sequence_id", sequenceId);
        if (useSchoolYear) { AddParameter(command, "$school_year", schoolYear); }
        if (useTerm) { AddParameter(command, "$term", term); }
        // SQLite returns COUNT(*) as a 64-bit integer, and this converts it to int.
        return System.Convert.ToInt32(command.ExecuteScalar());
    }

    public IReadOnlyList<TeachingLesson> GetByClassroomAndSchoolYear(string classroomId, string? schoolYear, string? term)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        bool useSchoolYear = !string.IsNullOrWhiteSpace(schoolYear);
        // Same "Full year" rule as the sequence list queries: that term, or a blank one, filters
        // by classroom and school year only.
        bool useTerm = !string.IsNullOrWhiteSpace(term) &&
                      !string.Equals(term, "Full year", System.StringComparison.OrdinalIgnoreCase);

        command.CommandText =
            "SELECT * FROM teaching_lessons WHERE classroom_id = $classroom_id " +
            (useSchoolYear ? "AND school_year = $school_year " : "") +
            (useTerm ? "AND term = $term " : "") +
            "ORDER BY lesson_date IS NULL, lesson_date ASC, created_at ASC, title COLLATE NOCASE ASC;";

        AddParameter(command, "$classroom_id", classroomId);
        if (useSchoolYear) { AddParameter(command, "$school_year", schoolYear!); }
        if (useTerm) { AddParameter(command, "$term", term!); }

        using SqliteDataReader reader = command.ExecuteReader();
        return ReadAll(reader);
    }

    /// <summary>
    /// Callers pass only fixed condition text; the values are bound separately as parameters.
    /// </summary>
    private static string SelectOrdered(string whereClause) =>
        "SELECT * FROM teaching_lessons WHERE " + whereClause +
        " ORDER BY lesson_date IS NULL, lesson_date ASC, created_at ASC, title COLLATE NOCASE ASC;";

    /// <summary>
    /// Maps rows in the order the query returns them and returns an empty list when nothing
    /// matches.
    /// </summary>
    private static List<TeachingLesson> ReadAll(SqliteDataReader reader)
    {
        List<TeachingLesson> items = [];
        while (reader.Read())
        {
            items.Add(Map(reader));
        }

        return items;
    }

    /// <summary>
    /// Shared by the INSERT and UPDATE statements, so the names here must match the placeholders in
    /// both SQL strings.
    /// </summary>
    private static void AddLessonParameters(SqliteCommand command, TeachingLesson lesson)
    {
        AddParameter(command, "$id", lesson.Id);
        AddParameter(command, "$classroom_id", DbValueConverters.DbNullIfNull(lesson.ClassroomId));
        AddParameter(command, "$sequence_id", DbValueConverters.DbNullIfNull(lesson.SequenceId));
        AddParameter(command, "$title", lesson.Title);
        AddParameter(command, "$lesson_date", DbValueConverters.DbNullIfNull(lesson.LessonDate));
        AddParameter(command, "$school_year", DbValueConverters.DbNullIfNull(lesson.SchoolYear));
        AddParameter(command, "$term", DbValueConverters.DbNullIfNull(lesson.Term));
        AddParameter(command, "$length_minutes", lesson.LengthMinutes);
        AddParameter(command, "$learning_objectives", DbValueConverters.DbNullIfNull(lesson.LearningObjectives));
        AddParameter(command, "$success_criteria", DbValueConverters.DbNullIfNull(lesson.SuccessCriteria));
        AddParameter(command, "$notes", DbValueConverters.DbNullIfNull(lesson.Notes));
        AddParameter(command, "$created_at", DbValueConverters.DbNullIfNull(lesson.CreatedAt));
        AddParameter(command, "$updated_at", DbValueConverters.DbNullIfNull(lesson.UpdatedAt));
    }

    /// <summary>
    /// Reads the columns by name, so column order in SELECT * does not matter. id and title are
    /// read with GetString, so a NULL in either throws. Defaults are 45 minutes for a NULL length
    /// and the current UTC time for NULL timestamps.
    /// </summary>
    private static TeachingLesson Map(SqliteDataReader reader)
    {
        return new TeachingLesson
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            ClassroomId = DbValueConverters.StringFromDb(reader["classroom_id"]),
            SequenceId = DbValueConverters.StringFromDb(reader["sequence_id"]),
            Title = reader.GetString(reader.GetOrdinal("title")),
            LessonDate = DbValueConverters.DateTimeFromDb(reader["lesson_date"]),
            SchoolYear = DbValueConverters.StringFromDb(reader["school_year"]),
            Term = DbValueConverters.StringFromDb(reader["term"]),
            LengthMinutes = DbValueConverters.IntFromDb(reader["length_minutes"]) ?? 45,
            LearningObjectives = DbValueConverters.StringFromDb(reader["learning_objectives"]),
            SuccessCriteria = DbValueConverters.StringFromDb(reader["success_criteria"]),
            Notes = DbValueConverters.StringFromDb(reader["notes"]),
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? System.DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? System.DateTime.UtcNow
        };
    }
}
