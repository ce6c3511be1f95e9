/*
 * Keeps the plan rows of a sequence in one table. A sequence's rows can be read in order, replaced
 * as a whole in one transaction, upserted one row at a time, or deleted together. The whole-plan
 * replace lives in the internal static ReplaceForSequence, which takes an existing connection and
 * transaction, so other code in the assembly can write a plan inside its own transaction.
 * AddRowParameters binds the same parameter set for both the insert and the upsert.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Models.Planning;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Repositories;

/// <summary>
/// Stores the planning rows of a sequence in sequence_plan_rows, read back in sort order.
/// </summary>
public sealed class SequencePlanRowRepository : RepositoryBase
{
    public SequencePlanRowRepository(IDatabaseConnectionFactory connectionFactory)
        : base(connectionFactory)
    {
    }

    public async Task<IReadOnlyList<SequencePlanRow>> GetBySequenceIdAsync(string sequenceId, CancellationToken cancellationToken = default)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // created_at breaks ties between rows that share a sort_order.
        command.CommandText = "SELECT * FROM sequence_plan_rows WHERE sequence_id = $sequence_id ORDER BY sort_order ASC, created_at ASC;";
        AddParameter(command, "$sequence_id", sequenceId);
        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var rows = new List<SequencePlanRow>();
        while (await reader.ReadAsync(cancellationToken))
        {
            rows.Add(Map(reader));
        }

        return rows;
    }

    public async Task SaveForSequenceAsync(string sequenceId, IReadOnlyList<SequencePlanRow> rows, CancellationToken cancellationToken = default)
    {
        // Rejects a null list before any connection is opened.
        ArgumentNullException.ThrowIfNull(rows);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        ReplaceForSequence(connection, transaction, sequenceId, rows);
        // The inserts run synchronously inside ReplaceForSequence, so the token is not passed to
        // them; if commit is not reached, disposing the transaction rolls back both the delete and
        // the inserts.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Writes one row, inserting it or replacing the stored row with the same id.
    /// </summary>
    public async Task SaveRowAsync(string sequenceId, SequencePlanRow row, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // On an id conflict every column except created_at is overwritten, so the first stored
        // creation time stays. A row can also move to another sequence this way.
        command.CommandText = """
INSERT INTO sequence_plan_rows (id, sequence_id, sort_order, date, lesson_name, objective, materials, lesson_id, created_at, updated_at)
VALUES ($id, $sequence_id, $sort_order, $date, $lesson_name, $objective, $materials, $lesson_id, $created_at, $updated_at)
ON CONFLICT(id) DO UPDATE SET
    sequence_id = excluded.sequence_id,
    sort_order = excluded.sort_order,
    date = excluded.date,
    lesson_name = excluded.lesson_name,
    objective = excluded.objective,
    materials = excluded.materials,
    lesson_id = excluded.lesson_id,
    updated_at = excluded.updated_at;
""";
        AddRowParameters(command, sequenceId, row);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Runs as a single statement without an explicit transaction.
    /// </summary>
    public async Task DeleteBySequenceIdAsync(string sequenceId, CancellationToken cancellationToken = default)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM sequence_plan_rows WHERE sequence_id = $sequence_id;";
        AddParameter(command, "$sequence_id", sequenceId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Deletes every stored row of the sequence and inserts the given rows, inside the caller's
    /// transaction; an empty list clears the plan.
    /// </summary>
    internal static void ReplaceForSequence(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sequenceId,
        IReadOnlyList<SequencePlanRow> rows)
    {
        // The delete must run before the inserts; otherwise re-saving unchanged rows would collide
        // on their existing ids.
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM sequence_plan_rows WHERE sequence_id = $sequence_id;";
            AddParameter(delete, "$sequence_id", sequenceId);
            delete.ExecuteNonQuery();
        }

        foreach (var row in rows)
        {
            // Each insert is enlisted in the caller's transaction, because Microsoft.Data.Sqlite
            // throws for commands that are not.
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
INSERT INTO sequence_plan_rows (id, sequence_id, sort_order, date, lesson_name, objective, materials, lesson_id, created_at, updated_at)
VALUES ($id, $sequence_id, $sort_order, $date, $lesson_name, $objective, $materials, $lesson_id, $created_at, $updated_at);
""";
            AddRowParameters(insert, sequenceId, row);
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Shared by the insert and the upsert, so both bind identical parameter names; the sequence id
    /// argument wins over any SequenceId set on the row.
    /// </summary>
    private static void AddRowParameters(SqliteCommand command, string sequenceId, SequencePlanRow row)
    {
        AddParameter(command, "$id", row.Id);
        AddParameter(command, "$sequence_id", sequenceId);
        AddParameter(command, "$sort_order", row.SortOrder);
        AddParameter(command, "$date", DbValueConverters.DbNullIfNull(row.Date));
        AddParameter(command, "$lesson_name", DbValueConverters.DbNullIfNull(row.LessonName));
        AddParameter(command, "$objective", DbValueConverters.DbNullIfNull(row.Objective));
        AddParameter(command, "$materials", DbValueConverters.DbNullIfNull(row.Materials));
        AddParameter(command, "$lesson_id", DbValueConverters.DbNullIfNull(row.LessonId));
        AddParameter(command, "$created_at", DbValueConverters.DbNullIfNull(row.CreatedAt));
        AddParameter(command, "$updated_at", DbValueConverters.DbNullIfNull(row.UpdatedAt));
    }

    /// <summary>
    /// A null date and lesson id stay null, while the text columns become empty strings. Missing
    /// timestamps read as the current UTC time.
    /// </summary>
    private static SequencePlanRow Map(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(reader.GetOrdinal("id")),
        SequenceId = reader.GetString(reader.GetOrdinal("sequence_id")),
        SortOrder = DbValueConverters.IntFromDb(reader["sort_order"]) ?? 0,
        Date = DbValueConverters.DateTimeFromDb(reader["date"]),
        LessonName = DbValueConverters.StringFromDb(reader["lesson_name"]) ?? string.Empty,
        Objective = DbValueConverters.StringFromDb(reader["objective"]) ?? string.Empty,
        Materials = DbValueConverters.StringFromDb(reader["materials"]) ?? string.Empty,
        LessonId = DbValueConverters.StringFromDb(reader["lesson_id"]),
        CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
        UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
    };
}
