/*
 * Persists user profiles and reads storage locations and folder definitions from SQLite. Each
 * method opens and disposes its own connection and runs one parameterized statement. The two
 * profile lookups and the storage location queries share a private Map per class, so
 * column-to-property mapping lives in one place for each table. Optional columns are converted on
 * write and read by DbValueConverters, and the LicenseTier and StorageType enums go through its
 * enum helpers. When a stored time reads back as null, DateTime.UtcNow takes its place. Writes
 * report no error when they affect zero rows.
 */
using NorraVio.Persistence.Repositories;
using NorraVio.Models;

namespace NorraVio.Repositories;

/// <summary>
/// Writes and reads rows of user_profiles, including the last-used subject, classroom, sequence and
/// lesson ids.
/// </summary>
public sealed class UserProfileRepository : RepositoryBase
{
    public UserProfileRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory)
    {
    }

    /// <summary>
    /// Adds a new profile with all thirteen columns. Display name and UI language are bound as
    /// given; every other optional value goes through DbNullIfNull.
    /// </summary>
    public void Insert(UserProfile entity)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"INSERT INTO user_profiles (id, display_name, ui_language, country_code, region_code, license_tier, default_subject_id, last_subject_id, last_classroom_id, last_sequence_id, last_lesson_id, created_at, updated_at) VALUES ($id, $display_name, $ui_language, $country_code, $region_code, $license_tier, $default_subject_id, $last_subject_id, $last_classroom_id, $last_sequence_id, $last_lesson_id, $created_at, $updated_at);";
        AddParameter(command, "$id", entity.Id);
        AddParameter(command, "$display_name", entity.DisplayName);
        AddParameter(command, "$ui_language", entity.UiLanguage);
        AddParameter(command, "$country_code", DbValueConverters.DbNullIfNull(entity.CountryCode));
        AddParameter(command, "$region_code", DbValueConverters.DbNullIfNull(entity.RegionCode));
        // The enum goes through EnumToDb so that writing and reading use the same converter pair;
        // Map reads it back with EnumFromDb.
        AddParameter(command, "$license_tier", DbValueConverters.EnumToDb<LicenseTier>(entity.LicenseTier));
        AddParameter(command, "$default_subject_id", DbValueConverters.DbNullIfNull(entity.DefaultSubjectId));
        AddParameter(command, "$last_subject_id", DbValueConverters.DbNullIfNull(entity.LastSubjectId));
        AddParameter(command, "$last_classroom_id", DbValueConverters.DbNullIfNull(entity.LastClassroomId));
        AddParameter(command, "$last_sequence_id", DbValueConverters.DbNullIfNull(entity.LastSequenceId));
        AddParameter(command, "$last_lesson_id", DbValueConverters.DbNullIfNull(entity.LastLessonId));
        AddParameter(command, "$created_at", DbValueConverters.DbNullIfNull(entity.CreatedAt));
        AddParameter(command, "$updated_at", DbValueConverters.DbNullIfNull(entity.UpdatedAt));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Overwrites every mutable column of the row whose id matches. created_at is not in the SET
    /// list, so the creation time is kept. The caller must set UpdatedAt, because the value it
    /// passes is what gets stored. An unknown id changes zero rows and the count from
    /// ExecuteNonQuery is ignored.
    /// </summary>
    public void Update(UserProfile entity)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"UPDATE user_profiles SET display_name = $display_name, ui_language = $ui_language, country_code = $country_code, region_code = $region_code, license_tier = $license_tier, default_subject_id = $default_subject_id, last_subject_id = $last_subject_id, last_classroom_id = $last_classroom_id, last_sequence_id = $last_sequence_id, last_lesson_id = $last_lesson_id, updated_at = $updated_at WHERE id = $id;";
        // $created_at is not bound here because the statement never references it.
        AddParameter(command, "$id", entity.Id);
        AddParameter(command, "$display_name", entity.DisplayName);
        AddParameter(command, "$ui_language", entity.UiLanguage);
        AddParameter(command, "$country_code", DbValueConverters.DbNullIfNull(entity.CountryCode));
        AddParameter(command, "$region_code", DbValueConverters.DbNullIfNull(entity.RegionCode));
        AddParameter(command, "$license_tier", DbValueConverters.EnumToDb<LicenseTier>(entity.LicenseTier));
        AddParameter(command, "$default_subject_id", DbValueConverters.DbNullIfNull(entity.DefaultSubjectId));
        AddParameter(command, "$last_subject_id", DbValueConverters.DbNullIfNull(entity.LastSubjectId));
        AddParameter(command, "$last_classroom_id", DbValueConverters.DbNullIfNull(entity.LastClassroomId));
        AddParameter(command, "$last_sequence_id", DbValueConverters.DbNullIfNull(entity.LastSequenceId));
        AddParameter(command, "$last_lesson_id", DbValueConverters.DbNullIfNull(entity.LastLessonId));
        AddParameter(command, "$updated_at", DbValueConverters.DbNullIfNull(entity.UpdatedAt));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Looks up one profile by primary key; null when no row matches.
    /// </summary>
    public UserProfile? GetById(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM user_profiles WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// Returns the oldest profile by created_at, or null when the table is empty; nothing here
    /// decides which row wins when several rows have the same created_at.
    /// </summary>
    public UserProfile? GetFirst()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM user_profiles ORDER BY created_at ASC LIMIT 1;";
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// Shared row-to-model mapping for both lookups. Id, display name and UI language use GetString
    /// as required columns. LicenseTier.Free is passed to EnumFromDb together with the raw value.
    /// Missing timestamps become the read-time UTC clock.
    /// </summary>
    private static UserProfile Map(Microsoft.Data.Sqlite.SqliteDataReader reader) => new()
    {
        Id = reader.GetString(reader.GetOrdinal("id")),
        DisplayName = reader.GetString(reader.GetOrdinal("display_name")),
        UiLanguage = reader.GetString(reader.GetOrdinal("ui_language")),
        CountryCode = DbValueConverters.StringFromDb(reader["country_code"]),
        RegionCode = DbValueConverters.StringFromDb(reader["region_code"]),
        LicenseTier = DbValueConverters.EnumFromDb(reader["license_tier"], LicenseTier.Free),
        DefaultSubjectId = DbValueConverters.StringFromDb(reader["default_subject_id"]),
        LastSubjectId = DbValueConverters.StringFromDb(reader["last_subject_id"]),
        LastClassroomId = DbValueConverters.StringFromDb(reader["last_classroom_id"]),
        LastSequenceId = DbValueConverters.StringFromDb(reader["last_sequence_id"]),
        LastLessonId = DbValueConverters.StringFromDb(reader["last_lesson_id"]),
        CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
        UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
    };
}

/// <summary>
/// Read-only access to a user's storage locations.
/// </summary>
public sealed class StorageLocationRepository : RepositoryBase
{
    public StorageLocationRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory)
    {
    }

    public StorageLocation? GetById(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM storage_locations WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    public List<StorageLocation> GetByUser(string userProfileId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Sorts on is_default descending, so rows with the higher stored flag come first, and
        // within each group the oldest come first by created_at. An unknown user gives an empty
        // list.
        command.CommandText = "SELECT * FROM storage_locations WHERE user_profile_id = $user_profile_id ORDER BY is_default DESC, created_at ASC;";
        AddParameter(command, "$user_profile_id", userProfileId);
        using var reader = command.ExecuteReader();
        var items = new List<StorageLocation>();
        while (reader.Read()) items.Add(Map(reader));
        return items;
    }

    /// <summary>
    /// StorageType.DefaultDocuments is passed to EnumFromDb along with the raw column, and
    /// is_default is read through BoolFromDb instead of a typed getter.
    /// </summary>
    private static StorageLocation Map(Microsoft.Data.Sqlite.SqliteDataReader reader) => new()
    {
        Id = reader.GetString(reader.GetOrdinal("id")),
        UserProfileId = reader.GetString(reader.GetOrdinal("user_profile_id")),
        Label = reader.GetString(reader.GetOrdinal("label")),
        BasePath = reader.GetString(reader.GetOrdinal("base_path")),
        StorageType = DbValueConverters.EnumFromDb(reader["storage_type"], StorageType.DefaultDocuments),
        IsDefault = DbValueConverters.BoolFromDb(reader["is_default"]),
        CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
        UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
    };
}

public sealed class FolderDefinitionRepository : RepositoryBase
{
    public FolderDefinitionRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory)
    {
    }

    /// <summary>
    /// Loads every folder definition, sorted by folder_key so the order stays the same between
    /// calls. All name and path columns are read with GetString as required values; only the
    /// timestamps have a fallback.
    /// </summary>
    public List<FolderDefinition> GetAll()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM folder_definitions ORDER BY folder_key ASC;";
        using var reader = command.ExecuteReader();
        var items = new List<FolderDefinition>();
        while (reader.Read())
        {
            items.Add(new FolderDefinition
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                FolderKey = reader.GetString(reader.GetOrdinal("folder_key")),
                DefaultEnglishName = reader.GetString(reader.GetOrdinal("default_english_name")),
                LocalizedName = reader.GetString(reader.GetOrdinal("localized_name")),
                RelativePathTemplate = reader.GetString(reader.GetOrdinal("relative_path_template")),
                CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
                UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
            });
        }

        return items;
    }
}
