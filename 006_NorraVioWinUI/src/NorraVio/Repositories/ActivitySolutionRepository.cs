/*
 * Stores and loads activity solutions as rows of the activity_solutions SQLite table. Insert and
 * Update bind the same eight named parameters through AddCommonParameters, and Map turns a result
 * row back into an ActivitySolution through DbValueConverters. Each public method opens its own
 * connection and disposes it on return, so calls share no connection or transaction.
 * GetByActivityIds is the one method that runs several commands, all on a single connection.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Repositories;

/// <summary>
/// Id and ActivityId default to empty strings, not null. The three text fields are nullable and are
/// written as database NULL when unset.
/// </summary>
public sealed class ActivitySolution
{
    public string Id { get; set; } = "";
    public string ActivityId { get; set; } = "";
    public string? SolutionText { get; set; }
    public string? ExpectedAnswerJson { get; set; }
    public string? ScoringHintText { get; set; }
    public bool CreatedByAi { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class ActivitySolutionRepository : RepositoryBase
{
    public ActivitySolutionRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory) { }

    /// <summary>
    /// Writes every column, including created_at, exactly as the caller set it. No id or timestamp
    /// is generated here.
    /// </summary>
    public void Insert(ActivitySolution entity)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"
INSERT INTO activity_solutions (id, activity_id, solution_text, expected_answer_json, scoring_hint_text, created_by_ai, created_at, updated_at)
VALUES ($id, $activity_id, $solution_text, $expected_answer_json, $scoring_hint_text, $created_by_ai, $created_at, $updated_at);";
        AddCommonParameters(command, entity);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Rewrites every column except created_at, so the stored creation time is kept.
    /// AddCommonParameters still binds $created_at, and this statement does not use it. An unknown
    /// id updates zero rows, and the affected-row count is ignored, so nothing reports the miss.
    /// </summary>
    public void Update(ActivitySolution entity)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"
UPDATE activity_solutions SET
    activity_id = $activity_id,
    solution_text = $solution_text,
    expected_answer_json = $expected_answer_json,
    scoring_hint_text = $scoring_hint_text,
    created_by_ai = $created_by_ai,
    updated_at = $updated_at
WHERE id = $id;";
        AddCommonParameters(command, entity);
        command.ExecuteNonQuery();
    }

    public ActivitySolution? GetById(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM activity_solutions WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// LIMIT 1 with no ORDER BY means that if several rows share an activity, which one comes back
    /// is not fixed.
    /// </summary>
    public ActivitySolution? GetByActivity(string activityId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM activity_solutions WHERE activity_id = $activity_id LIMIT 1;";
        AddParameter(command, "$activity_id", activityId);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// Runs one query per id over one shared connection. Ids with no row are skipped, so the list
    /// can be shorter than the input, and a repeated id gives a repeated entry. Empty input returns
    /// an empty list.
    /// </summary>
    public List<ActivitySolution> GetByActivityIds(IEnumerable<string> activityIds)
    {
        var results = new List<ActivitySolution>();
        using var connection = OpenConnection();
        foreach (var activityId in activityIds)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT * FROM activity_solutions WHERE activity_id = $activity_id LIMIT 1;";
            AddParameter(command, "$activity_id", activityId);
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                results.Add(Map(reader));
            }
        }

        return results;
    }

    public void Delete(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM activity_solutions WHERE id = $id;";
        AddParameter(command, "$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes every row for the activity, whereas GetByActivity reads only one.
    /// </summary>
    public void DeleteByActivity(string activityId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM activity_solutions WHERE activity_id = $activity_id;";
        AddParameter(command, "$activity_id", activityId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Binds all eight parameters whether or not the statement uses them. Null text values reach
    /// the command as database NULL.
    /// </summary>
    private static void AddCommonParameters(SqliteCommand command, ActivitySolution entity)
    {
        AddStatic(command, "$id", entity.Id);
        AddStatic(command, "$activity_id", entity.ActivityId);
        AddStatic(command, "$solution_text", DbValueConverters.DbNullIfNull(entity.SolutionText));
        AddStatic(command, "$expected_answer_json", DbValueConverters.DbNullIfNull(entity.ExpectedAnswerJson));
        AddStatic(command, "$scoring_hint_text", DbValueConverters.DbNullIfNull(entity.ScoringHintText));
        AddStatic(command, "$created_by_ai", DbValueConverters.BoolToDb(entity.CreatedByAi));
        AddStatic(command, "$created_at", DbValueConverters.DbNullIfNull((DateTime?)entity.CreatedAt));
        AddStatic(command, "$updated_at", DbValueConverters.DbNullIfNull((DateTime?)entity.UpdatedAt));
    }

    /// <summary>
    /// id and activity_id are read with GetString, so a NULL in either throws. A NULL timestamp is
    /// replaced with the current UTC time at read, so two reads of the same row can differ.
    /// </summary>
    private static ActivitySolution Map(SqliteDataReader reader)
    {
        return new ActivitySolution
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            ActivityId = reader.GetString(reader.GetOrdinal("activity_id")),
            SolutionText = DbValueConverters.StringFromDb(reader["solution_text"]),
            ExpectedAnswerJson = DbValueConverters.StringFromDb(reader["expected_answer_json"]),
            ScoringHintText = DbValueConverters.StringFromDb(reader["scoring_hint_text"]),
            CreatedByAi = DbValueConverters.BoolFromDb(reader["created_by_ai"]),
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
        };
    }

    /// <summary>
    /// Microsoft.Data.Sqlite refuses to execute with a parameter whose Value is null, so null is
    /// replaced with DBNull.Value.
    /// </summary>
    private static void AddStatic(SqliteCommand command, string name, object? value) =>
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
}
