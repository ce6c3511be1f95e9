/*
 * Stores and reads one text-extraction record per context item in the SQLite table
 * context_item_data. Each public method opens its own connection through the base class. Upsert
 * and GetByContextItemId first run EnsureSchema, which adds the transcript_text column when an
 * existing table lacks it, so the statements that follow can name that column. Parameters are
 * bound by name, and SQL NULL and C# null are converted both ways through DbValueConverters.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Persistence.Repositories;
using NorraVio.WinUI.Models;

namespace NorraVio.Repositories;

public sealed class ContextItemDataRepository : RepositoryBase
{
    public ContextItemDataRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory)
    {
    }

    /// <summary>
    /// Inserts a row, or when a row with the same context_item_id already exists, overwrites its
    /// content fields and updated_at. id and created_at are left out of the SET list, so a second
    /// upsert for the same item keeps the first row's id and created_at. ON
    /// CONFLICT(context_item_id) needs a unique constraint or index on that column.
    /// </summary>
    public void Upsert(ContextItemData data)
    {
        using var connection = OpenConnection();
        EnsureSchema(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO context_item_data (id, context_item_id, extracted_text, transcript_text, extracted_preview, summary, content_kind, token_estimate, created_at, updated_at)
            VALUES ($id, $context_item_id, $extracted_text, $transcript_text, $extracted_preview, $summary, $content_kind, $token_estimate, $created_at, $updated_at)
            ON CONFLICT(context_item_id) DO UPDATE SET
                extracted_text = excluded.extracted_text,
                transcript_text = excluded.transcript_text,
                extracted_preview = excluded.extracted_preview,
                summary = excluded.summary,
                content_kind = excluded.content_kind,
                token_estimate = excluded.token_estimate,
                updated_at = excluded.updated_at;
            """;
        AddContextItemDataParameters(command, data);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the first row for the item, or null when there is none.
    /// </summary>
    public ContextItemData? GetByContextItemId(string contextItemId)
    {
        using var connection = OpenConnection();
        EnsureSchema(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM context_item_data WHERE context_item_id = $context_item_id LIMIT 1;";
        AddParameter(command, "$context_item_id", contextItemId);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// Skips EnsureSchema, since this statement names only context_item_id.
    /// </summary>
    public void DeleteByContextItemId(string contextItemId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM context_item_data WHERE context_item_id = $context_item_id;";
        AddParameter(command, "$context_item_id", contextItemId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Turns the reader's current row into a ContextItemData. Nullable text columns come back as
    /// null, a NULL token_estimate becomes 0, and a NULL timestamp becomes the current UTC time.
    /// </summary>
    private static ContextItemData Map(SqliteDataReader reader)
    {
        // Read once, so two NULL timestamps in a row get the same value.
        var now = DateTime.UtcNow;
        return new ContextItemData
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            ContextItemId = reader.GetString(reader.GetOrdinal("context_item_id")),
            ExtractedText = DbValueConverters.StringFromDb(reader["extracted_text"]),
            TranscriptText = DbValueConverters.StringFromDb(reader["transcript_text"]),
            ExtractedPreview = DbValueConverters.StringFromDb(reader["extracted_preview"]),
            Summary = DbValueConverters.StringFromDb(reader["summary"]),
            ContentKind = reader.GetString(reader.GetOrdinal("content_kind")),
            TokenEstimate = DbValueConverters.IntFromDb(reader["token_estimate"]) ?? 0,
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? now,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? now
        };
    }

    /// <summary>
    /// Binds every placeholder used by Upsert. Each name here must match one in the SQL text.
    /// </summary>
    private static void AddContextItemDataParameters(SqliteCommand command, ContextItemData data)
    {
        AddStatic(command, "$id", data.Id);
        AddStatic(command, "$context_item_id", data.ContextItemId);
        AddStatic(command, "$extracted_text", DbValueConverters.DbNullIfNull(data.ExtractedText));
        AddStatic(command, "$transcript_text", DbValueConverters.DbNullIfNull(data.TranscriptText));
        AddStatic(command, "$extracted_preview", DbValueConverters.DbNullIfNull(data.ExtractedPreview));
        AddStatic(command, "$summary", DbValueConverters.DbNullIfNull(data.Summary));
        AddStatic(command, "$content_kind", data.ContentKind);
        AddStatic(command, "$token_estimate", data.TokenEstimate);
        AddStatic(command, "$created_at", DbValueConverters.DbNullIfNull(data.CreatedAt));
        AddStatic(command, "$updated_at", DbValueConverters.DbNullIfNull(data.UpdatedAt));
    }

    /// <summary>
    /// Turns a C# null into DBNull.Value so the parameter is sent as SQL NULL.
    /// </summary>
    private static void AddStatic(SqliteCommand command, string name, object? value)
    {
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }

    /// <summary>
    /// Adds transcript_text when the table has no such column. This lets a table made without it
    /// work with the statements above.
    /// </summary>
    private static void EnsureSchema(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        // Returns one row per column, with the column name at index 1.
        command.CommandText = "PRAGMA table_info(context_item_data);";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The match ignores case because SQLite column names are case-insensitive.
            if (string.Equals(reader.GetString(1), "transcript_text", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        using var alter = connection.CreateCommand();
        alter.CommandText = "ALTER TABLE context_item_data ADD COLUMN transcript_text TEXT NULL;";
        alter.ExecuteNonQuery();
    }
}
