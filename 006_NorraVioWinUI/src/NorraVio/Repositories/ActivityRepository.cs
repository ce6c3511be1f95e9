/*
 * Persists Activity rows in the SQLite activities table: it inserts, updates, reads, lists by
 * artifact and deletes them. Each public method opens its own connection from RepositoryBase,
 * builds one parameterized command, runs it, and disposes everything when the method returns.
 * Insert and Update share AddActivityParameters, so both bind the same named parameters.
 * MapActivity turns a reader row back into an Activity, and AddStatic binds each value with null
 * swapped for DBNull.Value. No state is kept between calls, so the methods can be called in any
 * order.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Repositories;

public sealed class ActivityRepository : RepositoryBase
{
    public ActivityRepository(IDatabaseConnectionFactory connectionFactory)
        : base(connectionFactory)
    {
    }

    /// <summary>
    /// The id comes from the entity and is not generated here, so the caller must set Id before
    /// inserting.
    /// </summary>
    public void Insert(Activity entity)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"
INSERT INTO activities
(
    id, artifact_id, activity_category, activity_subtype, instruction_text, prompt_text,
    answer_schema_json, difficulty_level, estimated_duration_minutes, sort_order, created_at, updated_at
)
VALUES
(
    $id, $artifact_id, $activity_category, $activity_subtype, $instruction_text, $prompt_text,
    $answer_schema_json, $difficulty_level, $estimated_duration_minutes, $sort_order, $created_at, $updated_at
);";
        AddActivityParameters(command, entity);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Only updated_at is written, so the stored created_at stays as first inserted even though
    /// $created_at is bound. The affected-row count from ExecuteNonQuery is discarded, so an
    /// unknown id updates nothing and raises no error.
    /// </summary>
    public void Update(Activity entity)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"
UPDATE activities SET
    artifact_id = $artifact_id,
    activity_category = $activity_category,
    activity_subtype = $activity_subtype,
    instruction_text = $instruction_text,
    prompt_text = $prompt_text,
    answer_schema_json = $answer_schema_json,
    difficulty_level = $difficulty_level,
    estimated_duration_minutes = $estimated_duration_minutes,
    sort_order = $sort_order,
    updated_at = $updated_at
WHERE id = $id;";
        AddActivityParameters(command, entity);
        command.ExecuteNonQuery();
    }

    public Activity? GetById(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT * FROM activities WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        // The reader is declared after the connection, so it is disposed first when the method
        // returns.
        using var reader = command.ExecuteReader();
        // LIMIT 1 plus a single Read means the first match is mapped, and null comes back when no
        // row matches.
        return reader.Read() ? MapActivity(reader) : null;
    }

    public List<Activity> GetByArtifact(string artifactId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // created_at breaks ties between equal sort_order values, so two activities with
        // sort_order 2 come out oldest first. An unknown artifact id yields an empty list, not
        // null.
        command.CommandText = @"SELECT * FROM activities WHERE artifact_id = $artifact_id ORDER BY sort_order ASC, created_at ASC;";
        AddParameter(command, "$artifact_id", artifactId);
        using var reader = command.ExecuteReader();
        List<Activity> items = new();
        while (reader.Read())
        {
            items.Add(MapActivity(reader));
        }

        return items;
    }

    public void Delete(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"DELETE FROM activities WHERE id = $id;";
        AddParameter(command, "$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes every activity tied to the artifact in one statement. The artifact row itself is
    /// left alone.
    /// </summary>
    public void DeleteByArtifact(string artifactId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"DELETE FROM activities WHERE artifact_id = $artifact_id;";
        AddParameter(command, "$artifact_id", artifactId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Optional fields pass through DbValueConverters.DbNullIfNull. Id, ArtifactId,
    /// ActivityCategory and SortOrder are bound as they are, and AddStatic still turns a null into
    /// DBNull.Value.
    /// </summary>
    private static void AddActivityParameters(SqliteCommand command, Activity entity)
    {
        AddStatic(command, "$id", entity.Id);
        AddStatic(command, "$artifact_id", entity.ArtifactId);
        AddStatic(command, "$activity_category", entity.ActivityCategory);
        AddStatic(command, "$activity_subtype", DbValueConverters.DbNullIfNull(entity.ActivitySubtype));
        AddStatic(command, "$instruction_text", DbValueConverters.DbNullIfNull(entity.InstructionText));
        AddStatic(command, "$prompt_text", DbValueConverters.DbNullIfNull(entity.PromptText));
        AddStatic(command, "$answer_schema_json", DbValueConverters.DbNullIfNull(entity.AnswerSchemaJson));
        AddStatic(command, "$difficulty_level", DbValueConverters.DbNullIfNull(entity.DifficultyLevel));
        AddStatic(command, "$estimated_duration_minutes", DbValueConverters.DbNullIfNull(entity.EstimatedDurationMinutes));
        AddStatic(command, "$sort_order", entity.SortOrder);
        AddStatic(command, "$created_at", DbValueConverters.DbNullIfNull(entity.CreatedAt));
        AddStatic(command, "$updated_at", DbValueConverters.DbNullIfNull(entity.UpdatedAt));
    }

    /// <summary>
    /// Columns are looked up by name, so the column order of SELECT * does not matter. Id,
    /// artifact_id and activity_category are read with GetString and must hold text.
    /// </summary>
    private static Activity MapActivity(SqliteDataReader reader)
    {
        // When the converters yield null, SortOrder falls back to 0 and both timestamps fall back
        // to the current UTC time. A row with NULL sort_order therefore maps to SortOrder 0.
        return new Activity
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            ArtifactId = reader.GetString(reader.GetOrdinal("artifact_id")),
            ActivityCategory = reader.GetString(reader.GetOrdinal("activity_category")),
            ActivitySubtype = DbValueConverters.StringFromDb(reader["activity_subtype"]),
            InstructionText = DbValueConverters.StringFromDb(reader["instruction_text"]),
            PromptText = DbValueConverters.StringFromDb(reader["prompt_text"]),
            AnswerSchemaJson = DbValueConverters.StringFromDb(reader["answer_schema_json"]),
            DifficultyLevel = DbValueConverters.StringFromDb(reader["difficulty_level"]),
            EstimatedDurationMinutes = DbValueConverters.IntFromDb(reader["estimated_duration_minutes"]),
            SortOrder = DbValueConverters.IntFromDb(reader["sort_order"]) ?? 0,
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
        };
    }

    /// <summary>
    /// The ?? covers values that skipped DbNullIfNull, so a null Id is sent as SQL NULL rather than
    /// failing as an unset parameter.
    /// </summary>
    private static void AddStatic(SqliteCommand command, string name, object? value)
    {
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }
}
