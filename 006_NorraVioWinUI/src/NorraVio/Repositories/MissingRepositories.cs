/*
 * Loads and, for subjects, stores the app's SQLite records for user settings, licences, subjects,
 * modules, per-user module access, curriculum profiles and teacher style profiles. Each repository
 * takes a connection factory through RepositoryBase. Every method opens its own connection with
 * OpenConnection, binds values as named parameters instead of splicing them into SQL, and maps
 * each row into a model object. The using declarations dispose the reader, command and connection
 * when the method returns, so no connection or open reader outlives a call. Nullable columns pass
 * through DbValueConverters, while columns read with GetString are treated as required.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Repositories;

/// <summary>
/// Reads the single settings row that belongs to one user profile.
/// </summary>
public sealed class AppSettingsRepository(IDatabaseConnectionFactory connectionFactory) : RepositoryBase(connectionFactory)
{
    public AppSettings? GetByUser(string userProfileId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // LIMIT 1 with no ORDER BY means that if several rows share a user id, whichever row
        // SQLite returns first is used.
        command.CommandText = "SELECT * FROM app_settings WHERE user_profile_id = $user_profile_id LIMIT 1;";
        AddParameter(command, "$user_profile_id", userProfileId);
        using var reader = command.ExecuteReader();
        // A user without a settings row gets null rather than a default AppSettings object, so
        // callers must handle the absent case themselves.
        if (!reader.Read()) return null;

        // GetOrdinal throws if a named column is absent from the result, so these names must match
        // the table. If created_at is NULL, CreatedAt becomes the moment of reading; for example,
        // a row loaded at 10:00 UTC reports 10:00 UTC, and a later load reports a different time.
        return new AppSettings
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            UserProfileId = reader.GetString(reader.GetOrdinal("user_profile_id")),
            Theme = reader.GetString(reader.GetOrdinal("theme")),
            AssistantEnabled = DbValueConverters.BoolFromDb(reader["assistant_enabled"]),
            AssistantTooltipsEnabled = DbValueConverters.BoolFromDb(reader["assistant_tooltips_enabled"]),
            OfflineOnly = DbValueConverters.BoolFromDb(reader["offline_only"]),
            AutoSaveEnabled = DbValueConverters.BoolFromDb(reader["auto_save_enabled"]),
            DefaultExportFormat = reader.GetString(reader.GetOrdinal("default_export_format")),
            DefaultTextModel = DbValueConverters.StringFromDb(reader["default_text_model"]),
            DefaultImageModel = DbValueConverters.StringFromDb(reader["default_image_model"]),
            DefaultTtsModel = DbValueConverters.StringFromDb(reader["default_tts_model"]),
            PerformanceMode = reader.GetString(reader.GetOrdinal("performance_mode")),
            StorageLocationId = DbValueConverters.StringFromDb(reader["storage_location_id"]),
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
        };
    }
}

/// <summary>
/// Reads the licence record for one user profile.
/// </summary>
public sealed class LicenseInfoRepository(IDatabaseConnectionFactory connectionFactory) : RepositoryBase(connectionFactory)
{
    /// <summary>
    /// Returns null when the user has no licence row, otherwise the first matching row.
    /// </summary>
    public LicenseInfo? GetByUser(string userProfileId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM license_info WHERE user_profile_id = $user_profile_id LIMIT 1;";
        AddParameter(command, "$user_profile_id", userProfileId);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;

        // ActivatedAt, ValidUntil and UpdateUntil stay null when their columns are NULL; only
        // CreatedAt and UpdatedAt fall back to the current UTC time.
        return new LicenseInfo
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            UserProfileId = reader.GetString(reader.GetOrdinal("user_profile_id")),
            LicenseType = reader.GetString(reader.GetOrdinal("license_type")),
            LicenseKeyHash = DbValueConverters.StringFromDb(reader["license_key_hash"]),
            ActivatedAt = DbValueConverters.DateTimeFromDb(reader["activated_at"]),
            ValidUntil = DbValueConverters.DateTimeFromDb(reader["valid_until"]),
            UpdateUntil = DbValueConverters.DateTimeFromDb(reader["update_until"]),
            IsActive = DbValueConverters.BoolFromDb(reader["is_active"]),
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
        };
    }
}

/// <summary>
/// Stores and queries subject rows, and is the only repository here that writes.
/// </summary>
public sealed class SubjectRepository(IDatabaseConnectionFactory connectionFactory) : RepositoryBase(connectionFactory)
{
    /// <summary>
    /// Inserts one new row. The $-named placeholders must match the names bound in
    /// AddSubjectParameters one for one; a placeholder left unbound makes ExecuteNonQuery throw.
    /// </summary>
    public void Insert(Subject entity)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO subjects (id, code, display_name, localized_name, subject_group, module_key, is_active, created_at, updated_at)
VALUES ($id, $code, $display_name, $localized_name, $subject_group, $module_key, $is_active, $created_at, $updated_at);
""";
        AddSubjectParameters(command, entity);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Looks up a subject by primary key and returns null when no row has that id.
    /// </summary>
    public Subject? GetById(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM subjects WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// Finds a subject whose display name, localized name or code equals the text, ignoring case.
    /// For example, "MATH" matches a row whose code is "math". SQLite's built-in lower() folds only
    /// ASCII letters, so accented capitals are not matched against their lowercase forms.
    /// </summary>
    public Subject? GetByDisplayNameOrCode(string text)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT * FROM subjects
WHERE lower(display_name) = lower($text) OR lower(localized_name) = lower($text) OR lower(code) = lower($text)
LIMIT 1;
""";
        // The same $text parameter is used three times in the query, so one binding serves all
        // three comparisons.
        AddParameter(command, "$text", text);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// With the default onlyActive = true, only rows whose is_active is stored as 1 are returned.
    /// Passing false returns every row. Both queries sort by display_name, and an empty table gives
    /// an empty list.
    /// </summary>
    public List<Subject> GetAll(bool onlyActive = true)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = onlyActive ? "SELECT * FROM subjects WHERE is_active = 1 ORDER BY display_name ASC;" : "SELECT * FROM subjects ORDER BY display_name ASC;";
        using var reader = command.ExecuteReader();
        var list = new List<Subject>();
        while (reader.Read()) list.Add(Map(reader));
        return list;
    }

    /// <summary>
    /// Counts every subject, whether active or not. SQLite returns COUNT(*) as a 64-bit integer,
    /// which Convert.ToInt32 narrows to int.
    /// </summary>
    public int Count()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM subjects;";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Shared row mapper for GetById, GetByDisplayNameOrCode and GetAll. It expects the full set of
    /// columns that SELECT * returns from subjects.
    /// </summary>
    private static Subject Map(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(reader.GetOrdinal("id")),
        Code = reader.GetString(reader.GetOrdinal("code")),
        DisplayName = reader.GetString(reader.GetOrdinal("display_name")),
        LocalizedName = reader.GetString(reader.GetOrdinal("localized_name")),
        SubjectGroup = reader.GetString(reader.GetOrdinal("subject_group")),
        ModuleKey = DbValueConverters.StringFromDb(reader["module_key"]),
        IsActive = DbValueConverters.BoolFromDb(reader["is_active"]),
        CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
        UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
    };

    /// <summary>
    /// Binds every column of the insert. Optional values go through DbNullIfNull, and the boolean
    /// goes through BoolToDb, so is_active is stored in the same form that GetAll's "is_active = 1"
    /// filter reads.
    /// </summary>
    private static void AddSubjectParameters(SqliteCommand command, Subject entity)
    {
        AddStatic(command, "$id", entity.Id);
        AddStatic(command, "$code", entity.Code);
        AddStatic(command, "$display_name", entity.DisplayName);
        AddStatic(command, "$localized_name", entity.LocalizedName);
        AddStatic(command, "$subject_group", entity.SubjectGroup);
        AddStatic(command, "$module_key", DbValueConverters.DbNullIfNull(entity.ModuleKey));
        AddStatic(command, "$is_active", DbValueConverters.BoolToDb(entity.IsActive));
        AddStatic(command, "$created_at", DbValueConverters.DbNullIfNull(entity.CreatedAt));
        AddStatic(command, "$updated_at", DbValueConverters.DbNullIfNull(entity.UpdatedAt));
    }

    /// <summary>
    /// Turns a C# null into DBNull.Value. Microsoft.Data.Sqlite does not accept a parameter whose
    /// value is a plain null at execution time, so this conversion is needed for the value to be
    /// stored as SQL NULL.
    /// </summary>
    private static void AddStatic(SqliteCommand command, string name, object? value)
    {
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }
}

/// <summary>
/// Lists module definitions, optionally only the active ones.
/// </summary>
public sealed class ModuleRepository(IDatabaseConnectionFactory connectionFactory) : RepositoryBase(connectionFactory)
{
    public List<Module> GetAll(bool onlyActive = true)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The same active filter and display-name ordering as SubjectRepository.GetAll.
        command.CommandText = onlyActive ? "SELECT * FROM modules WHERE is_active = 1 ORDER BY display_name ASC;" : "SELECT * FROM modules ORDER BY display_name ASC;";
        using var reader = command.ExecuteReader();
        var list = new List<Module>();
        while (reader.Read())
        {
            // ModuleType.Subject is passed to EnumFromDb as the fallback for module_type.
            list.Add(new Module
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                ModuleKey = reader.GetString(reader.GetOrdinal("module_key")),
                DisplayName = reader.GetString(reader.GetOrdinal("display_name")),
                LocalizedName = reader.GetString(reader.GetOrdinal("localized_name")),
                ModuleType = DbValueConverters.EnumFromDb<ModuleType>(reader["module_type"], ModuleType.Subject),
                Description = DbValueConverters.StringFromDb(reader["description"]),
                IsActive = DbValueConverters.BoolFromDb(reader["is_active"]),
                CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
                UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
            });
        }
        return list;
    }
}

/// <summary>
/// Lists the module access entries of one user profile.
/// </summary>
public sealed class UserModuleAccessRepository(IDatabaseConnectionFactory connectionFactory) : RepositoryBase(connectionFactory)
{
    public List<UserModuleAccess> GetByUser(string userProfileId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Newest activations come first. A user with no entries gets an empty list, not null.
        command.CommandText = "SELECT * FROM user_module_access WHERE user_profile_id = $user_profile_id ORDER BY activated_at DESC;";
        AddParameter(command, "$user_profile_id", userProfileId);
        using var reader = command.ExecuteReader();
        var list = new List<UserModuleAccess>();
        while (reader.Read())
        {
            // UserModuleAccessType.Included is passed as the fallback for access_type. ExpiresAt
            // stays null when expires_at is NULL, while a NULL activated_at is replaced by the
            // current UTC time.
            list.Add(new UserModuleAccess
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                UserProfileId = reader.GetString(reader.GetOrdinal("user_profile_id")),
                ModuleId = reader.GetString(reader.GetOrdinal("module_id")),
                AccessType = DbValueConverters.EnumFromDb<UserModuleAccessType>(reader["access_type"], UserModuleAccessType.Included),
                ActivatedAt = DbValueConverters.DateTimeFromDb(reader["activated_at"]) ?? DateTime.UtcNow,
                ExpiresAt = DbValueConverters.DateTimeFromDb(reader["expires_at"]),
                CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
                UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
            });
        }
        return list;
    }
}

/// <summary>
/// Reads a single curriculum profile by its id.
/// </summary>
public sealed class CurriculumProfileRepository(IDatabaseConnectionFactory connectionFactory) : RepositoryBase(connectionFactory)
{
    public CurriculumProfile? GetById(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM curriculum_profiles WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using var reader = command.ExecuteReader();
        // Returns null when no profile has this id.
        if (!reader.Read()) return null;
        // Only id, subject_id, title and source_type are read as required strings. The other text
        // columns may be NULL and then map to null properties.
        return new CurriculumProfile
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            SubjectId = reader.GetString(reader.GetOrdinal("subject_id")),
            CountryCode = DbValueConverters.StringFromDb(reader["country_code"]),
            RegionCode = DbValueConverters.StringFromDb(reader["region_code"]),
            SchoolType = DbValueConverters.StringFromDb(reader["school_type"]),
            GradeLevel = DbValueConverters.StringFromDb(reader["grade_level"]),
            Title = reader.GetString(reader.GetOrdinal("title")),
            VersionLabel = DbValueConverters.StringFromDb(reader["version_label"]),
            SourceType = reader.GetString(reader.GetOrdinal("source_type")),
            SourceReference = DbValueConverters.StringFromDb(reader["source_reference"]),
            ContentText = DbValueConverters.StringFromDb(reader["content_text"]),
            MetadataJson = DbValueConverters.StringFromDb(reader["metadata_json"]),
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
        };
    }
}

/// <summary>
/// Reads a single teacher style profile by its id.
/// </summary>
public sealed class TeacherStyleProfileRepository(IDatabaseConnectionFactory connectionFactory) : RepositoryBase(connectionFactory)
{
    public TeacherStyleProfile? GetById(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM teacher_style_profiles WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using var reader = command.ExecuteReader();
        // Returns null when no profile has this id.
        if (!reader.Read()) return null;
        // Only id, user_profile_id and title are read as required. All preference fields and the
        // notes may be NULL and map to null properties.
        return new TeacherStyleProfile
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            UserProfileId = reader.GetString(reader.GetOrdinal("user_profile_id")),
            Title = reader.GetString(reader.GetOrdinal("title")),
            TonePreferences = DbValueConverters.StringFromDb(reader["tone_preferences"]),
            DifficultyPreferences = DbValueConverters.StringFromDb(reader["difficulty_preferences"]),
            LayoutPreferences = DbValueConverters.StringFromDb(reader["layout_preferences"]),
            LanguagePreferences = DbValueConverters.StringFromDb(reader["language_preferences"]),
            DidacticPreferences = DbValueConverters.StringFromDb(reader["didactic_preferences"]),
            AssessmentPreferences = DbValueConverters.StringFromDb(reader["assessment_preferences"]),
            Notes = DbValueConverters.StringFromDb(reader["notes"]),
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
        };
    }
}
