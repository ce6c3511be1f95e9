/*
 * Stores and loads evaluation templates in the SQLite evaluation_templates table. Each public
 * method opens its own connection through the base class, runs one parameterized command, and
 * disposes both before returning, so no connection or transaction is shared between calls. Insert
 * and Update bind the same seven parameters through AddCommonParameters. Every read turns rows
 * back into entities through Map. Enum, bool and date values pass through DbValueConverters in
 * both directions, so the stored forms match on write and read.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Repositories;

public sealed class EvaluationTemplateRepository : RepositoryBase
{
    public EvaluationTemplateRepository(IDatabaseConnectionFactory connectionFactory)
        : base(connectionFactory)
    {
    }

    public void Insert(EvaluationTemplate entity)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"
INSERT INTO evaluation_templates (id, artifact_id, template_type, content_json, created_by_ai, created_at, updated_at)
VALUES ($id, $artifact_id, $template_type, $content_json, $created_by_ai, $created_at, $updated_at);";
        AddCommonParameters(command, entity);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Matches on id only; if no row has that id, nothing changes and no error is raised, because
    /// the affected-row count from ExecuteNonQuery is discarded. created_at is not in the SET list,
    /// so the stored creation time is kept even though $created_at is bound.
    /// </summary>
    public void Update(EvaluationTemplate entity)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"
UPDATE evaluation_templates
SET artifact_id = $artifact_id,
    template_type = $template_type,
    content_json = $content_json,
    created_by_ai = $created_by_ai,
    updated_at = $updated_at
WHERE id = $id;";
        AddCommonParameters(command, entity);
        command.ExecuteNonQuery();
    }

    public EvaluationTemplate? GetById(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM evaluation_templates WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using var reader = command.ExecuteReader();
        // Returns null when the query yields no row.
        return reader.Read() ? Map(reader) : null;
    }

    public List<EvaluationTemplate> GetByArtifact(string artifactId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Oldest first by created_at; an artifact with no templates gives an empty list, not null.
        command.CommandText = "SELECT * FROM evaluation_templates WHERE artifact_id = $artifact_id ORDER BY created_at ASC;";
        AddParameter(command, "$artifact_id", artifactId);
        using var reader = command.ExecuteReader();
        var values = new List<EvaluationTemplate>();
        while (reader.Read()) values.Add(Map(reader));
        return values;
    }

    public EvaluationTemplate? GetByArtifactAndType(string artifactId, EvaluationTemplateType templateType)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // With no ORDER BY, if several rows share the same artifact and type, LIMIT 1 returns one
        // of them and the query does not say which.
        command.CommandText = @"
SELECT * FROM evaluation_templates
WHERE artifact_id = $artifact_id
  AND template_type = $template_type
LIMIT 1;";
        AddParameter(command, "$artifact_id", artifactId);
        // Uses the same converter as AddCommonParameters, so the value compared here has the form
        // that was stored.
        AddParameter(command, "$template_type", DbValueConverters.EnumToDb(templateType));
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    public void Delete(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM evaluation_templates WHERE id = $id;";
        AddParameter(command, "$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes every template of the artifact; an artifact with none is a no-op.
    /// </summary>
    public void DeleteByArtifact(string artifactId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM evaluation_templates WHERE artifact_id = $artifact_id;";
        AddParameter(command, "$artifact_id", artifactId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Shared by Insert and Update so both bind identical names and conversions. Null timestamps
    /// are written as NULL.
    /// </summary>
    private static void AddCommonParameters(SqliteCommand command, EvaluationTemplate entity)
    {
        AddStatic(command, "$id", entity.Id);
        AddStatic(command, "$artifact_id", entity.ArtifactId);
        AddStatic(command, "$template_type", DbValueConverters.EnumToDb(entity.TemplateType));
        AddStatic(command, "$content_json", entity.ContentJson);
        AddStatic(command, "$created_by_ai", DbValueConverters.BoolToDb(entity.CreatedByAi));
        AddStatic(command, "$created_at", DbValueConverters.DbNullIfNull(entity.CreatedAt));
        AddStatic(command, "$updated_at", DbValueConverters.DbNullIfNull(entity.UpdatedAt));
    }

    /// <summary>
    /// Columns are looked up by name, so column order in the table does not matter.
    /// ExpectationHorizon is passed to EnumFromDb as the default type. A NULL or unreadable
    /// timestamp becomes the current UTC time, so that value reflects when the row was read, not
    /// when it was stored.
    /// </summary>
    private static EvaluationTemplate Map(SqliteDataReader reader) =>
        new()
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            ArtifactId = reader.GetString(reader.GetOrdinal("artifact_id")),
            TemplateType = DbValueConverters.EnumFromDb(reader["template_type"], EvaluationTemplateType.ExpectationHorizon),
            ContentJson = reader.GetString(reader.GetOrdinal("content_json")),
            CreatedByAi = DbValueConverters.BoolFromDb(reader["created_by_ai"]),
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
        };

    /// <summary>
    /// AddWithValue is given DBNull.Value in place of a C# null, so a null binds as SQL NULL.
    /// </summary>
    private static void AddStatic(SqliteCommand command, string name, object? value) => command.Parameters.AddWithValue(name, value ?? DBNull.Value);
}
