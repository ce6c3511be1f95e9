using System;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Repositories;

public sealed class AppPreferencesRepository : RepositoryBase
{
    public AppPreferencesRepository(IDatabaseConnectionFactory connectionFactory)
        : base(connectionFactory)
    {
    }

    public AppPreferences Get()
    {
        using var connection = OpenConnection();
        EnsureSchema(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM app_preferences WHERE id = 1 LIMIT 1;";
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : new AppPreferences();
    }

    public void Save(AppPreferences preferences)
    {
        using var connection = OpenConnection();
        EnsureSchema(connection);
        preferences.UpdatedAt = DateTime.UtcNow;

        using var command = connection.CreateCommand();
        command.CommandText = @"INSERT INTO app_preferences
(id, preferred_language, preferred_theme, preferred_name, default_country_code, default_authority_region,
 default_institution_type, default_performance_level, default_lesson_length_minutes,
 auto_select_current_school_year, auto_select_current_term, preferred_school_year, preferred_term,
 reopen_last_workspace, open_files_into_workspace, persist_non_workspace_context,
 clear_workspace_on_exit, preferred_export_format, word_export_formatting_preset,
 word_export_body_font_size, word_export_heading_font_size, word_export_line_spacing,
 preferred_lesson_plan_detail_level, ai_provider, ai_base_url, ai_model_name,
 ai_temperature, ai_max_tokens_material, ai_max_tokens_worksheet, ai_max_tokens_lesson,
 ai_request_timeout_seconds, allow_only_eldenor_endpoints, local_http_api_supports_image_understanding,
 local_http_context_window, local_http_gpu_offload_layers, local_http_top_p, local_http_repeat_penalty, local_http_seed,
 ai_processing_mode,
 ai_connection_status, llama_cpp_settings_json, ai_pipeline_preferences_json,
 require_privacy_pass_for_api_student_ai, require_privacy_pass_for_controlled_local_runner_student_ai,
 updated_at)
VALUES
(1, $preferred_language, $preferred_theme, $preferred_name, $default_country_code, $default_authority_region,
 $default_institution_type, $default_performance_level, $default_lesson_length_minutes,
 $auto_select_current_school_year, $auto_select_current_term, $preferred_school_year, $preferred_term,
 $reopen_last_workspace, $open_files_into_workspace, $persist_non_workspace_context,
 $clear_workspace_on_exit, $preferred_export_format, $word_export_formatting_preset,
 $word_export_body_font_size, $word_export_heading_font_size, $word_export_line_spacing,
 $preferred_lesson_plan_detail_level, $ai_provider, $ai_base_url, $ai_model_name,
 $ai_temperature, $ai_max_tokens_material, $ai_max_tokens_worksheet, $ai_max_tokens_lesson,
 $ai_request_timeout_seconds, $allow_only_eldenor_endpoints, $local_http_api_supports_image_understanding,
 $local_http_context_window, $local_http_gpu_offload_layers, $local_http_top_p, $local_http_repeat_penalty, $local_http_seed,
 $ai_processing_mode,
 $ai_connection_status, $llama_cpp_settings_json, $ai_pipeline_preferences_json,
 $require_privacy_pass_for_api_student_ai, $require_privacy_pass_for_controlled_local_runner_student_ai,
 $updated_at)
ON CONFLICT(id) DO UPDATE SET
    preferred_language = excluded.preferred_language,
    preferred_theme = excluded.preferred_theme,
    preferred_name = excluded.preferred_name,
    default_country_code = excluded.default_country_code,
    default_authority_region = excluded.default_authority_region,
    default_institution_type = excluded.default_institution_type,
    default_performance_level = excluded.default_performance_level,
    default_lesson_length_minutes = excluded.default_lesson_length_minutes,
    auto_select_current_school_year = excluded.auto_select_current_school_year,
    auto_select_current_term = excluded.auto_select_current_term,
    preferred_school_year = excluded.preferred_school_year,
    preferred_term = excluded.preferred_term,
    reopen_last_workspace = excluded.reopen_last_workspace,
    open_files_into_workspace = excluded.open_files_into_workspace,
    persist_non_workspace_context = excluded.persist_non_workspace_context,
    clear_workspace_on_exit = excluded.clear_workspace_on_exit,
    preferred_export_format = excluded.preferred_export_format,
    word_export_formatting_preset = excluded.word_export_formatting_preset,
    word_export_body_font_size = excluded.word_export_body_font_size,
    word_export_heading_font_size = excluded.word_export_heading_font_size,
    word_export_line_spacing = excluded.word_export_line_spacing,
    preferred_lesson_plan_detail_level = excluded.preferred_lesson_plan_detail_level,
    ai_provider = excluded.ai_provider,
    ai_base_url = excluded.ai_base_url,
    ai_model_name = excluded.ai_model_name,
    ai_temperature = excluded.ai_temperature,
    ai_max_tokens_material = excluded.ai_max_tokens_material,
    ai_max_tokens_worksheet = excluded.ai_max_tokens_worksheet,
    ai_max_tokens_lesson = excluded.ai_max_tokens_lesson,
    ai_request_timeout_seconds = excluded.ai_request_timeout_seconds,
    allow_only_eldenor_endpoints = excluded.allow_only_eldenor_endpoints,
    local_http_api_supports_image_understanding = excluded.local_http_api_supports_image_understanding,
    local_http_context_window = excluded.local_http_context_window,
    local_http_gpu_offload_layers = excluded.local_http_gpu_offload_layers,
    local_http_top_p = excluded.local_http_top_p,
    local_http_repeat_penalty = excluded.local_http_repeat_penalty,
    local_http_seed = excluded.local_http_seed,
    ai_processing_mode = excluded.ai_processing_mode,
    ai_connection_status = excluded.ai_connection_status,
    llama_cpp_settings_json = excluded.llama_cpp_settings_json,
    ai_pipeline_preferences_json = excluded.ai_pipeline_preferences_json,
    require_privacy_pass_for_api_student_ai = excluded.require_privacy_pass_for_api_student_ai,
    require_privacy_pass_for_controlled_local_runner_student_ai = excluded.require_privacy_pass_for_controlled_local_runner_student_ai,
    updated_at = excluded.updated_at;";
        AddParameter(command, "$preferred_language", preferences.PreferredLanguage);
        AddParameter(command, "$preferred_theme", preferences.PreferredTheme);
        AddParameter(command, "$preferred_name", DbValueConverters.DbNullIfNull(preferences.PreferredName));
        AddParameter(command, "$default_country_code", DbValueConverters.DbNullIfNull(preferences.DefaultCountryCode));
        AddParameter(command, "$default_authority_region", DbValueConverters.DbNullIfNull(preferences.DefaultAuthorityRegion));
        AddParameter(command, "$default_institution_type", DbValueConverters.DbNullIfNull(preferences.DefaultInstitutionType));
        AddParameter(command, "$default_performance_level", DbValueConverters.DbNullIfNull(preferences.DefaultPerformanceLevel));
        AddParameter(command, "$default_lesson_length_minutes", preferences.DefaultLessonLengthMinutes);
        AddParameter(command, "$auto_select_current_school_year", DbValueConverters.BoolToDb(preferences.AutoSelectCurrentSchoolYear));
        AddParameter(command, "$auto_select_current_term", DbValueConverters.BoolToDb(preferences.AutoSelectCurrentTerm));
        AddParameter(command, "$preferred_school_year", DbValueConverters.DbNullIfNull(preferences.PreferredSchoolYear));
        AddParameter(command, "$preferred_term", DbValueConverters.DbNullIfNull(preferences.PreferredTerm));
        AddParameter(command, "$reopen_last_workspace", DbValueConverters.BoolToDb(preferences.ReopenLastWorkspace));
        AddParameter(command, "$open_files_into_workspace", DbValueConverters.BoolToDb(preferences.OpenFilesIntoWorkspace));
        AddParameter(command, "$persist_non_workspace_context", DbValueConverters.BoolToDb(preferences.PersistNonWorkspaceContext));
        AddParameter(command, "$clear_workspace_on_exit", DbValueConverters.BoolToDb(preferences.ClearWorkspaceOnExit));
        AddParameter(command, "$preferred_export_format", preferences.PreferredExportFormat);
        AddParameter(command, "$word_export_formatting_preset", NormalizeWordExportFormattingPreset(preferences.WordExportFormattingPreset));
        AddParameter(command, "$word_export_body_font_size", Clamp(preferences.WordExportBodyFontSize, 8, 18));
        AddParameter(command, "$word_export_heading_font_size", Clamp(preferences.WordExportHeadingFontSize, 10, 24));
        AddParameter(command, "$word_export_line_spacing", Clamp(preferences.WordExportLineSpacing, 1, 2));
        AddParameter(command, "$preferred_lesson_plan_detail_level", NormalizeLessonPlanDetailLevel(preferences.PreferredLessonPlanDetailLevel));
        AddParameter(command, "$ai_provider", DBNull.Value);
        AddParameter(command, "$ai_base_url", DBNull.Value);
        AddParameter(command, "$ai_model_name", DBNull.Value);
        AddParameter(command, "$ai_temperature", preferences.AiTemperature);
        AddParameter(command, "$ai_max_tokens_material", preferences.AiMaxTokensMaterial);
        AddParameter(command, "$ai_max_tokens_worksheet", preferences.AiMaxTokensWorksheet);
        AddParameter(command, "$ai_max_tokens_lesson", preferences.AiMaxTokensLesson);
        AddParameter(command, "$ai_request_timeout_seconds", preferences.AiRequestTimeoutSeconds);
        AddParameter(command, "$allow_only_eldenor_endpoints", DbValueConverters.BoolToDb(preferences.AllowOnlyEldeNorEndpoints));
        AddParameter(command, "$local_http_api_supports_image_understanding", DBNull.Value);
        AddParameter(command, "$local_http_context_window", DBNull.Value);
        AddParameter(command, "$local_http_gpu_offload_layers", DBNull.Value);
        AddParameter(command, "$local_http_top_p", DBNull.Value);
        AddParameter(command, "$local_http_repeat_penalty", DBNull.Value);
        AddParameter(command, "$local_http_seed", DBNull.Value);
        AddParameter(command, "$ai_processing_mode", DBNull.Value);
        AddParameter(command, "$ai_connection_status", DBNull.Value);
        AddParameter(command, "$llama_cpp_settings_json", DBNull.Value);
        AddParameter(command, "$ai_pipeline_preferences_json", DBNull.Value);
        AddParameter(command, "$require_privacy_pass_for_api_student_ai", DbValueConverters.BoolToDb(true));
        AddParameter(command, "$require_privacy_pass_for_controlled_local_runner_student_ai", DbValueConverters.BoolToDb(true));
        AddParameter(command, "$updated_at", DbValueConverters.DateTimeToDb(preferences.UpdatedAt));
        command.ExecuteNonQuery();
    }

    public string GetDatabasePath()
    {
        using var connection = OpenConnection();
        return connection.DataSource;
    }

    private static AppPreferences Map(SqliteDataReader reader)
    {
        return new AppPreferences
        {
            PreferredLanguage = ReadString(reader, "preferred_language", "System"),
            PreferredTheme = ReadString(reader, "preferred_theme", "System"),
            PreferredName = ReadNullableString(reader, "preferred_name"),
            DefaultCountryCode = ReadNullableString(reader, "default_country_code"),
            DefaultAuthorityRegion = ReadNullableString(reader, "default_authority_region"),
            DefaultInstitutionType = ReadNullableString(reader, "default_institution_type"),
            DefaultPerformanceLevel = ReadNullableString(reader, "default_performance_level"),
            DefaultLessonLengthMinutes = ReadInt(reader, "default_lesson_length_minutes", 45),
            AutoSelectCurrentSchoolYear = ReadBool(reader, "auto_select_current_school_year", true),
            AutoSelectCurrentTerm = ReadBool(reader, "auto_select_current_term", true),
            PreferredSchoolYear = ReadNullableString(reader, "preferred_school_year"),
            PreferredTerm = ReadNullableString(reader, "preferred_term"),
            ReopenLastWorkspace = ReadBool(reader, "reopen_last_workspace", true),
            OpenFilesIntoWorkspace = ReadBool(reader, "open_files_into_workspace", true),
            PersistNonWorkspaceContext = ReadBool(reader, "persist_non_workspace_context", true),
            ClearWorkspaceOnExit = ReadBool(reader, "clear_workspace_on_exit", true),
            PreferredExportFormat = ReadString(reader, "preferred_export_format", "Clipboard"),
            WordExportFormattingPreset = NormalizeWordExportFormattingPreset(ReadString(reader, "word_export_formatting_preset", "Standard (Arial)")),
            WordExportBodyFontSize = Clamp(ReadDouble(reader, "word_export_body_font_size", 11), 8, 18),
            WordExportHeadingFontSize = Clamp(ReadDouble(reader, "word_export_heading_font_size", 14), 10, 24),
            WordExportLineSpacing = Clamp(ReadDouble(reader, "word_export_line_spacing", 1.15), 1, 2),
            PreferredLessonPlanDetailLevel = NormalizeLessonPlanDetailLevel(ReadString(reader, "preferred_lesson_plan_detail_level", "Short")),
            AiProvider = "LM Studio",
            AiBaseUrl = "http://127.0.0.1:1234/v1",
            AiModelName = string.Empty,
            AiTemperature = ReadDouble(reader, "ai_temperature", 0.7),
            AiMaxTokensMaterial = ReadInt(reader, "ai_max_tokens_material", ReadInt(reader, "ai_max_tokens", 4096)),
            AiMaxTokensWorksheet = ReadInt(reader, "ai_max_tokens_worksheet", 4096),
            AiMaxTokensLesson = ReadInt(reader, "ai_max_tokens_lesson", 4096),
            AiRequestTimeoutSeconds = ReadInt(reader, "ai_request_timeout_seconds", 120),
            AllowOnlyEldeNorEndpoints = ReadBool(reader, "allow_only_eldenor_endpoints", true),
            LocalHttpApiSupportsImageUnderstanding = false,
            LocalHttpContextWindow = 8192,
            LocalHttpGpuOffloadLayers = -1,
            LocalHttpTopP = 0.95,
            LocalHttpRepeatPenalty = 0.0,
            LocalHttpSeed = -1,
            AiProcessingMode = "LocalHttpApi",
            AiConnectionStatus = "Unknown",
            LlamaCppSettings = new LlamaCppSettings(),
            AiPipelinePreferences = new AiPipelinePreferences(),
            RequirePrivacyPassForApiStudentAi = true,
            RequirePrivacyPassForControlledLocalRunnerStudentAi = true,
            UpdatedAt = DbValueConverters.DateTimeFromDb(ReadValue(reader, "updated_at")) ?? DateTime.UtcNow
        };
    }

    private static void EnsureSchema(SqliteConnection connection)
    {
        Execute(
            connection,
            @"CREATE TABLE IF NOT EXISTS app_preferences (
    id INTEGER PRIMARY KEY CHECK(id = 1),
    preferred_language TEXT,
    preferred_theme TEXT,
    preferred_name TEXT,
    default_country_code TEXT,
    default_authority_region TEXT,
    default_institution_type TEXT,
    default_performance_level TEXT,
    default_lesson_length_minutes INTEGER,
    auto_select_current_school_year INTEGER,
    auto_select_current_term INTEGER,
    preferred_school_year TEXT,
    preferred_term TEXT,
    reopen_last_workspace INTEGER,
    open_files_into_workspace INTEGER,
    persist_non_workspace_context INTEGER,
    clear_workspace_on_exit INTEGER,
    preferred_export_format TEXT,
    word_export_formatting_preset TEXT,
    word_export_body_font_size REAL,
    word_export_heading_font_size REAL,
    word_export_line_spacing REAL,
    preferred_lesson_plan_detail_level TEXT,
    ai_provider TEXT,
    ai_base_url TEXT,
    ai_model_name TEXT,
    ai_temperature REAL,
    ai_max_tokens INTEGER,
    ai_max_tokens_material INTEGER,
    ai_max_tokens_worksheet INTEGER,
    ai_max_tokens_lesson INTEGER,
    ai_request_timeout_seconds INTEGER,
    allow_only_eldenor_endpoints INTEGER,
    local_http_api_supports_image_understanding INTEGER,
    local_http_context_window INTEGER,
    local_http_gpu_offload_layers INTEGER,
    local_http_top_p REAL,
    local_http_repeat_penalty REAL,
    local_http_seed INTEGER,
    ai_processing_mode TEXT,
    ai_connection_status TEXT,
    llama_cpp_settings_json TEXT,
    ai_pipeline_preferences_json TEXT,
    require_privacy_pass_for_api_student_ai INTEGER,
    require_privacy_pass_for_controlled_local_runner_student_ai INTEGER,
    updated_at TEXT
);");
        EnsureColumn(connection, "app_preferences", "preferred_language", "TEXT");
        EnsureColumn(connection, "app_preferences", "preferred_theme", "TEXT");
        EnsureColumn(connection, "app_preferences", "preferred_name", "TEXT");
        EnsureColumn(connection, "app_preferences", "default_country_code", "TEXT");
        EnsureColumn(connection, "app_preferences", "default_authority_region", "TEXT");
        EnsureColumn(connection, "app_preferences", "default_institution_type", "TEXT");
        EnsureColumn(connection, "app_preferences", "default_performance_level", "TEXT");
        EnsureColumn(connection, "app_preferences", "default_lesson_length_minutes", "INTEGER");
        EnsureColumn(connection, "app_preferences", "auto_select_current_school_year", "INTEGER");
        EnsureColumn(connection, "app_preferences", "auto_select_current_term", "INTEGER");
        EnsureColumn(connection, "app_preferences", "preferred_school_year", "TEXT");
        EnsureColumn(connection, "app_preferences", "preferred_term", "TEXT");
        EnsureColumn(connection, "app_preferences", "reopen_last_workspace", "INTEGER");
        EnsureColumn(connection, "app_preferences", "open_files_into_workspace", "INTEGER");
        EnsureColumn(connection, "app_preferences", "persist_non_workspace_context", "INTEGER");
        EnsureColumn(connection, "app_preferences", "clear_workspace_on_exit", "INTEGER");
        EnsureColumn(connection, "app_preferences", "preferred_export_format", "TEXT");
        EnsureColumn(connection, "app_preferences", "word_export_formatting_preset", "TEXT");
        EnsureColumn(connection, "app_preferences", "word_export_body_font_size", "REAL");
        EnsureColumn(connection, "app_preferences", "word_export_heading_font_size", "REAL");
        EnsureColumn(connection, "app_preferences", "word_export_line_spacing", "REAL");
        EnsureColumn(connection, "app_preferences", "preferred_lesson_plan_detail_level", "TEXT");
        EnsureColumn(connection, "app_preferences", "ai_provider", "TEXT");
        EnsureColumn(connection, "app_preferences", "ai_base_url", "TEXT");
        EnsureColumn(connection, "app_preferences", "ai_model_name", "TEXT");
        EnsureColumn(connection, "app_preferences", "ai_temperature", "REAL");
        EnsureColumn(connection, "app_preferences", "ai_max_tokens", "INTEGER");
        EnsureColumn(connection, "app_preferences", "ai_max_tokens_material", "INTEGER");
        EnsureColumn(connection, "app_preferences", "ai_max_tokens_worksheet", "INTEGER");
        EnsureColumn(connection, "app_preferences", "ai_max_tokens_lesson", "INTEGER");
        EnsureColumn(connection, "app_preferences", "ai_request_timeout_seconds", "INTEGER");
        EnsureColumn(connection, "app_preferences", "allow_only_eldenor_endpoints", "INTEGER");
        EnsureColumn(connection, "app_preferences", "local_http_api_supports_image_understanding", "INTEGER");
        EnsureColumn(connection, "app_preferences", "local_http_context_window", "INTEGER");
        EnsureColumn(connection, "app_preferences", "local_http_gpu_offload_layers", "INTEGER");
        EnsureColumn(connection, "app_preferences", "local_http_top_p", "REAL");
        EnsureColumn(connection, "app_preferences", "local_http_repeat_penalty", "REAL");
        EnsureColumn(connection, "app_preferences", "local_http_seed", "INTEGER");
        EnsureColumn(connection, "app_preferences", "ai_processing_mode", "TEXT");
        EnsureColumn(connection, "app_preferences", "ai_connection_status", "TEXT");
        EnsureColumn(connection, "app_preferences", "llama_cpp_settings_json", "TEXT");
        EnsureColumn(connection, "app_preferences", "ai_pipeline_preferences_json", "TEXT");
        EnsureColumn(connection, "app_preferences", "require_privacy_pass_for_api_student_ai", "INTEGER");
        EnsureColumn(connection, "app_preferences", "require_privacy_pass_for_controlled_local_runner_student_ai", "INTEGER");
        EnsureColumn(connection, "app_preferences", "updated_at", "TEXT");
        NeutralizeLegacyMachineAiValues(connection);
    }

    private static void NeutralizeLegacyMachineAiValues(SqliteConnection connection)
    {
        Execute(
            connection,
            @"UPDATE app_preferences SET
    ai_provider = NULL,
    ai_base_url = NULL,
    ai_model_name = NULL,
    local_http_api_supports_image_understanding = NULL,
    local_http_context_window = NULL,
    local_http_gpu_offload_layers = NULL,
    local_http_top_p = NULL,
    local_http_repeat_penalty = NULL,
    local_http_seed = NULL,
    ai_processing_mode = NULL,
    ai_connection_status = NULL,
    llama_cpp_settings_json = NULL,
    ai_pipeline_preferences_json = NULL
WHERE id = 1;");
    }

    private static string NormalizeAiProcessingMode(string? mode)
    {
        if (string.Equals(mode, "ControlledLocalRunner", StringComparison.OrdinalIgnoreCase))
        {
            return "ControlledLocalRunner";
        }

        if (string.Equals(mode, "ControlledLlamaCppServer", StringComparison.OrdinalIgnoreCase))
        {
            return "ControlledLlamaCppServer";
        }

        if (string.Equals(mode, "SoldeRenCloudService", StringComparison.OrdinalIgnoreCase))
        {
            return "SoldeRenCloudService";
        }

        if (string.Equals(mode, "PrivateApi", StringComparison.OrdinalIgnoreCase))
        {
            return "PrivateApi";
        }

        return "LocalHttpApi";
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    private static string SerializeLlamaCppSettings(LlamaCppSettings? settings)
    {
        return JsonSerializer.Serialize((settings ?? new LlamaCppSettings()).Normalize(), JsonOptions);
    }

    private static LlamaCppSettings DeserializeLlamaCppSettings(string? settingsJson)
    {
        if (string.IsNullOrWhiteSpace(settingsJson))
        {
            return new LlamaCppSettings();
        }

        try
        {
            return (JsonSerializer.Deserialize<LlamaCppSettings>(settingsJson, JsonOptions) ?? new LlamaCppSettings()).Normalize();
        }
        catch (JsonException)
        {
            return new LlamaCppSettings();
        }
    }

    private static string SerializeAiPipelinePreferences(AiPipelinePreferences? preferences)
    {
        return JsonSerializer.Serialize((preferences ?? new AiPipelinePreferences()).Normalize(), JsonOptions);
    }

    private static AiPipelinePreferences DeserializeAiPipelinePreferences(string? preferencesJson)
    {
        if (string.IsNullOrWhiteSpace(preferencesJson))
        {
            return new AiPipelinePreferences();
        }

        try
        {
            return (JsonSerializer.Deserialize<AiPipelinePreferences>(preferencesJson, JsonOptions) ?? new AiPipelinePreferences()).Normalize();
        }
        catch (JsonException)
        {
            return new AiPipelinePreferences();
        }
    }

    private static string NormalizeWordExportFormattingPreset(string? preset)
    {
        if (string.Equals(preset, "Classic (Times New Roman)", StringComparison.OrdinalIgnoreCase))
        {
            return "Classic (Times New Roman)";
        }

        if (string.Equals(preset, "Modern (Segoe UI)", StringComparison.OrdinalIgnoreCase))
        {
            return "Modern (Segoe UI)";
        }

        if (string.Equals(preset, "Fun (Comic Sans MS)", StringComparison.OrdinalIgnoreCase))
        {
            return "Fun (Comic Sans MS)";
        }

        return "Standard (Arial)";
    }

    private static string NormalizeLessonPlanDetailLevel(string? level)
    {
        if (string.Equals(level, "StructureOnly", StringComparison.OrdinalIgnoreCase)
            || string.Equals(level, "Structure only", StringComparison.OrdinalIgnoreCase))
        {
            return "StructureOnly";
        }

        if (string.Equals(level, "Detailed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(level, "Detailed Lesson Plan", StringComparison.OrdinalIgnoreCase))
        {
            return "Detailed";
        }

        return "Short";
    }

    private static string NormalizeAiConnectionStatus(string? status)
    {
        return status?.Trim() switch
        {
            "Connected" => "Connected",
            "Offline" => "Offline",
            "Local-only" => "Local-only",
            _ => "Unknown"
        };
    }

    private static void EnsureColumn(SqliteConnection connection, string tableName, string columnName, string columnDefinition)
    {
        using var pragmaCommand = connection.CreateCommand();
        pragmaCommand.CommandText = $"PRAGMA table_info({tableName});";
        using var reader = pragmaCommand.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        Execute(connection, $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnDefinition};");
    }

    private static void Execute(SqliteConnection connection, string commandText)
    {
        using var command = connection.CreateCommand();
        command.CommandText = commandText;
        command.ExecuteNonQuery();
    }

    private static object? ReadValue(SqliteDataReader reader, string columnName)
    {
        for (var i = 0; i < reader.FieldCount; i++)
        {
            if (string.Equals(reader.GetName(i), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return reader.GetValue(i);
            }
        }

        return null;
    }

    private static string? ReadNullableString(SqliteDataReader reader, string columnName)
    {
        return DbValueConverters.StringFromDb(ReadValue(reader, columnName));
    }

    private static string ReadString(SqliteDataReader reader, string columnName, string fallback)
    {
        return ReadNullableString(reader, columnName) ?? fallback;
    }

    private static int ReadInt(SqliteDataReader reader, string columnName, int fallback)
    {
        return DbValueConverters.IntFromDb(ReadValue(reader, columnName)) ?? fallback;
    }

    private static double ReadDouble(SqliteDataReader reader, string columnName, double fallback)
    {
        var value = ReadValue(reader, columnName);
        if (value is null or DBNull)
        {
            return fallback;
        }

        try
        {
            return Convert.ToDouble(value);
        }
        catch (FormatException)
        {
            return fallback;
        }
        catch (InvalidCastException)
        {
            return fallback;
        }
    }

    private static double Clamp(double value, double min, double max)
    {
        if (double.IsNaN(value))
        {
            return min;
        }

        return Math.Min(max, Math.Max(min, value));
    }

    private static bool ReadBool(SqliteDataReader reader, string columnName, bool fallback)
    {
        var value = ReadValue(reader, columnName);
        return value is null or DBNull ? fallback : DbValueConverters.BoolFromDb(value);
    }
}
