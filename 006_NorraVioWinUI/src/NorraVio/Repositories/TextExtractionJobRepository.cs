/*
 * Stores text extraction jobs in the text_extraction_jobs table of a SQLite database. Each public
 * method opens its own connection through the base class, runs one command and disposes both
 * before returning, so no call shares a connection or transaction with another. Insert and Update
 * bind the same parameter set through AddJobParameters, and every read turns rows into jobs
 * through Map, which fills defaults for missing values. List queries return jobs newest first by
 * created_at.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Models.TextExtraction;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Repositories;

public sealed class TextExtractionJobRepository : RepositoryBase
{
    public TextExtractionJobRepository(IDatabaseConnectionFactory connectionFactory)
        : base(connectionFactory)
    {
    }

    /// <summary>
    /// Adds a new row with the job's Id exactly as given; no key is generated here, so the caller
    /// must supply it.
    /// </summary>
    public void Insert(TextExtractionJob job)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
        INSERT INTO text_extraction_jobs
        (id, source_kind, source_reference_id, evaluation_id, student_work_item_id,
         status, provider, file_name, mime_type, error_message, warnings,
         created_at, started_at, completed_at)
        VALUES
        ($id, $source_kind, $source_reference_id, $evaluation_id, $student_work_item_id,
         $status, $provider, $file_name, $mime_type, $error_message, $warnings,
         $created_at, $started_at, $completed_at);
        """;
        AddJobParameters(command, job);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Overwrites every column of the row whose id matches job.Id, created_at included. The
    /// affected-row count from ExecuteNonQuery is ignored, so an id with no row changes nothing and
    /// raises no error.
    /// </summary>
    public void Update(TextExtractionJob job)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
        UPDATE text_extraction_jobs SET
            source_kind = $source_kind,
            source_reference_id = $source_reference_id,
            evaluation_id = $evaluation_id,
            student_work_item_id = $student_work_item_id,
            status = $status,
            provider = $provider,
            file_name = $file_name,
            mime_type = $mime_type,
            error_message = $error_message,
            warnings = $warnings,
            created_at = $created_at,
            started_at = $started_at,
            completed_at = $completed_at
        WHERE id = $id;
        """;
        AddJobParameters(command, job);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when no row has this id; LIMIT 1 stops the read at the first match.
    /// </summary>
    public TextExtractionJob? GetById(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM text_extraction_jobs WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// A row must match both source_kind and source_reference_id to be returned; ReadAll builds the
    /// list.
    /// </summary>
    public IReadOnlyList<TextExtractionJob> GetBySource(string sourceKind, string sourceReferenceId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
        SELECT * FROM text_extraction_jobs
        WHERE source_kind = $source_kind AND source_reference_id = $source_reference_id
        ORDER BY created_at DESC;
        """;
        AddParameter(command, "$source_kind", sourceKind);
        AddParameter(command, "$source_reference_id", sourceReferenceId);
        return ReadAll(command);
    }

    public IReadOnlyList<TextExtractionJob> GetByStudentWorkItemId(string studentWorkItemId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM text_extraction_jobs WHERE student_work_item_id = $student_work_item_id ORDER BY created_at DESC;";
        AddParameter(command, "$student_work_item_id", studentWorkItemId);
        return ReadAll(command);
    }

    public IReadOnlyList<TextExtractionJob> GetByEvaluationId(string evaluationId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM text_extraction_jobs WHERE evaluation_id = $evaluation_id ORDER BY created_at DESC;";
        AddParameter(command, "$evaluation_id", evaluationId);
        return ReadAll(command);
    }

    /// <summary>
    /// Reads every row into a list before returning, so the result no longer needs the caller's
    /// connection, which is disposed when that method exits. An empty result set gives an empty
    /// list, not null.
    /// </summary>
    private static IReadOnlyList<TextExtractionJob> ReadAll(SqliteCommand command)
    {
        using var reader = command.ExecuteReader();
        var list = new List<TextExtractionJob>();
        while (reader.Read())
        {
            list.Add(Map(reader));
        }

        return list;
    }

    /// <summary>
    /// Builds a job from the current row. id is read with GetString and is treated as required; the
    /// other columns go through ReadString and may be null. Missing source fields become empty
    /// strings, status becomes NotStarted and provider becomes Placeholder. A missing created_at
    /// becomes the current UTC time at the moment of reading, so such a row shows a different
    /// creation time on each read.
    /// </summary>
    private static TextExtractionJob Map(SqliteDataReader reader)
    {
        return new TextExtractionJob
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            SourceKind = ReadString(reader, "source_kind") ?? string.Empty,
            SourceReferenceId = ReadString(reader, "source_reference_id") ?? string.Empty,
            EvaluationId = ReadString(reader, "evaluation_id"),
            StudentWorkItemId = ReadString(reader, "student_work_item_id"),
            Status = ReadString(reader, "status") ?? "NotStarted",
            Provider = ReadString(reader, "provider") ?? "Placeholder",
            FileName = ReadString(reader, "file_name"),
            MimeType = ReadString(reader, "mime_type"),
            ErrorMessage = ReadString(reader, "error_message"),
            Warnings = ReadString(reader, "warnings"),
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            StartedAt = DbValueConverters.DateTimeFromDb(reader["started_at"]),
            CompletedAt = DbValueConverters.DateTimeFromDb(reader["completed_at"])
        };
    }

    /// <summary>
    /// Binds the parameter names that the INSERT and UPDATE statements share. Id, the source
    /// fields, status and provider are bound directly, while the nullable text fields and all three
    /// timestamps go through DbNullIfNull.
    /// </summary>
    private static void AddJobParameters(SqliteCommand command, TextExtractionJob job)
    {
        AddParameter(command, "$id", job.Id);
        AddParameter(command, "$source_kind", job.SourceKind);
        AddParameter(command, "$source_reference_id", job.SourceReferenceId);
        AddParameter(command, "$evaluation_id", DbValueConverters.DbNullIfNull(job.EvaluationId));
        AddParameter(command, "$student_work_item_id", DbValueConverters.DbNullIfNull(job.StudentWorkItemId));
        AddParameter(command, "$status", job.Status);
        AddParameter(command, "$provider", job.Provider);
        AddParameter(command, "$file_name", DbValueConverters.DbNullIfNull(job.FileName));
        AddParameter(command, "$mime_type", DbValueConverters.DbNullIfNull(job.MimeType));
        AddParameter(command, "$error_message", DbValueConverters.DbNullIfNull(job.ErrorMessage));
        AddParameter(command, "$warnings", DbValueConverters.DbNullIfNull(job.Warnings));
        AddParameter(command, "$created_at", DbValueConverters.DbNullIfNull(job.CreatedAt));
        AddParameter(command, "$started_at", DbValueConverters.DbNullIfNull(job.StartedAt));
        AddParameter(command, "$completed_at", DbValueConverters.DbNullIfNull(job.CompletedAt));
    }

    /// <summary>
    /// Looks the column up by name and converts it with DbValueConverters.StringFromDb, returning
    /// null wherever that converter does.
    /// </summary>
    private static string? ReadString(SqliteDataReader reader, string columnName)
    {
        return DbValueConverters.StringFromDb(reader[columnName]);
    }
}
