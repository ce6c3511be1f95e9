/*
 * Stores and reads teaching worksheets in the SQLite teaching_worksheets table. Writes run inside
 * ExecuteStorage under a named operation label. Each opens a connection and transaction and calls
 * the private static Insert or Update, which share one parameter binder. It then passes labelled
 * Checkpoint calls and commits. SaveAggregate also replaces a worksheet's sections and source
 * references on the same connection and transaction, so the parent row and its children commit or
 * roll back together. Reads build SELECT text with a shared ordering, run it on a fresh connection
 * and turn rows into TeachingWorksheet objects through Map, except the list query, which maps a
 * reduced column set inline.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;
using NorraVio.WinUI.Models;

namespace NorraVio.Repositories;

/// <summary>
/// Each public method opens its own connection from the factory given to the base class, so no
/// connection or transaction is held between calls.
/// </summary>
public sealed class TeachingWorksheetRepository : RepositoryBase
{
    public TeachingWorksheetRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory)
    {
    }

    public void Insert(TeachingWorksheet worksheet)
    {
        ExecuteStorage("Worksheet.Insert", () =>
        {
            // If anything throws between BeginTransaction and Commit, the using-disposed
            // transaction is never committed and SQLite discards the inserted row.
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            Insert(connection, transaction, worksheet);
            Checkpoint("Worksheet.Insert", RepositoryStorageFaultPoint.AfterPrimaryWrite);
            Checkpoint("Worksheet.Insert", RepositoryStorageFaultPoint.BeforeCommit);
            transaction.Commit();
        });
    }

    /// <summary>
    /// Takes the caller's connection and transaction rather than opening its own, so SaveAggregate
    /// can put the parent insert in the same unit as the child rows.
    /// </summary>
    private static void Insert(SqliteConnection connection, SqliteTransaction transaction, TeachingWorksheet worksheet)
    {
        using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command on a connection with an open transaction unless
        // the command is enlisted in that transaction, so this assignment is required.
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO teaching_worksheets (id, classroom_id, sequence_id, lesson_id, title,
                                  worksheet_type, worksheet_date, school_year, term, length_minutes, learning_objectives,
                                  evaluation_objectives, notes, include_sources, points_per_answer, created_at, updated_at)
            VALUES ($id, $classroom_id, $sequence_id, $lesson_id, $title, $worksheet_type, $worksheet_date, $school_year, $term, $length_minutes,
                    $learning_objectives, $evaluation_objectives, $notes, $include_sources, $points_per_answer,
                    $created_at, $updated_at);
            """;
        AddWorksheetParameters(command, worksheet);
        // The affected-row count is ignored here, unlike Update, which checks it.
        command.ExecuteNonQuery();
    }

    public void Update(TeachingWorksheet worksheet)
    {
        ExecuteStorage("Worksheet.Update", () =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            // A missing id makes the inner Update throw before Commit, so the public Update writes
            // nothing in that case.
            Update(connection, transaction, worksheet);
            Checkpoint("Worksheet.Update", RepositoryStorageFaultPoint.AfterPrimaryWrite);
            Checkpoint("Worksheet.Update", RepositoryStorageFaultPoint.BeforeCommit);
            transaction.Commit();
        });
    }

    private static void Update(SqliteConnection connection, SqliteTransaction transaction, TeachingWorksheet worksheet)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // created_at is left out of SET, so the stored creation time survives every update while
        // updated_at is overwritten from the model.
        command.CommandText = """
            UPDATE teaching_worksheets
            SET classroom_id = $classroom_id,
                sequence_id = $sequence_id,
                lesson_id = $lesson_id,
                title = $title,
                worksheet_type = $worksheet_type,
                worksheet_date = $worksheet_date,
                school_year = $school_year,
                term = $term,
                length_minutes = $length_minutes,
                learning_objectives = $learning_objectives,
                evaluation_objectives = $evaluation_objectives,
                notes = $notes,
                include_sources = $include_sources,
                points_per_answer = $points_per_answer,
                updated_at = $updated_at
            WHERE id = $id;
            """;
        AddWorksheetParameters(command, worksheet);
        // Zero affected rows means no row has this id. The exception leaves the transaction
        // uncommitted, so SaveAggregate also loses its child writes.
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException($"TeachingWorksheet '{worksheet.Id}' was not found for update.");
    }

    public void SaveAggregate(
        TeachingWorksheet worksheet,
        IReadOnlyList<WorksheetSection> sections,
        IReadOnlyList<WorksheetSourceReference> sourceReferences,
        bool isNew)
    {
        // Validation runs before ExecuteStorage, so bad input fails without opening a connection.
        // A whitespace-only id such as " " is rejected the same as null.
        ArgumentNullException.ThrowIfNull(worksheet);
        ArgumentNullException.ThrowIfNull(sections);
        ArgumentNullException.ThrowIfNull(sourceReferences);
        if (string.IsNullOrWhiteSpace(worksheet.Id))
            throw new RepositoryValidationException("Worksheet id is required.");

        ExecuteStorage("Worksheet.SaveAggregate", () =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            // isNew chooses the statement: passing false for a worksheet that was never stored
            // throws from Update and rolls back the whole save.
            if (isNew) Insert(connection, transaction, worksheet);
            else Update(connection, transaction, worksheet);
            Checkpoint("Worksheet.SaveAggregate", RepositoryStorageFaultPoint.AfterPrimaryWrite);
            // Children are replaced only after the parent row is written, and they use
            // worksheet.Id as their key on the same connection and transaction.
            WorksheetSectionRepository.ReplaceForWorksheet(connection, transaction, worksheet.Id, sections);
            WorksheetSourceReferenceRepository.ReplaceWorksheetSources(connection, transaction, worksheet.Id, sourceReferences);
            Checkpoint("Worksheet.SaveAggregate", RepositoryStorageFaultPoint.BeforeCommit);
            // One commit covers metadata + children: a crash anywhere above rolls the whole
            // save back instead of persisting metadata with a cleared or half-written body.
            transaction.Commit();
        });
    }

    /// <summary>
    /// Runs outside ExecuteStorage and without a transaction. An id that matches nothing deletes
    /// zero rows and returns quietly, because the count is not checked.
    /// </summary>
    public void Delete(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM teaching_worksheets WHERE id = $id;";
        AddParameter(command, "$id", id);
        command.ExecuteNonQuery();
    }

    public TeachingWorksheet? GetById(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM teaching_worksheets WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using var reader = command.ExecuteReader();
        // Read returns false when no row matches, which gives null. LIMIT 1 stops the scan at the
        // first match.
        return reader.Read() ? Map(reader) : null;
    }

    public IReadOnlyList<TeachingWorksheet> GetAll()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The always-true clause lets GetAll reuse the WHERE and ORDER BY template from
        // SelectOrdered without filtering anything.
        command.CommandText = SelectOrdered("1 = 1");
        using var reader = command.ExecuteReader();
        return ReadAll(reader);
    }

    /// <summary>
    /// Rows whose classroom_id is NULL never match, because an equality comparison with NULL is not
    /// true in SQL.
    /// </summary>
    public IReadOnlyList<TeachingWorksheet> GetByClassroomId(string classroomId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = SelectOrdered("classroom_id = $classroom_id");
        AddParameter(command, "$classroom_id", classroomId);
        using var reader = command.ExecuteReader();
        return ReadAll(reader);
    }

    public IReadOnlyList<TeachingWorksheet> GetBySequenceId(string sequenceId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = SelectOrdered("sequence_id = $sequence_id");
        AddParameter(command, "$sequence_id", sequenceId);
        using var reader = command.ExecuteReader();
        return ReadAll(reader);
    }

    /// <summary>
    /// Selects only ten columns. School year, term, objectives, notes, IncludeSources and
    /// PointsPerAnswer are not assigned, so those fields keep whatever TeachingWorksheet
    /// initialises them to, and the full record needs GetById.
    /// </summary>
    public IReadOnlyList<TeachingWorksheet> GetListBySequenceId(string sequenceId, string? schoolYear, string? term)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        var filterYear = !string.IsNullOrWhiteSpace(schoolYear);
        // A blank year drops the year filter. A blank term or "Full year" in any casing drops the
        // term filter, so term "FULL YEAR" returns all terms for the sequence and year.
        var filterTerm = !string.IsNullOrWhiteSpace(term) && !string.Equals(term, "Full year", StringComparison.OrdinalIgnoreCase);
        // The same flags decide both the optional clause and the later AddParameter call, so every
        // placeholder present in the text has a bound value and no unused one is added.
        command.CommandText = "SELECT id, classroom_id, sequence_id, lesson_id, title, worksheet_type, "
                            + "worksheet_date, length_minutes, created_at, updated_at "
                            + "FROM teaching_worksheets WHERE sequence_id = $sequence_id "
                            + (filterYear ? "AND school_year = $school_year " : "")
                            + (filterTerm ? "AND term = $term " : "")
                            + "ORDER BY worksheet_date IS NULL, worksheet_date DESC, updated_at DESC, title COLLATE NOCASE ASC;";
        AddParameter(command, "$sequence_id", sequenceId);
        if (filterYear) AddParameter(command, "$school_year", schoolYear!);
        if (filterTerm) AddParameter(command, "$term", term!);
        using var reader = command.ExecuteReader();
        var results = new List<TeachingWorksheet>();
        while (reader.Read())
        {
            results.Add(new TeachingWorksheet
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                ClassroomId = DbValueConverters.StringFromDb(reader["classroom_id"]),
                SequenceId = DbValueConverters.StringFromDb(reader["sequence_id"]),
                LessonId = DbValueConverters.StringFromDb(reader["lesson_id"]),
                Title = reader.GetString(reader.GetOrdinal("title")),
                WorksheetType = DbValueConverters.StringFromDb(reader["worksheet_type"]) ?? "Worksheet",
                WorksheetDate = DbValueConverters.DateTimeFromDb(reader["worksheet_date"]),
                LengthMinutes = DbValueConverters.IntFromDb(reader["length_minutes"]) ?? 45,
                CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
                UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
            });
        }
        return results;
    }

    /// <summary>
    /// Uses the same year and term rules as GetListBySequenceId, so for the same arguments the
    /// count equals that list's length. ORDER BY is omitted because only the count is needed.
    /// </summary>
    public int GetListCountBySequenceId(string sequenceId, string? schoolYear, string? term)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        var filterYear = !string.IsNullOrWhiteSpace(schoolYear);
        var filterTerm = !string.IsNullOrWhiteSpace(term) && !string.Equals(term, "Full year", StringComparison.OrdinalIgnoreCase);
        command.CommandText = "SELECT COUNT(*) FROM teaching_worksheets WHERE sequence_id = $sequence_id "
                            + (filterYear ? "AND school_year = $school_year " : "")
                            + (filterTerm ? "AND term = $term " : "")
                            + ";";
        AddParameter(command, "$sequence_id", sequenceId);
        if (filterYear) AddParameter(command, "$school_year", schoolYear!);
        if (filterTerm) AddParameter(command, "$term", term!);
        // SQLite returns COUNT(*) as a 64-bit integer, which Convert.ToInt32 narrows to int.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    public IReadOnlyList<TeachingWorksheet> GetByLessonId(string lessonId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = SelectOrdered("lesson_id = $lesson_id");
        AddParameter(command, "$lesson_id", lessonId);
        using var reader = command.ExecuteReader();
        return ReadAll(reader);
    }

    /// <summary>
    /// Applies the same year and term rules as the sequence list, but filters by classroom and
    /// selects every column, so Map returns full records.
    /// </summary>
    public IReadOnlyList<TeachingWorksheet> GetByClassroomAndSchoolYear(string classroomId, string? schoolYear, string? term)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        var filterYear = !string.IsNullOrWhiteSpace(schoolYear);
        var filterTerm = !string.IsNullOrWhiteSpace(term) && !string.Equals(term, "Full year", StringComparison.OrdinalIgnoreCase);
        command.CommandText = "SELECT * FROM teaching_worksheets "
                            + "WHERE classroom_id = $classroom_id "
                            + (filterYear ? "AND school_year = $school_year " : "")
                            + (filterTerm ? "AND term = $term " : "")
                            + "ORDER BY worksheet_date IS NULL, worksheet_date DESC, updated_at DESC, title COLLATE NOCASE ASC;";
        AddParameter(command, "$classroom_id", classroomId);
        if (filterYear) AddParameter(command, "$school_year", schoolYear!);
        if (filterTerm) AddParameter(command, "$term", term!);
        using var reader = command.ExecuteReader();
        return ReadAll(reader);
    }

    /// <summary>
    /// worksheet_date IS NULL gives 0 for dated rows and 1 for undated ones, so dated worksheets
    /// come first, newest date first. Ties fall to the most recent updated_at, then to title
    /// compared without ASCII case. whereClause is pasted into the SQL text as is, so callers pass
    /// fixed clause text and supply values through parameters.
    /// </summary>
    private static string SelectOrdered(string whereClause) => $"""
        SELECT * FROM teaching_worksheets WHERE {whereClause}
        ORDER BY worksheet_date IS NULL, worksheet_date DESC, updated_at DESC, title COLLATE NOCASE ASC;
        """;

    /// <summary>
    /// Drains the reader into a list so the results outlive the reader and connection that the
    /// calling method disposes on return.
    /// </summary>
    private static List<TeachingWorksheet> ReadAll(SqliteDataReader reader)
    {
        var results = new List<TeachingWorksheet>();
        while (reader.Read()) results.Add(Map(reader));
        return results;
    }

    /// <summary>
    /// Shared by Insert and Update, so both statements bind the same names. Nullable values go
    /// through DbNullIfNull, while Id, Title, WorksheetType and LengthMinutes are bound directly.
    /// IncludeSources is stored as 1 or 0, which Map reads back through BoolFromDb. Update's SQL
    /// never references $created_at, so that binding only matters for Insert.
    /// </summary>
    private static void AddWorksheetParameters(SqliteCommand command, TeachingWorksheet worksheet)
    {
        AddParameter(command, "$id", worksheet.Id);
        AddParameter(command, "$classroom_id", DbValueConverters.DbNullIfNull(worksheet.ClassroomId));
        AddParameter(command, "$sequence_id", DbValueConverters.DbNullIfNull(worksheet.SequenceId));
        AddParameter(command, "$lesson_id", DbValueConverters.DbNullIfNull(worksheet.LessonId));
        AddParameter(command, "$title", worksheet.Title);
        AddParameter(command, "$worksheet_type", worksheet.WorksheetType);
        AddParameter(command, "$worksheet_date", DbValueConverters.DbNullIfNull(worksheet.WorksheetDate));
        AddParameter(command, "$school_year", DbValueConverters.DbNullIfNull(worksheet.SchoolYear));
        AddParameter(command, "$term", DbValueConverters.DbNullIfNull(worksheet.Term));
        AddParameter(command, "$length_minutes", worksheet.LengthMinutes);
        AddParameter(command, "$learning_objectives", DbValueConverters.DbNullIfNull(worksheet.LearningObjectives));
        AddParameter(command, "$evaluation_objectives", DbValueConverters.DbNullIfNull(worksheet.EvaluationObjectives));
        AddParameter(command, "$notes", DbValueConverters.DbNullIfNull(worksheet.Notes));
        AddParameter(command, "$include_sources", worksheet.IncludeSources ? 1 : 0);
        AddParameter(command, "$points_per_answer", DbValueConverters.DbNullIfNull(worksheet.PointsPerAnswer));
        AddParameter(command, "$created_at", DbValueConverters.DbNullIfNull(worksheet.CreatedAt));
        AddParameter(command, "$updated_at", DbValueConverters.DbNullIfNull(worksheet.UpdatedAt));
    }

    /// <summary>
    /// Looks up every column by name, so it needs SELECT * and cannot read the reduced list
    /// projection. A NULL length_minutes reads as 45 and a NULL worksheet_type as "Worksheet". A
    /// NULL created_at or updated_at becomes the current UTC time at read, so such a row reports a
    /// different timestamp on each read. Id and Title use GetString without conversion, so those
    /// columns are expected to be non-null.
    /// </summary>
    private static TeachingWorksheet Map(SqliteDataReader reader)
    {
        return new TeachingWorksheet
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            ClassroomId = DbValueConverters.StringFromDb(reader["classroom_id"]),
            SequenceId = DbValueConverters.StringFromDb(reader["sequence_id"]),
            LessonId = DbValueConverters.StringFromDb(reader["lesson_id"]),
            Title = reader.GetString(reader.GetOrdinal("title")),
            WorksheetType = DbValueConverters.StringFromDb(reader["worksheet_type"]) ?? "Worksheet",
            WorksheetDate = DbValueConverters.DateTimeFromDb(reader["worksheet_date"]),
            SchoolYear = DbValueConverters.StringFromDb(reader["school_year"]),
            Term = DbValueConverters.StringFromDb(reader["term"]),
            LengthMinutes = DbValueConverters.IntFromDb(reader["length_minutes"]) ?? 45,
            LearningObjectives = DbValueConverters.StringFromDb(reader["learning_objectives"]),
            EvaluationObjectives = DbValueConverters.StringFromDb(reader["evaluation_objectives"]),
            Notes = DbValueConverters.StringFromDb(reader["notes"]),
            IncludeSources = DbValueConverters.BoolFromDb(reader["include_sources"]),
            PointsPerAnswer = DbValueConverters.IntFromDb(reader["points_per_answer"]),
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
        };
    }
}
