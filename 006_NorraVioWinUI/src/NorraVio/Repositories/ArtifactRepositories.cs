/*
 * Three SQLite repositories store worksheets, the files attached to artifacts, and links from
 * artifacts to their sources, each as rows keyed by a string id. Every public method opens its own
 * connection from the base class, runs one parameterized statement, and disposes the connection,
 * command and reader before returning. No state is shared between calls and no call order is
 * required. Writes go through a per-entity parameter builder that converts enums, booleans and
 * nullable values for the database. Reads go through a mapper that rebuilds a model from the
 * current reader row, substituting the current UTC time or a fixed value when some nullable
 * columns come back NULL.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorraVio.Persistence.Repositories;
using NorraVio.Models;

namespace NorraVio.Repositories;

/// <summary>
/// Worksheet rows point at an artifact through artifact_id, and ownership by a user is found only
/// through that artifact row.
/// </summary>
public sealed class WorksheetRepository : RepositoryBase
{
    public WorksheetRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory) { }

    /// <summary>
    /// Insert and Update share AddWorksheetParameters, so a new column has to be added to both SQL
    /// strings and to the builder to stay in step.
    /// </summary>
    public void Insert(Worksheet entity)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "INSERT INTO worksheets (id, artifact_id, worksheet_mode, difficulty_level, estimated_duration_minutes, layout_template_id, contains_answer_key, contains_scoring, created_at, updated_at) VALUES ($id, $artifact_id, $worksheet_mode, $difficulty_level, $estimated_duration_minutes, $layout_template_id, $contains_answer_key, $contains_scoring, $created_at, $updated_at);";
        AddWorksheetParameters(command, entity);
        command.ExecuteNonQuery();
    }

    public void Update(Worksheet entity)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // created_at is left out of SET, so an update keeps the row's stored creation time even
        // though the builder binds $created_at along with everything else. If no row has this id,
        // nothing changes and the statement's affected-row count is discarded, so the caller gets
        // no signal.
        command.CommandText = "UPDATE worksheets SET artifact_id = $artifact_id, worksheet_mode = $worksheet_mode, difficulty_level = $difficulty_level, estimated_duration_minutes = $estimated_duration_minutes, layout_template_id = $layout_template_id, contains_answer_key = $contains_answer_key, contains_scoring = $contains_scoring, updated_at = $updated_at WHERE id = $id;";
        AddWorksheetParameters(command, entity);
        command.ExecuteNonQuery();
    }

    public Worksheet? GetById(string id)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // When no row matches, Read() returns false and the method returns null instead of
        // throwing.
        command.CommandText = "SELECT * FROM worksheets WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using SqliteDataReader reader = command.ExecuteReader();
        return reader.Read() ? MapWorksheet(reader) : null;
    }

    public Worksheet? GetByArtifact(string artifactId)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // There is no ORDER BY here. If an artifact had several worksheet rows, the one returned
        // is whichever SQLite yields first, and callers get at most one.
        command.CommandText = "SELECT * FROM worksheets WHERE artifact_id = $artifact_id LIMIT 1;";
        AddParameter(command, "$artifact_id", artifactId);
        using SqliteDataReader reader = command.ExecuteReader();
        return reader.Read() ? MapWorksheet(reader) : null;
    }

    public int CountByUser(string userProfileId, bool includeArchived = false)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // The inner join drops worksheets whose artifact row is missing. By default only artifacts
        // with is_archived = 0 are counted, and includeArchived = true removes that filter, so for
        // a user with 3 active and 2 archived worksheets the calls return 3 and 5.
        command.CommandText = includeArchived
            ? "SELECT COUNT(*) FROM worksheets w INNER JOIN artifacts a ON a.id = w.artifact_id WHERE a.user_profile_id = $user_profile_id;"
            : "SELECT COUNT(*) FROM worksheets w INNER JOIN artifacts a ON a.id = w.artifact_id WHERE a.user_profile_id = $user_profile_id AND a.is_archived = 0;";
        AddParameter(command, "$user_profile_id", userProfileId);
        // Microsoft.Data.Sqlite returns COUNT(*) as a 64-bit integer, and Convert.ToInt32 narrows
        // it, throwing OverflowException only past int.MaxValue.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    public void Delete(string id)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // Only the worksheet row is removed; the artifact it references stays in place.
        command.CommandText = "DELETE FROM worksheets WHERE id = $id;";
        AddParameter(command, "$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Parameter names must match the $placeholders in both the Insert and Update SQL. Enums,
    /// booleans and optional fields pass through DbValueConverters before binding, so the stored
    /// forms match what MapWorksheet reads back.
    /// </summary>
    private static void AddWorksheetParameters(SqliteCommand command, Worksheet entity)
    {
        AddStatic(command, "$id", entity.Id);
        AddStatic(command, "$artifact_id", entity.ArtifactId);
        AddStatic(command, "$worksheet_mode", DbValueConverters.EnumToDb(entity.WorksheetMode));
        AddStatic(command, "$difficulty_level", DbValueConverters.DbNullIfNull(entity.DifficultyLevel));
        AddStatic(command, "$estimated_duration_minutes", DbValueConverters.DbNullIfNull(entity.EstimatedDurationMinutes));
        AddStatic(command, "$layout_template_id", DbValueConverters.DbNullIfNull(entity.LayoutTemplateId));
        AddStatic(command, "$contains_answer_key", DbValueConverters.BoolToDb(entity.ContainsAnswerKey));
        AddStatic(command, "$contains_scoring", DbValueConverters.BoolToDb(entity.ContainsScoring));
        AddStatic(command, "$created_at", DbValueConverters.DbNullIfNull(entity.CreatedAt));
        AddStatic(command, "$updated_at", DbValueConverters.DbNullIfNull(entity.UpdatedAt));
    }

    /// <summary>
    /// Required columns are read with GetString, which throws if the stored value is NULL, while
    /// optional columns go through the StringFromDb and IntFromDb helpers. A NULL timestamp becomes
    /// DateTime.UtcNow at read time. Such a row therefore reports the moment it was loaded, and
    /// passing that entity to Update writes that moment into updated_at.
    /// </summary>
    private static Worksheet MapWorksheet(SqliteDataReader reader)
    {
        return new Worksheet
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            ArtifactId = reader.GetString(reader.GetOrdinal("artifact_id")),
            WorksheetMode = DbValueConverters.EnumFromDb(reader["worksheet_mode"], WorksheetMode.Practice),
            DifficultyLevel = DbValueConverters.StringFromDb(reader["difficulty_level"]),
            EstimatedDurationMinutes = DbValueConverters.IntFromDb(reader["estimated_duration_minutes"]),
            LayoutTemplateId = DbValueConverters.StringFromDb(reader["layout_template_id"]),
            ContainsAnswerKey = DbValueConverters.BoolFromDb(reader["contains_answer_key"]),
            ContainsScoring = DbValueConverters.BoolFromDb(reader["contains_scoring"]),
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
        };
    }

    /// <summary>
    /// A null value is swapped for DBNull.Value so the parameter is bound as SQL NULL rather than
    /// carrying a null .NET value.
    /// </summary>
    private static void AddStatic(SqliteCommand command, string name, object? value)
    {
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }
}

/// <summary>
/// A file row carries a storage location plus a relative path, an optional cached absolute path,
/// and an is_active flag. That flag lets a file drop out of the default listing without deleting
/// the row.
/// </summary>
public sealed class ArtifactFileRepository : RepositoryBase
{
    public ArtifactFileRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory) { }

    public void Insert(ArtifactFile entity)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // All sixteen columns come from AddArtifactFileParameters. version_number is stored
        // exactly as given and is not incremented here.
        command.CommandText = "INSERT INTO artifact_files (id, artifact_id, storage_location_id, folder_definition_id, file_role, file_name, relative_path, absolute_path_cached, file_format, mime_type, file_size_bytes, checksum, version_number, is_active, created_at, updated_at) VALUES ($id, $artifact_id, $storage_location_id, $folder_definition_id, $file_role, $file_name, $relative_path, $absolute_path_cached, $file_format, $mime_type, $file_size_bytes, $checksum, $version_number, $is_active, $created_at, $updated_at);";
        AddArtifactFileParameters(command, entity);
        command.ExecuteNonQuery();
    }

    public void Update(ArtifactFile entity)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // As with worksheets, created_at is absent from SET, so the original creation time
        // survives updates.
        command.CommandText = "UPDATE artifact_files SET artifact_id = $artifact_id, storage_location_id = $storage_location_id, folder_definition_id = $folder_definition_id, file_role = $file_role, file_name = $file_name, relative_path = $relative_path, absolute_path_cached = $absolute_path_cached, file_format = $file_format, mime_type = $mime_type, file_size_bytes = $file_size_bytes, checksum = $checksum, version_number = $version_number, is_active = $is_active, updated_at = $updated_at WHERE id = $id;";
        AddArtifactFileParameters(command, entity);
        command.ExecuteNonQuery();
    }

    public ArtifactFile? GetById(string id)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM artifact_files WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using SqliteDataReader reader = command.ExecuteReader();
        return reader.Read() ? MapArtifactFile(reader) : null;
    }

    /// <summary>
    /// onlyActive defaults to true, so only rows with is_active = 1 come back unless the caller
    /// passes false. Results are ordered oldest first by created_at.
    /// </summary>
    public List<ArtifactFile> GetByArtifact(string artifactId, bool onlyActive = true)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = onlyActive
            ? "SELECT * FROM artifact_files WHERE artifact_id = $artifact_id AND is_active = 1 ORDER BY created_at ASC;"
            : "SELECT * FROM artifact_files WHERE artifact_id = $artifact_id ORDER BY created_at ASC;";
        AddParameter(command, "$artifact_id", artifactId);
        using SqliteDataReader reader = command.ExecuteReader();
        // The list stays empty when the artifact has no matching files; the method never returns
        // null.
        List<ArtifactFile> output = new();
        while (reader.Read())
        {
            output.Add(MapArtifactFile(reader));
        }
        return output;
    }

    public ArtifactFile? GetByStorageAndRelativePath(string storageLocationId, string relativePath)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // The lookup uses the pair of storage location and relative path instead of the id.
        // is_active is not filtered, so an inactive row can be returned. Without ORDER BY, if
        // several rows share the pair, which one wins is not fixed by the query.
        command.CommandText = "SELECT * FROM artifact_files WHERE storage_location_id = $storage_location_id AND relative_path = $relative_path LIMIT 1;";
        AddParameter(command, "$storage_location_id", storageLocationId);
        AddParameter(command, "$relative_path", relativePath);
        using SqliteDataReader reader = command.ExecuteReader();
        return reader.Read() ? MapArtifactFile(reader) : null;
    }

    public void Delete(string id)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // Only the file record is removed; nothing here touches the file on disk or the artifact
        // row.
        command.CommandText = "DELETE FROM artifact_files WHERE id = $id;";
        AddParameter(command, "$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Only is_active and updated_at change, with updated_at stamped from the current UTC time, so
    /// a flag can be flipped without loading and rewriting the whole entity.
    /// </summary>
    public void SetActive(string id, bool isActive)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "UPDATE artifact_files SET is_active = $is_active, updated_at = $updated_at WHERE id = $id;";
        AddParameter(command, "$id", id);
        AddParameter(command, "$is_active", DbValueConverters.BoolToDb(isActive));
        // DateTime.UtcNow is never null, so this always binds a real timestamp.
        AddParameter(command, "$updated_at", DbValueConverters.DbNullIfNull(DateTime.UtcNow));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Non-optional strings such as file_name, relative_path and file_format are bound as they are.
    /// If one of them is null, AddStatic turns it into SQL NULL and any rejection comes from the
    /// table definition, not from this code.
    /// </summary>
    private static void AddArtifactFileParameters(SqliteCommand command, ArtifactFile entity)
    {
        AddStatic(command, "$id", entity.Id);
        AddStatic(command, "$artifact_id", entity.ArtifactId);
        AddStatic(command, "$storage_location_id", entity.StorageLocationId);
        AddStatic(command, "$folder_definition_id", entity.FolderDefinitionId);
        // FileRole is converted with EnumToDb so that MapArtifactFile's EnumFromDb can read the
        // same representation back.
        AddStatic(command, "$file_role", DbValueConverters.EnumToDb(entity.FileRole));
        AddStatic(command, "$file_name", entity.FileName);
        AddStatic(command, "$relative_path", entity.RelativePath);
        AddStatic(command, "$absolute_path_cached", DbValueConverters.DbNullIfNull(entity.AbsolutePathCached));
        AddStatic(command, "$file_format", entity.FileFormat);
        AddStatic(command, "$mime_type", DbValueConverters.DbNullIfNull(entity.MimeType));
        AddStatic(command, "$file_size_bytes", DbValueConverters.DbNullIfNull(entity.FileSizeBytes));
        AddStatic(command, "$checksum", DbValueConverters.DbNullIfNull(entity.Checksum));
        AddStatic(command, "$version_number", entity.VersionNumber);
        AddStatic(command, "$is_active", DbValueConverters.BoolToDb(entity.IsActive));
        AddStatic(command, "$created_at", DbValueConverters.DbNullIfNull(entity.CreatedAt));
        AddStatic(command, "$updated_at", DbValueConverters.DbNullIfNull(entity.UpdatedAt));
    }

    /// <summary>
    /// Required text columns use GetString and throw on NULL. A NULL version_number reads as 1, and
    /// missing timestamps fall back to the current UTC time as in MapWorksheet.
    /// </summary>
    private static ArtifactFile MapArtifactFile(SqliteDataReader reader)
    {
        return new ArtifactFile
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            ArtifactId = reader.GetString(reader.GetOrdinal("artifact_id")),
            StorageLocationId = reader.GetString(reader.GetOrdinal("storage_location_id")),
            FolderDefinitionId = reader.GetString(reader.GetOrdinal("folder_definition_id")),
            FileRole = DbValueConverters.EnumFromDb(reader["file_role"], ArtifactFileRole.PrimaryEditable),
            FileName = reader.GetString(reader.GetOrdinal("file_name")),
            RelativePath = reader.GetString(reader.GetOrdinal("relative_path")),
            AbsolutePathCached = DbValueConverters.StringFromDb(reader["absolute_path_cached"]),
            FileFormat = reader.GetString(reader.GetOrdinal("file_format")),
            MimeType = DbValueConverters.StringFromDb(reader["mime_type"]),
            FileSizeBytes = DbValueConverters.LongFromDb(reader["file_size_bytes"]),
            Checksum = DbValueConverters.StringFromDb(reader["checksum"]),
            VersionNumber = DbValueConverters.IntFromDb(reader["version_number"]) ?? 1,
            IsActive = DbValueConverters.BoolFromDb(reader["is_active"]),
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
        };
    }

    /// <summary>
    /// This is the same null-to-DBNull binding used in WorksheetRepository, kept private to this
    /// class.
    /// </summary>
    private static void AddStatic(SqliteCommand command, string name, object? value)
    {
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }
}

/// <summary>
/// A link records which source, by type and id, an artifact is tied to and in what role. There is
/// no Update method, so changing a link takes a Delete followed by an Insert.
/// </summary>
public sealed class ArtifactSourceLinkRepository : RepositoryBase
{
    public ArtifactSourceLinkRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory) { }

    public void Insert(ArtifactSourceLink entity)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // Parameters are bound through the base AddParameter directly, with the enums converted by
        // EnumToDb so lookups in GetBySource compare against the same stored form.
        command.CommandText = "INSERT INTO artifact_source_links (id, artifact_id, source_type, source_id, role, created_at) VALUES ($id, $artifact_id, $source_type, $source_id, $role, $created_at);";
        AddParameter(command, "$id", entity.Id);
        AddParameter(command, "$artifact_id", entity.ArtifactId);
        AddParameter(command, "$source_type", DbValueConverters.EnumToDb(entity.SourceType));
        AddParameter(command, "$source_id", entity.SourceId);
        AddParameter(command, "$role", DbValueConverters.EnumToDb(entity.Role));
        AddParameter(command, "$created_at", DbValueConverters.DbNullIfNull(entity.CreatedAt));
        command.ExecuteNonQuery();
    }

    public ArtifactSourceLink? GetById(string id)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM artifact_source_links WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using SqliteDataReader reader = command.ExecuteReader();
        // Returns null when no link has this id.
        return reader.Read() ? Map(reader) : null;
    }

    public List<ArtifactSourceLink> GetByArtifact(string artifactId)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // Links are returned oldest first. An artifact with no links yields an empty list.
        command.CommandText = "SELECT * FROM artifact_source_links WHERE artifact_id = $artifact_id ORDER BY created_at ASC;";
        AddParameter(command, "$artifact_id", artifactId);
        using SqliteDataReader reader = command.ExecuteReader();
        List<ArtifactSourceLink> output = new();
        while (reader.Read()) output.Add(Map(reader));
        return output;
    }

    public List<ArtifactSourceLink> GetBySource(ArtifactSourceType sourceType, string sourceId)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // This is a reverse lookup from one source to every link that references it. sourceType
        // goes through EnumToDb exactly as in Insert, otherwise the equality test on source_type
        // would never match.
        command.CommandText = "SELECT * FROM artifact_source_links WHERE source_type = $source_type AND source_id = $source_id ORDER BY created_at ASC;";
        AddParameter(command, "$source_type", DbValueConverters.EnumToDb(sourceType));
        AddParameter(command, "$source_id", sourceId);
        using SqliteDataReader reader = command.ExecuteReader();
        List<ArtifactSourceLink> output = new();
        while (reader.Read()) output.Add(Map(reader));
        return output;
    }

    public void Delete(string id)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "DELETE FROM artifact_source_links WHERE id = $id;";
        // This removes a single link by id and does nothing if the id is unknown.
        AddParameter(command, "$id", id);
        command.ExecuteNonQuery();
    }

    public void DeleteByArtifact(string artifactId)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // Every link for the artifact is removed in one statement, and an artifact with no links
        // is simply a no-op.
        command.CommandText = "DELETE FROM artifact_source_links WHERE artifact_id = $artifact_id;";
        AddParameter(command, "$artifact_id", artifactId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Links have no updated_at column. A NULL created_at reads back as the current UTC time, and
    /// source_type and role are decoded with EnumFromDb, given Material and Reference as its second
    /// argument.
    /// </summary>
    private static ArtifactSourceLink Map(SqliteDataReader reader)
    {
        return new ArtifactSourceLink
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            ArtifactId = reader.GetString(reader.GetOrdinal("artifact_id")),
            SourceType = DbValueConverters.EnumFromDb(reader["source_type"], ArtifactSourceType.Material),
            SourceId = reader.GetString(reader.GetOrdinal("source_id")),
            Role = DbValueConverters.EnumFromDb(reader["role"], ArtifactSourceRole.Reference),
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow
        };
    }
}
