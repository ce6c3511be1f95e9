/*
 * Stores and reads privacy pass reports in the SQLite table privacy_pass_reports. Each public
 * method opens its own connection from the base class, builds a parameterized command, and
 * disposes both before returning. Insert binds every report property through AddReportParameters.
 * The three readers share Map, which turns one row into a report, and ReadAll, which collects rows
 * in the order the SQL gives them. Map replaces missing text columns with fallbacks, so most
 * string properties come back non-null.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Models.Privacy;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Repositories;

public sealed class PrivacyPassReportRepository : RepositoryBase
{
    public PrivacyPassReportRepository(IDatabaseConnectionFactory connectionFactory)
        : base(connectionFactory)
    {
    }

    /// <summary>
    /// Writes one new row with no conflict clause. The column list, the VALUES list and the
    /// parameters added in AddReportParameters must name the same columns: Microsoft.Data.Sqlite
    /// rejects a command at execution when a placeholder has no parameter.
    /// </summary>
    public void Insert(PrivacyPassReport report)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            @"INSERT INTO privacy_pass_reports
(id, source_context_item_id, evaluation_id, success, contains_student_data,
 contains_sensitive_support_data, detected_item_count, redaction_categories,
 warnings, status_message, input_content_hash, filtered_content_hash,
 redaction_context_hash, engine_version, rule_set_version, category_counts_json, manual_edits_hash,
 completed_at_utc, created_at)
VALUES
($id, $source_context_item_id, $evaluation_id, $success, $contains_student_data,
 $contains_sensitive_support_data, $detected_item_count, $redaction_categories,
 $warnings, $status_message, $input_content_hash, $filtered_content_hash,
 $redaction_context_hash, $engine_version, $rule_set_version, $category_counts_json, $manual_edits_hash,
 $completed_at_utc, $created_at);";
        AddReportParameters(command, report);
        // Runs at once on this connection, with no explicit transaction around it.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps the first matching row, or returns null when no row has this id.
    /// </summary>
    public PrivacyPassReport? GetById(string id)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM privacy_pass_reports WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using SqliteDataReader reader = command.ExecuteReader();
        // Read() returns false on an empty result, which gives the null return instead of calling
        // Map.
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// Returns every report for one context item, newest created_at first; an id with no rows gives
    /// an empty list.
    /// </summary>
    public IReadOnlyList<PrivacyPassReport> GetBySourceContextItemId(string contextItemId)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            "SELECT * FROM privacy_pass_reports WHERE source_context_item_id = $context_item_id ORDER BY created_at DESC;";
        AddParameter(command, "$context_item_id", contextItemId);
        return ReadAll(command);
    }

    /// <summary>
    /// Same as GetBySourceContextItemId but filtered on evaluation_id; newest first, empty list
    /// when nothing matches.
    /// </summary>
    public IReadOnlyList<PrivacyPassReport> GetByEvaluationId(string evaluationId)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            "SELECT * FROM privacy_pass_reports WHERE evaluation_id = $evaluation_id ORDER BY created_at DESC;";
        AddParameter(command, "$evaluation_id", evaluationId);
        return ReadAll(command);
    }

    /// <summary>
    /// The caller's connection stays open here because its using scope outlives this call; the
    /// reader is disposed before the finished list is returned.
    /// </summary>
    private static IReadOnlyList<PrivacyPassReport> ReadAll(SqliteCommand command)
    {
        using SqliteDataReader reader = command.ExecuteReader();
        List<PrivacyPassReport> reports = new();
        while (reader.Read())
        {
            reports.Add(Map(reader));
        }

        return reports;
    }

    /// <summary>
    /// Only id is read with GetString, so a row with a null id throws here. Every other column goes
    /// through the converters with a fallback: a null category_counts_json gives "{}", a null
    /// completed_at_utc gives default(DateTime), and a null created_at gives the current UTC time
    /// at read time, so that value can differ from one read to the next.
    /// </summary>
    private static PrivacyPassReport Map(SqliteDataReader reader)
    {
        return new PrivacyPassReport
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            SourceContextItemId = ReadString(reader, "source_context_item_id") ?? string.Empty,
            EvaluationId = ReadString(reader, "evaluation_id"),
            Success = ReadBool(reader, "success"),
            ContainsStudentData = ReadBool(reader, "contains_student_data"),
            ContainsSensitiveSupportData = ReadBool(reader, "contains_sensitive_support_data"),
            DetectedItemCount = DbValueConverters.IntFromDb(reader["detected_item_count"]) ?? 0,
            RedactionCategories = ReadString(reader, "redaction_categories") ?? string.Empty,
            Warnings = ReadString(reader, "warnings") ?? string.Empty,
            StatusMessage = ReadString(reader, "status_message") ?? string.Empty,
            InputContentHash = ReadString(reader, "input_content_hash") ?? string.Empty,
            FilteredContentHash = ReadString(reader, "filtered_content_hash") ?? string.Empty,
            RedactionContextHash = ReadString(reader, "redaction_context_hash") ?? string.Empty,
            EngineVersion = ReadString(reader, "engine_version") ?? string.Empty,
            RuleSetVersion = ReadString(reader, "rule_set_version") ?? string.Empty,
            CategoryCountsJson = ReadString(reader, "category_counts_json") ?? "{}",
            ManualEditsHash = ReadString(reader, "manual_edits_hash") ?? string.Empty,
            CompletedAtUtc = DbValueConverters.DateTimeFromDb(reader["completed_at_utc"]) ?? default,
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow
        };
    }

    /// <summary>
    /// Id, SourceContextItemId and DetectedItemCount are bound directly, booleans go through
    /// BoolToDb, and every other value goes through DbNullIfNull. Each name must match a
    /// placeholder in Insert's SQL.
    /// </summary>
    private static void AddReportParameters(SqliteCommand command, PrivacyPassReport report)
    {
        AddParameter(command, "$id", report.Id);
        AddParameter(command, "$source_context_item_id", report.SourceContextItemId);
        AddParameter(command, "$evaluation_id", DbValueConverters.DbNullIfNull(report.EvaluationId));
        AddParameter(command, "$success", DbValueConverters.BoolToDb(report.Success));
        AddParameter(command, "$contains_student_data", DbValueConverters.BoolToDb(report.ContainsStudentData));
        AddParameter(command, "$contains_sensitive_support_data", DbValueConverters.BoolToDb(report.ContainsSensitiveSupportData));
        AddParameter(command, "$detected_item_count", report.DetectedItemCount);
        AddParameter(command, "$redaction_categories", DbValueConverters.DbNullIfNull(report.RedactionCategories));
        AddParameter(command, "$warnings", DbValueConverters.DbNullIfNull(report.Warnings));
        AddParameter(command, "$status_message", DbValueConverters.DbNullIfNull(report.StatusMessage));
        AddParameter(command, "$input_content_hash", DbValueConverters.DbNullIfNull(report.InputContentHash));
        AddParameter(command, "$filtered_content_hash", DbValueConverters.DbNullIfNull(report.FilteredContentHash));
        AddParameter(command, "$redaction_context_hash", DbValueConverters.DbNullIfNull(report.RedactionContextHash));
        AddParameter(command, "$engine_version", DbValueConverters.DbNullIfNull(report.EngineVersion));
        AddParameter(command, "$rule_set_version", DbValueConverters.DbNullIfNull(report.RuleSetVersion));
        AddParameter(command, "$category_counts_json", DbValueConverters.DbNullIfNull(report.CategoryCountsJson));
        AddParameter(command, "$manual_edits_hash", DbValueConverters.DbNullIfNull(report.ManualEditsHash));
        AddParameter(command, "$completed_at_utc", DbValueConverters.DbNullIfNull(report.CompletedAtUtc));
        AddParameter(command, "$created_at", DbValueConverters.DbNullIfNull(report.CreatedAt));
    }

    /// <summary>
    /// Reads a column by name and passes it to StringFromDb, so a column name that is not in the
    /// result set throws.
    /// </summary>
    private static string? ReadString(SqliteDataReader reader, string columnName)
    {
        return DbValueConverters.StringFromDb(reader[columnName]);
    }

    /// <summary>
    /// Reads a column by name and passes it to BoolFromDb, which gives the success and contains
    /// flags used in Map.
    /// </summary>
    private static bool ReadBool(SqliteDataReader reader, string columnName)
    {
        return DbValueConverters.BoolFromDb(reader[columnName]);
    }
}
