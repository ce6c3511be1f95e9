/*
 * Stores and loads Sequence records in the sequences SQLite table. Insert, Update and
 * SaveAggregate each open their own connection and transaction inside ExecuteStorage. Each passes
 * two named Checkpoint calls, one after the main write and one before commit, and shares the
 * private Insert or Update helpers, which bind one parameter set through AddSequenceParameters.
 * SaveAggregate also replaces the sequence's plan rows through SequencePlanRowRepository on the
 * same transaction. Every read maps rows through Map. The list queries skip sequences whose status
 * is 'Archived', except GetByClassroom with includeArchived, and sort by sort_order, then
 * created_at, then title without regard to case.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Models.Planning;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Repositories;

public sealed class SequenceRepository : RepositoryBase
{
    public SequenceRepository(IDatabaseConnectionFactory connectionFactory)
        : base(connectionFactory)
    {
    }

    public void Insert(Sequence entity)
    {
        // Both checkpoints run before Commit. If either throws, the transaction is disposed
        // uncommitted and the insert is rolled back.
        ExecuteStorage("Sequence.Insert", () =>
        {
            using SqliteConnection connection = OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            Insert(connection, transaction, entity);
            Checkpoint("Sequence.Insert", RepositoryStorageFaultPoint.AfterPrimaryWrite);
            Checkpoint("Sequence.Insert", RepositoryStorageFaultPoint.BeforeCommit);
            transaction.Commit();
        });
    }

    /// <summary>
    /// The private Update throws InvalidOperationException when no row has this id. The throw
    /// happens before Commit, so nothing is persisted.
    /// </summary>
    public void Update(Sequence entity)
    {
        ExecuteStorage("Sequence.Update", () =>
        {
            using SqliteConnection connection = OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            Update(connection, transaction, entity);
            Checkpoint("Sequence.Update", RepositoryStorageFaultPoint.AfterPrimaryWrite);
            Checkpoint("Sequence.Update", RepositoryStorageFaultPoint.BeforeCommit);
            transaction.Commit();
        });
    }

    /// <summary>
    /// Atomic sequence + plan-row aggregate write: insert/update the sequence row, then replace
    /// its plan rows, in a single transaction. If the row replace fails, the sequence change
    /// rolls back with it.
    /// </summary>
    public void SaveAggregate(Sequence entity, IReadOnlyList<SequencePlanRow> rows, bool isNew)
    {
        // These checks run before ExecuteStorage and before any connection is opened.
        ArgumentNullException.ThrowIfNull(entity);
        ArgumentNullException.ThrowIfNull(rows);

        ExecuteStorage("Sequence.SaveAggregate", () =>
        {
            using SqliteConnection connection = OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();

            // The caller's flag decides between insert and update. The table is not checked first.
            // With isNew false and no row for entity.Id, the private Update throws, and the
            // plan-row replace never runs.
            if (isNew)
            {
                Insert(connection, transaction, entity);
            }
            else
            {
                Update(connection, transaction, entity);
            }

            Checkpoint("Sequence.SaveAggregate", RepositoryStorageFaultPoint.AfterPrimaryWrite);
            // The plan rows are replaced after the sequence row is written, using the same
            // connection and transaction, so both changes commit or roll back together.
            SequencePlanRowRepository.ReplaceForSequence(connection, transaction, entity.Id, rows);
            Checkpoint("Sequence.SaveAggregate", RepositoryStorageFaultPoint.BeforeCommit);
            transaction.Commit();
        });
    }

    /// <summary>
    /// Works on the caller's connection and transaction. Microsoft.Data.Sqlite requires a command
    /// on a connection with an open transaction to have that transaction assigned, so the
    /// Transaction assignment is mandatory.
    /// </summary>
    private static void Insert(SqliteConnection connection, SqliteTransaction transaction, Sequence entity)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO sequences (
    id, classroom_id, subject_id, subject_text, school_year, term, title, theme, goal_text, success_criteria, description_text,
    start_date, end_date, estimated_lessons_count, sort_order, status, year_plan_id, notes, created_at, updated_at
)
VALUES (
    $id, $classroom_id, $subject_id, $subject_text, $school_year, $term, $title, $theme, $goal_text, $success_criteria, $description_text,
    $start_date, $end_date, $estimated_lessons_count, $sort_order, $status, $year_plan_id, $notes, $created_at, $updated_at
);
""";
        AddSequenceParameters(command, entity);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// created_at is absent from the SET list, so an update keeps the stored creation time even
    /// though AddSequenceParameters binds $created_at.
    /// </summary>
    private static void Update(SqliteConnection connection, SqliteTransaction transaction, Sequence entity)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
UPDATE sequences SET
    classroom_id=$classroom_id, subject_id=$subject_id, subject_text=$subject_text, school_year=$school_year, term=$term,
    title=$title, theme=$theme, goal_text=$goal_text, success_criteria=$success_criteria, description_text=$description_text, start_date=$start_date,
    end_date=$end_date, estimated_lessons_count=$estimated_lessons_count, sort_order=$sort_order, status=$status,
    year_plan_id=$year_plan_id, notes=$notes, updated_at=$updated_at
WHERE id=$id;
""";
        AddSequenceParameters(command, entity);
        // Exactly one affected row counts as success. A count of zero means no sequence has this
        // id.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException($"Sequence '{entity.Id}' was not found for update.");
        }
    }

    /// <summary>
    /// Runs outside any transaction and ignores the affected row count, so deleting an unknown id
    /// does nothing and reports nothing.
    /// </summary>
    public void Delete(string id)
    {
        using SqliteConnection connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM sequences WHERE id = $id;";
        AddParameter(command, "$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Unlike the list queries, this lookup does not skip archived sequences. It returns null when
    /// no row matches.
    /// </summary>
    public Sequence? GetById(string id)
    {
        using SqliteConnection connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM sequences WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using SqliteDataReader reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// Covers every classroom, including rows with a null classroom_id, but never archived ones.
    /// </summary>
    public IReadOnlyList<Sequence> GetAll()
    {
        using SqliteConnection connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM sequences WHERE status != 'Archived' ORDER BY sort_order ASC, created_at ASC, title COLLATE NOCASE ASC;";
        using SqliteDataReader reader = command.ExecuteReader();
        List<Sequence> sequences = new();
        while (reader.Read())
        {
            sequences.Add(Map(reader));
        }

        return sequences;
    }

    public IReadOnlyList<Sequence> GetByClassroomId(string classroomId)
        => GetByClassroom(classroomId, includeArchived: false);

    public List<Sequence> GetByClassroom(string classroomId, bool includeArchived = false)
    {
        using SqliteConnection connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The two statements differ only in the status filter. The ordering stays the same so
        // callers see a consistent order either way.
        command.CommandText = includeArchived
            ? "SELECT * FROM sequences WHERE classroom_id = $classroom_id ORDER BY sort_order ASC, created_at ASC, title COLLATE NOCASE ASC;"
            : "SELECT * FROM sequences WHERE classroom_id = $classroom_id AND status != 'Archived' ORDER BY sort_order ASC, created_at ASC, title COLLATE NOCASE ASC;";
        AddParameter(command, "$classroom_id", classroomId);
        using SqliteDataReader reader = command.ExecuteReader();
        List<Sequence> sequences = new();
        while (reader.Read())
        {
            sequences.Add(Map(reader));
        }

        return sequences;
    }

    public IReadOnlyList<Sequence> GetByClassroomAndSchoolYear(string classroomId, string? schoolYear, string? term)
    {
        using SqliteConnection connection = OpenConnection();
        using var command = connection.CreateCommand();
        // A filter is added only when its value is non-blank, so a null schoolYear returns every
        // year. A term of "Full year", in any letter case, also disables the term filter. For
        // example, term "FULL YEAR" with year "2024/25" returns sequences of every term in that
        // year.
        bool filterYear = !string.IsNullOrWhiteSpace(schoolYear);
        bool filterTerm = !string.IsNullOrWhiteSpace(term) && !string.Equals(term, "Full year", StringComparison.OrdinalIgnoreCase);
        command.CommandText = "SELECT * FROM sequences WHERE classroom_id = $classroom_id AND status != 'Archived' "
            + (filterYear ? "AND school_year = $school_year " : "")
            + (filterTerm ? "AND term = $term " : "")
            + "ORDER BY sort_order ASC, created_at ASC, title COLLATE NOCASE ASC;";
        AddParameter(command, "$classroom_id", classroomId);
        if (filterYear)
        {
            AddParameter(command, "$school_year", schoolYear);
        }

        if (filterTerm)
        {
            AddParameter(command, "$term", term);
        }

        using SqliteDataReader reader = command.ExecuteReader();
        List<Sequence> sequences = new();
        while (reader.Read())
        {
            sequences.Add(Map(reader));
        }

        return sequences;
    }

    /// <summary>
    /// Returns one more than the highest non-archived sort_order in the scope, or 0 when the scope
    /// is empty, because of COALESCE(..., -1) + 1. For example, existing orders 0, 3 and 5 give 6.
    /// A blank classroomId matches rows whose classroom_id IS NULL, not every classroom, unlike the
    /// year and term filters.
    /// </summary>
    public int GetNextSortOrder(string? classroomId, string? schoolYear, string? term)
    {
        using SqliteConnection connection = OpenConnection();
        using var command = connection.CreateCommand();
        bool filterClassroom = !string.IsNullOrWhiteSpace(classroomId);
        bool filterYear = !string.IsNullOrWhiteSpace(schoolYear);
        // Uses the same "Full year" rule as GetByClassroomAndSchoolYear, so a new sequence's
        // position is counted within the same set that query lists.
        bool filterTerm = !string.IsNullOrWhiteSpace(term) && !string.Equals(term, "Full year", StringComparison.OrdinalIgnoreCase);
        command.CommandText = "SELECT COALESCE(MAX(sort_order), -1) + 1 FROM sequences WHERE status != 'Archived' "
            + (filterClassroom ? "AND classroom_id = $classroom_id " : "AND classroom_id IS NULL ")
            + (filterYear ? "AND school_year = $school_year " : "")
            + (filterTerm ? "AND term = $term " : "")
            + ";";
        if (filterClassroom)
        {
            AddParameter(command, "$classroom_id", classroomId);
        }
        if (filterYear)
        {
            AddParameter(command, "$school_year", schoolYear);
        }
        if (filterTerm)
        {
            AddParameter(command, "$term", term);
        }

        // SQLite returns the integer as a 64-bit value, so Convert.ToInt32 narrows it to int.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Entries with a blank id are dropped first. If none remain, the method returns without
    /// opening a connection.
    /// </summary>
    public void UpdateSortOrders(IEnumerable<(string SequenceId, int SortOrder)> orderUpdates)
    {
        List<(string SequenceId, int SortOrder)> updates = orderUpdates
            .Where(update => !string.IsNullOrWhiteSpace(update.SequenceId))
            .ToList();
        if (updates.Count == 0)
        {
            return;
        }

        using SqliteConnection connection = OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();
        // All updates share one transaction and commit together. Ids that match no row are skipped
        // silently because the affected count is ignored. A repeated id ends with the last sort
        // order in the sequence.
        foreach ((string sequenceId, int sortOrder) in updates)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE sequences SET sort_order = $sort_order WHERE id = $id;";
            AddParameter(command, "$id", sequenceId);
            AddParameter(command, "$sort_order", sortOrder);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Binds every parameter that the Insert and Update statements use. Id, SubjectId, Title and
    /// SortOrder are bound as they are, and Status goes through EnumToDb. $subject_text is always
    /// bound to DBNull.Value, so every insert or update writes NULL into subject_text.
    /// </summary>
    private static void AddSequenceParameters(SqliteCommand command, Sequence entity)
    {
        AddParameter(command, "$id", entity.Id);
        AddParameter(command, "$classroom_id", DbValueConverters.DbNullIfNull(entity.ClassroomId));
        AddParameter(command, "$subject_id", entity.SubjectId);
        AddParameter(command, "$subject_text", DBNull.Value);
        AddParameter(command, "$school_year", DbValueConverters.DbNullIfNull(entity.SchoolYear));
        AddParameter(command, "$term", DbValueConverters.DbNullIfNull(entity.Term));
        AddParameter(command, "$title", entity.Title);
        AddParameter(command, "$theme", DbValueConverters.DbNullIfNull(entity.Theme));
        AddParameter(command, "$goal_text", DbValueConverters.DbNullIfNull(entity.GoalText));
        AddParameter(command, "$success_criteria", DbValueConverters.DbNullIfNull(entity.SuccessCriteria));
        AddParameter(command, "$description_text", DbValueConverters.DbNullIfNull(entity.DescriptionText));
        AddParameter(command, "$start_date", DbValueConverters.DbNullIfNull(entity.StartDate));
        AddParameter(command, "$end_date", DbValueConverters.DbNullIfNull(entity.EndDate));
        AddParameter(command, "$estimated_lessons_count", DbValueConverters.DbNullIfNull(entity.EstimatedLessonsCount));
        AddParameter(command, "$sort_order", entity.SortOrder);
        AddParameter(command, "$status", DbValueConverters.EnumToDb<PlanStatus>(entity.Status));
        AddParameter(command, "$year_plan_id", DbValueConverters.DbNullIfNull(entity.YearPlanId));
        AddParameter(command, "$notes", DbValueConverters.DbNullIfNull(entity.Notes));
        AddParameter(command, "$created_at", DbValueConverters.DbNullIfNull(entity.CreatedAt));
        AddParameter(command, "$updated_at", DbValueConverters.DbNullIfNull(entity.UpdatedAt));
    }

    /// <summary>
    /// id, subject_id and title are read with GetString, which throws on NULL. The term,
    /// success_criteria and sort_order columns are read only when HasColumn finds them in the
    /// result set, otherwise they become null, null and 0. A NULL sort_order also becomes 0.
    /// PlanStatus.Draft is passed to EnumFromDb as the fallback status, and missing timestamps fall
    /// back to DateTime.UtcNow.
    /// </summary>
    private static Sequence Map(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(reader.GetOrdinal("id")),
        ClassroomId = DbValueConverters.StringFromDb(reader["classroom_id"]),
        SubjectId = reader.GetString(reader.GetOrdinal("subject_id")),
        SchoolYear = DbValueConverters.StringFromDb(reader["school_year"]),
        Term = HasColumn(reader, "term") ? DbValueConverters.StringFromDb(reader["term"]) : null,
        Title = reader.GetString(reader.GetOrdinal("title")),
        Theme = DbValueConverters.StringFromDb(reader["theme"]),
        GoalText = DbValueConverters.StringFromDb(reader["goal_text"]),
        SuccessCriteria = HasColumn(reader, "success_criteria") ? DbValueConverters.StringFromDb(reader["success_criteria"]) : null,
        DescriptionText = DbValueConverters.StringFromDb(reader["description_text"]),
        StartDate = DbValueConverters.DateTimeFromDb(reader["start_date"]),
        EndDate = DbValueConverters.DateTimeFromDb(reader["end_date"]),
        EstimatedLessonsCount = DbValueConverters.IntFromDb(reader["estimated_lessons_count"]),
        SortOrder = HasColumn(reader, "sort_order") ? DbValueConverters.IntFromDb(reader["sort_order"]) ?? 0 : 0,
        Status = DbValueConverters.EnumFromDb<PlanStatus>(reader["status"], PlanStatus.Draft),
        YearPlanId = DbValueConverters.StringFromDb(reader["year_plan_id"]),
        Notes = DbValueConverters.StringFromDb(reader["notes"]),
        CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
        UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
    };

    /// <summary>
    /// Scans the result's column names one by one, ignoring case, and returns false when no name
    /// matches. Map calls it three times per row, so each row costs up to three passes over
    /// FieldCount columns.
    /// </summary>
    private static bool HasColumn(SqliteDataReader reader, string columnName)
    {
        for (int index = 0; index < reader.FieldCount; index++)
        {
            if (string.Equals(reader.GetName(index), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
