/*
 * Persists Artifact rows in the SQLite artifacts table. It can insert, update, fetch one by id,
 * list by sequence or classroom, toggle archiving and delete. Each public method opens its own
 * connection through RepositoryBase, runs a single parameterized command and disposes connection,
 * command and reader at method exit. Insert and Update bind values through
 * AddCommonArtifactParameters, which converts enums and booleans with DbValueConverters.
 * MapArtifact reverses those conversions and supplies defaults for missing values. The listing
 * queries hide archived rows unless asked, and Archive is the narrow path that flips that flag
 * without rewriting the rest of the row.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Repositories;

public sealed class ArtifactRepository : RepositoryBase
{
    public ArtifactRepository(IDatabaseConnectionFactory connectionFactory)
        : base(connectionFactory)
    {
    }

    /// <summary>
    /// Id must already be set on the entity. Every one of the eighteen columns is written from it,
    /// including is_archived and version_number.
    /// </summary>
    public void Insert(Artifact entity)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"
INSERT INTO artifacts
(
    id, user_profile_id, classroom_id, subject_id, school_year, sequence_id, lesson_plan_id, artifact_type,
    title, status, version_number, parent_artifact_id, content_json, plain_text_preview,
    created_by_ai, is_archived, created_at, updated_at
)
VALUES
(
    $id, $user_profile_id, $classroom_id, $subject_id, $school_year, $sequence_id, $lesson_plan_id, $artifact_type,
    $title, $status, $version_number, $parent_artifact_id, $content_json, $plain_text_preview,
    $created_by_ai, $is_archived, $created_at, $updated_at
);";
        AddCommonArtifactParameters(command, entity);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// All columns except id and created_at are overwritten from the entity, so a partly loaded
    /// Artifact will replace stored values with its defaults. The row count is ignored, so an
    /// unknown id passes silently.
    /// </summary>
    public void Update(Artifact entity)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"
UPDATE artifacts SET
    user_profile_id = $user_profile_id,
    classroom_id = $classroom_id,
    subject_id = $subject_id,
    school_year = $school_year,
    sequence_id = $sequence_id,
    lesson_plan_id = $lesson_plan_id,
    artifact_type = $artifact_type,
    title = $title,
    status = $status,
    version_number = $version_number,
    parent_artifact_id = $parent_artifact_id,
    content_json = $content_json,
    plain_text_preview = $plain_text_preview,
    created_by_ai = $created_by_ai,
    is_archived = $is_archived,
    updated_at = $updated_at
WHERE id = $id;";
        AddCommonArtifactParameters(command, entity);
        command.ExecuteNonQuery();
    }

    public Artifact? GetById(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT * FROM artifacts WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using var reader = command.ExecuteReader();
        // Returns null when no row matches; LIMIT 1 keeps the read to the first match.
        return reader.Read() ? MapArtifact(reader) : null;
    }

    /// <summary>
    /// Results come newest first by created_at. An unmatched sequence gives an empty list.
    /// </summary>
    public List<Artifact> GetBySequence(string sequenceId, bool includeArchived = false)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The filter keeps rows whose is_archived equals 0, so it depends on BoolToDb storing
        // false as 0.
        command.CommandText = includeArchived
            ? @"SELECT * FROM artifacts WHERE sequence_id = $sequence_id ORDER BY created_at DESC;"
            : @"SELECT * FROM artifacts WHERE sequence_id = $sequence_id AND is_archived = 0 ORDER BY created_at DESC;";
        AddParameter(command, "$sequence_id", sequenceId);
        using var reader = command.ExecuteReader();
        List<Artifact> items = new();
        while (reader.Read())
        {
            items.Add(MapArtifact(reader));
        }

        return items;
    }

    /// <summary>
    /// Works like GetBySequence but filters on classroom_id: newest first, archived rows skipped
    /// unless includeArchived is true.
    /// </summary>
    public List<Artifact> GetByClassroom(string classroomId, bool includeArchived = false)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = includeArchived
            ? @"SELECT * FROM artifacts WHERE classroom_id = $classroom_id ORDER BY created_at DESC;"
            : @"SELECT * FROM artifacts WHERE classroom_id = $classroom_id AND is_archived = 0 ORDER BY created_at DESC;";
        AddParameter(command, "$classroom_id", classroomId);
        using var reader = command.ExecuteReader();
        List<Artifact> items = new();
        while (reader.Read())
        {
            items.Add(MapArtifact(reader));
        }

        return items;
    }

    /// <summary>
    /// Passing false restores an archived artifact. Only is_archived and updated_at change, unlike
    /// Update, which rewrites the whole row.
    /// </summary>
    public void Archive(string artifactId, bool isArchived = true)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"UPDATE artifacts SET is_archived = $is_archived, updated_at = $updated_at WHERE id = $id;";
        AddParameter(command, "$id", artifactId);
        AddParameter(command, "$is_archived", DbValueConverters.BoolToDb(isArchived));
        // updated_at is stamped with the current UTC time at the call, not taken from any entity.
        AddParameter(command, "$updated_at", DbValueConverters.DbNullIfNull(DateTime.UtcNow));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes only the artifact row. Activities tied to it need
    /// ActivityRepository.DeleteByArtifact.
    /// </summary>
    public void Delete(string artifactId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"DELETE FROM artifacts WHERE id = $id;";
        AddParameter(command, "$id", artifactId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Shared by Insert and Update, so both statements must keep the same parameter names.
    /// $created_at is bound for both even though only the INSERT uses it.
    /// </summary>
    private static void AddCommonArtifactParameters(SqliteCommand command, Artifact entity)
    {
        AddStatic(command, "$id", entity.Id);
        AddStatic(command, "$user_profile_id", entity.UserProfileId);
        AddStatic(command, "$classroom_id", DbValueConverters.DbNullIfNull(entity.ClassroomId));
        AddStatic(command, "$subject_id", entity.SubjectId);
        AddStatic(command, "$school_year", DbValueConverters.DbNullIfNull(entity.SchoolYear));
        AddStatic(command, "$sequence_id", DbValueConverters.DbNullIfNull(entity.SequenceId));
        AddStatic(command, "$lesson_plan_id", DbValueConverters.DbNullIfNull(entity.LessonPlanId));
        // ArtifactType and Status are stored through EnumToDb, and MapArtifact reads them back
        // with EnumFromDb, so the two must stay in step.
        AddStatic(command, "$artifact_type", DbValueConverters.EnumToDb<ArtifactType>(entity.ArtifactType));
        AddStatic(command, "$title", entity.Title);
        AddStatic(command, "$status", DbValueConverters.EnumToDb<PlanStatus>(entity.Status));
        AddStatic(command, "$version_number", entity.VersionNumber);
        AddStatic(command, "$parent_artifact_id", DbValueConverters.DbNullIfNull(entity.ParentArtifactId));
        AddStatic(command, "$content_json", DbValueConverters.DbNullIfNull(entity.ContentJson));
        AddStatic(command, "$plain_text_preview", DbValueConverters.DbNullIfNull(entity.PlainTextPreview));
        // Both flags go through BoolToDb, matching BoolFromDb in MapArtifact and the is_archived =
        // 0 filters in the listing queries.
        AddStatic(command, "$created_by_ai", DbValueConverters.BoolToDb(entity.CreatedByAi));
        AddStatic(command, "$is_archived", DbValueConverters.BoolToDb(entity.IsArchived));
        AddStatic(command, "$created_at", DbValueConverters.DbNullIfNull(entity.CreatedAt));
        AddStatic(command, "$updated_at", DbValueConverters.DbNullIfNull(entity.UpdatedAt));
    }

    /// <summary>
    /// Columns are read by name. Id, user_profile_id, subject_id and title use GetString and are
    /// expected to hold text.
    /// </summary>
    private static Artifact MapArtifact(SqliteDataReader reader)
    {
        // Fallbacks when the converters give nothing back: ArtifactType.Worksheet,
        // PlanStatus.Draft, VersionNumber 1 and the current UTC time for both timestamps. A row
        // with NULL version_number therefore maps to version 1.
        return new Artifact
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            UserProfileId = reader.GetString(reader.GetOrdinal("user_profile_id")),
            ClassroomId = DbValueConverters.StringFromDb(reader["classroom_id"]),
            SubjectId = reader.GetString(reader.GetOrdinal("subject_id")),
            SchoolYear = DbValueConverters.StringFromDb(reader["school_year"]),
            SequenceId = DbValueConverters.StringFromDb(reader["sequence_id"]),
            LessonPlanId = DbValueConverters.StringFromDb(reader["lesson_plan_id"]),
            ArtifactType = DbValueConverters.EnumFromDb(reader["artifact_type"], ArtifactType.Worksheet),
            Title = reader.GetString(reader.GetOrdinal("title")),
            Status = DbValueConverters.EnumFromDb(reader["status"], PlanStatus.Draft),
            VersionNumber = DbValueConverters.IntFromDb(reader["version_number"]) ?? 1,
            ParentArtifactId = DbValueConverters.StringFromDb(reader["parent_artifact_id"]),
            ContentJson = DbValueConverters.StringFromDb(reader["content_json"]),
            PlainTextPreview = DbValueConverters.StringFromDb(reader["plain_text_preview"]),
            CreatedByAi = DbValueConverters.BoolFromDb(reader["created_by_ai"]),
            IsArchived = DbValueConverters.BoolFromDb(reader["is_archived"]),
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
        };
    }

    /// <summary>
    /// Replaces null with DBNull.Value, so fields bound without DbNullIfNull, such as Title or
    /// SubjectId, still reach SQLite as NULL.
    /// </summary>
    private static void AddStatic(SqliteCommand command, string name, object? value)
    {
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }
}
