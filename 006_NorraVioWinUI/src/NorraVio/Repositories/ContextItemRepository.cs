/*
 * Stores context items and their extracted content in SQLite, keeping an exclusion list of removed
 * ids so later inserts and upserts for those ids are skipped. Each method that touches the
 * database opens its own connection from the base class and runs EnsureSchema first, which creates
 * the exclusion table and adds two columns when they are missing. Writes bind every item field
 * through AddContextItemParameters, and enums are stored as their names. Reads either select plain
 * rows or left-join the data table, and Map copies the joined content onto each item when those
 * columns are present.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorraVio.Persistence.Repositories;
using NorraVio.WinUI.Models;

namespace NorraVio.Repositories;

/// <summary>
/// Each public call opens its own connection. The only multi-statement atomicity comes from the
/// explicit transactions in UpsertAggregate and RemoveFromContext.
/// </summary>
public sealed class ContextItemRepository : RepositoryBase
{
    public ContextItemRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory) { }

    /// <summary>
    /// Returns silently when the id is on the exclusion list. Otherwise INSERT OR REPLACE writes
    /// the row whether or not the id already exists. On a conflict SQLite deletes the old row and
    /// inserts a new one, rather than updating it in place.
    /// </summary>
    public void Insert(ContextItem item)
    {
        using SqliteConnection connection = OpenConnection();
        EnsureSchema(connection);
        // The check runs on the same connection but outside any transaction, before the write.
        if (IsExcluded(connection, item.Id)) return;
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "INSERT OR REPLACE INTO context_items (id, display_name, scope_kind, scope_id, rubric_key, source_kind, availability_state, processing_state, use_mode, file_path, mime_type, token_estimate, summary, description_line1, description_line2, processing_message, metadata_json, created_at, updated_at, processed_at) VALUES ($id, $display_name, $scope_kind, $scope_id, $rubric_key, $source_kind, $availability_state, $processing_state, $use_mode, $file_path, $mime_type, $token_estimate, $summary, $description_line1, $description_line2, $processing_message, $metadata_json, $created_at, $updated_at, $processed_at);";
        AddContextItemParameters(command, item);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes the item row and, when data is given, its content row inside one transaction, so both
    /// land or neither does. An excluded id writes nothing. The content row is keyed by
    /// data.ContextItemId exactly as supplied; nothing here compares it with item.Id.
    /// </summary>
    public void UpsertAggregate(ContextItem item, ContextItemData? data)
    {
        using SqliteConnection connection = OpenConnection();
        EnsureSchema(connection);
        using SqliteTransaction transaction = connection.BeginTransaction();
        // The check is passed the transaction because this command runs on a connection that
        // already has an open transaction.
        if (IsExcluded(connection, item.Id, transaction))
        {
            // Leaving without Commit lets the using dispose the transaction, which rolls it back;
            // nothing has been written at this point.
            return;
        }
        using (SqliteCommand command = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite throws if a command on a connection with an active transaction
            // is not given that transaction.
            command.Transaction = transaction;
            // ON CONFLICT(id) DO UPDATE rewrites every column of the existing row in place instead
            // of deleting and re-inserting it, as INSERT OR REPLACE does in Insert.
            command.CommandText = "INSERT INTO context_items (id, display_name, scope_kind, scope_id, rubric_key, source_kind, availability_state, processing_state, use_mode, file_path, mime_type, token_estimate, summary, description_line1, description_line2, processing_message, metadata_json, created_at, updated_at, processed_at) VALUES ($id, $display_name, $scope_kind, $scope_id, $rubric_key, $source_kind, $availability_state, $processing_state, $use_mode, $file_path, $mime_type, $token_estimate, $summary, $description_line1, $description_line2, $processing_message, $metadata_json, $created_at, $updated_at, $processed_at) ON CONFLICT(id) DO UPDATE SET display_name=excluded.display_name, scope_kind=excluded.scope_kind, scope_id=excluded.scope_id, rubric_key=excluded.rubric_key, source_kind=excluded.source_kind, availability_state=excluded.availability_state, processing_state=excluded.processing_state, use_mode=excluded.use_mode, file_path=excluded.file_path, mime_type=excluded.mime_type, token_estimate=excluded.token_estimate, summary=excluded.summary, description_line1=excluded.description_line1, description_line2=excluded.description_line2, processing_message=excluded.processing_message, metadata_json=excluded.metadata_json, created_at=excluded.created_at, updated_at=excluded.updated_at, processed_at=excluded.processed_at;";
            AddContextItemParameters(command, item);
            command.ExecuteNonQuery();
        }
        if (data is not null)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // On a conflict with an existing content row for the same item, its id and created_at
            // are kept and only the content fields and updated_at change. The data_-prefixed
            // parameter names match the placeholders in this statement.
            command.CommandText = "INSERT INTO context_item_data (id, context_item_id, extracted_text, transcript_text, extracted_preview, summary, content_kind, token_estimate, created_at, updated_at) VALUES ($data_id, $context_item_id, $extracted_text, $transcript_text, $extracted_preview, $data_summary, $content_kind, $data_token_estimate, $data_created_at, $data_updated_at) ON CONFLICT(context_item_id) DO UPDATE SET extracted_text=excluded.extracted_text, transcript_text=excluded.transcript_text, extracted_preview=excluded.extracted_preview, summary=excluded.summary, content_kind=excluded.content_kind, token_estimate=excluded.token_estimate, updated_at=excluded.updated_at;";
            AddStatic(command, "$data_id", data.Id);
            AddStatic(command, "$context_item_id", data.ContextItemId);
            AddStatic(command, "$extracted_text", DbValueConverters.DbNullIfNull(data.ExtractedText));
            AddStatic(command, "$transcript_text", DbValueConverters.DbNullIfNull(data.TranscriptText));
            AddStatic(command, "$extracted_preview", DbValueConverters.DbNullIfNull(data.ExtractedPreview));
            AddStatic(command, "$data_summary", DbValueConverters.DbNullIfNull(data.Summary));
            AddStatic(command, "$content_kind", data.ContentKind);
            AddStatic(command, "$data_token_estimate", data.TokenEstimate);
            AddStatic(command, "$data_created_at", DbValueConverters.DbNullIfNull(data.CreatedAt));
            AddStatic(command, "$data_updated_at", DbValueConverters.DbNullIfNull(data.UpdatedAt));
            command.ExecuteNonQuery();
        }
        // The commit is reached only for non-excluded ids, after both writes succeed.
        transaction.Commit();
    }

    /// <summary>
    /// Returns the number of rows changed: 1 when the id exists, 0 when it does not. The exclusion
    /// list is not consulted here.
    /// </summary>
    public int Update(ContextItem item)
    {
        using SqliteConnection connection = OpenConnection();
        EnsureSchema(connection);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "UPDATE context_items SET display_name = $display_name, scope_kind = $scope_kind, scope_id = $scope_id, rubric_key = $rubric_key, source_kind = $source_kind, availability_state = $availability_state, processing_state = $processing_state, use_mode = $use_mode, file_path = $file_path, mime_type = $mime_type, token_estimate = $token_estimate, summary = $summary, description_line1 = $description_line1, description_line2 = $description_line2, processing_message = $processing_message, metadata_json = $metadata_json, created_at = $created_at, updated_at = $updated_at, processed_at = $processed_at WHERE id = $id;";
        AddContextItemParameters(command, item);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Tries Update first and falls back to Insert only when no row matched, so the exclusion check
    /// applies only on the insert path. The two calls use separate connections and are not in a
    /// shared transaction. For an id that RemoveFromContext has excluded, no row exists, so Update
    /// returns 0 and Insert then skips it.
    /// </summary>
    public void UpdateOrInsert(ContextItem item)
    {
        if (Update(item) == 0)
        {
            Insert(item);
        }
    }

    public bool IsExcluded(string id)
    {
        using SqliteConnection connection = OpenConnection();
        EnsureSchema(connection);
        return IsExcluded(connection, id);
    }

    /// <summary>
    /// Shared by the public check and UpsertAggregate. The optional transaction is set on the
    /// command so it can run on a connection with an open transaction. EXISTS yields 0 or 1, which
    /// is converted to bool. The id column is declared COLLATE NOCASE, so ids differing only in
    /// ASCII letter case count as the same exclusion.
    /// </summary>
    private static bool IsExcluded(SqliteConnection connection, string id, SqliteTransaction? transaction = null)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM context_item_exclusions WHERE id=$id);";
        command.Parameters.AddWithValue("$id", id);
        return Convert.ToInt64(command.ExecuteScalar()) != 0;
    }

    /// <summary>
    /// Removes the tombstone so later Insert or UpsertAggregate calls for this id write again.
    /// Deleting an id that is not listed changes nothing.
    /// </summary>
    public void ClearExclusion(string id)
    {
        using SqliteConnection connection = OpenConnection();
        EnsureSchema(connection);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "DELETE FROM context_item_exclusions WHERE id=$id;";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Excludes the id and deletes its content and item rows in one transaction, so the tombstone
    /// and the deletions commit together. The three statements share one command text and one $id
    /// parameter. INSERT OR IGNORE lets repeated removals of the same id succeed instead of failing
    /// on the primary key.
    /// </summary>
    public void RemoveFromContext(string id)
    {
        using SqliteConnection connection = OpenConnection();
        EnsureSchema(connection);
        using SqliteTransaction transaction = connection.BeginTransaction();
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT OR IGNORE INTO context_item_exclusions(id) VALUES($id); DELETE FROM context_item_data WHERE context_item_id=$id; DELETE FROM context_items WHERE id=$id;";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Deletes only the context_items row by this statement. No exclusion is recorded, so a later
    /// Insert can recreate the item, and context_item_data is not named here.
    /// </summary>
    public void Delete(string id)
    {
        using SqliteConnection connection = OpenConnection();
        EnsureSchema(connection);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "DELETE FROM context_items WHERE id = $id;";
        AddParameter(command, "$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A null scopeId is matched with IS NULL because "= NULL" never matches in SQL. Results come
    /// newest-updated first, with created_at breaking ties.
    /// </summary>
    public List<ContextItem> GetByScope(ContextScopeKind scopeKind, string? scopeId)
    {
        using SqliteConnection connection = OpenConnection();
        EnsureSchema(connection);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = scopeId is null
            ? "SELECT * FROM context_items WHERE scope_kind = $scope_kind AND scope_id IS NULL ORDER BY updated_at DESC, created_at DESC;"
            : "SELECT * FROM context_items WHERE scope_kind = $scope_kind AND scope_id = $scope_id ORDER BY updated_at DESC, created_at DESC;";
        AddParameter(command, "$scope_kind", scopeKind.ToString());
        // $scope_id is bound only for the variant of the SQL text that contains it.
        if (scopeId is not null) AddParameter(command, "$scope_id", scopeId);
        return ReadItems(command);
    }

    /// <summary>
    /// Same filter and ordering as GetByScope, but through the left join, so each item also carries
    /// its content fields when a content row exists.
    /// </summary>
    public List<ContextItem> GetByScopeWithData(ContextScopeKind scopeKind, string? scopeId)
    {
        using SqliteConnection connection = OpenConnection();
        EnsureSchema(connection);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = scopeId is null
            ? SelectItemsWithData("ci.scope_kind = $scope_kind AND ci.scope_id IS NULL")
            : SelectItemsWithData("ci.scope_kind = $scope_kind AND ci.scope_id = $scope_id");
        AddParameter(command, "$scope_kind", scopeKind.ToString());
        if (scopeId is not null) AddParameter(command, "$scope_id", scopeId);
        return ReadItems(command);
    }

    /// <summary>
    /// Adds a rubric_key filter to the GetByScope query. The null handling for scopeId is the same.
    /// </summary>
    public List<ContextItem> GetByScopeAndRubric(ContextScopeKind scopeKind, string? scopeId, string rubricKey)
    {
        using SqliteConnection connection = OpenConnection();
        EnsureSchema(connection);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = scopeId is null
            ? "SELECT * FROM context_items WHERE scope_kind = $scope_kind AND scope_id IS NULL AND rubric_key = $rubric_key ORDER BY updated_at DESC, created_at DESC;"
            : "SELECT * FROM context_items WHERE scope_kind = $scope_kind AND scope_id = $scope_id AND rubric_key = $rubric_key ORDER BY updated_at DESC, created_at DESC;";
        AddParameter(command, "$scope_kind", scopeKind.ToString());
        AddParameter(command, "$rubric_key", rubricKey);
        if (scopeId is not null) AddParameter(command, "$scope_id", scopeId);
        return ReadItems(command);
    }

    /// <summary>
    /// Selects every item whose stored scope_kind is not the name of ContextScopeKind.Workspace.
    /// This comparison works because enums are written with ToString.
    /// </summary>
    public List<ContextItem> GetAllNonWorkspace()
    {
        using SqliteConnection connection = OpenConnection();
        EnsureSchema(connection);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM context_items WHERE scope_kind != $workspace_scope ORDER BY updated_at DESC, created_at DESC;";
        AddParameter(command, "$workspace_scope", ContextScopeKind.Workspace.ToString());
        return ReadItems(command);
    }

    /// <summary>
    /// The joined counterpart of GetAllNonWorkspace.
    /// </summary>
    public List<ContextItem> GetAllNonWorkspaceWithData()
    {
        using SqliteConnection connection = OpenConnection();
        EnsureSchema(connection);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = SelectItemsWithData("ci.scope_kind != $workspace_scope");
        AddParameter(command, "$workspace_scope", ContextScopeKind.Workspace.ToString());
        return ReadItems(command);
    }

    /// <summary>
    /// An empty collection returns an empty list without opening a connection. Otherwise one
    /// parameter is built per position. For example, ids {"a","b"} give "ci.id IN ($id0,$id1)"
    /// bound to "a" and "b". Rows come back in updated_at order, not in the order of ids.
    /// </summary>
    public IReadOnlyList<ContextItem> GetByIdsWithData(IReadOnlyCollection<string> ids)
    {
        if (ids.Count == 0) return [];
        using SqliteConnection connection = OpenConnection();
        EnsureSchema(connection);
        using SqliteCommand command = connection.CreateCommand();
        List<string> parameters = ids.Select((_, index) => $"$id{index}").ToList();
        command.CommandText = SelectItemsWithData($"ci.id IN ({string.Join(",", parameters)})");
        List<string> values = ids.ToList();
        for (int i = 0; i < values.Count; i++) AddParameter(command, parameters[i], values[i]);
        return ReadItems(command);
    }

    /// <summary>
    /// The LEFT JOIN keeps items that have no content row, with their data_ columns NULL. The data_
    /// aliases keep the joined summary and token_estimate from colliding with the item's own
    /// columns of those names. whereClause is concatenated into the SQL as is; the callers here
    /// pass fixed fragments whose values are all bound parameters.
    /// </summary>
    private static string SelectItemsWithData(string whereClause) =>
        "SELECT ci.*, cid.extracted_text AS data_extracted_text, cid.transcript_text AS data_transcript_text, cid.extracted_preview AS data_extracted_preview, cid.summary AS data_summary, cid.token_estimate AS data_token_estimate FROM context_items ci LEFT JOIN context_item_data cid ON cid.context_item_id = ci.id WHERE " +
        whereClause + " ORDER BY ci.updated_at DESC, ci.created_at DESC;";

    /// <summary>
    /// Reads every row into a list before the reader is disposed, so callers get a complete result
    /// set.
    /// </summary>
    private static List<ContextItem> ReadItems(SqliteCommand command)
    {
        using SqliteDataReader reader = command.ExecuteReader();
        List<ContextItem> items = [];
        while (reader.Read()) items.Add(Map(reader));
        return items;
    }

    /// <summary>
    /// Builds one item from the current row. now is read once so a missing created_at and
    /// updated_at fall back to the same instant. ExtractedPreview starts from the item's own
    /// summary column and is replaced below only by a non-null joined preview.
    /// </summary>
    private static ContextItem Map(SqliteDataReader reader)
    {
        DateTime now = DateTime.UtcNow;
        var item = new ContextItem
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            DisplayName = reader.GetString(reader.GetOrdinal("display_name")),
            ScopeKind = DbValueConverters.EnumFromDb(reader["scope_kind"], ContextScopeKind.Global),
            ScopeId = DbValueConverters.StringFromDb(reader["scope_id"]),
            RubricKey = reader.GetString(reader.GetOrdinal("rubric_key")),
            SourceKind = DbValueConverters.EnumFromDb(reader["source_kind"], ContextSourceKind.Unknown),
            AvailabilityState = DbValueConverters.EnumFromDb(reader["availability_state"], ContextAvailabilityState.Active),
            ProcessingState = DbValueConverters.EnumFromDb(reader["processing_state"], ContextProcessingState.Pending),
            UseMode = DbValueConverters.EnumFromDb(reader["use_mode"], ContextUseMode.AutoRespect),
            FilePath = DbValueConverters.StringFromDb(reader["file_path"]),
            MimeType = DbValueConverters.StringFromDb(reader["mime_type"]),
            TokenEstimate = DbValueConverters.IntFromDb(reader["token_estimate"]) ?? 0,
            Summary = DbValueConverters.StringFromDb(reader["summary"]),
            ExtractedPreview = DbValueConverters.StringFromDb(reader["summary"]),
            DescriptionLine1 = DbValueConverters.StringFromDb(reader["description_line1"]),
            DescriptionLine2 = DbValueConverters.StringFromDb(reader["description_line2"]),
            ProcessingMessage = DbValueConverters.StringFromDb(reader["processing_message"]),
            MetadataJson = HasColumn(reader, "metadata_json") ? DbValueConverters.StringFromDb(reader["metadata_json"]) : null,
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? now,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? now,
            ProcessedAt = DbValueConverters.DateTimeFromDb(reader["processed_at"])
        };
        // Only the joined queries return data_ columns, so this one name serves as the marker for
        // the whole set.
        if (HasColumn(reader, "data_extracted_text"))
        {
            item.ExtractedText = DbValueConverters.StringFromDb(reader["data_extracted_text"]);
            item.TranscriptText = DbValueConverters.StringFromDb(reader["data_transcript_text"]);
            // A null joined value, as in a left join with no content row, keeps the value already
            // read from context_items.
            item.ExtractedPreview = DbValueConverters.StringFromDb(reader["data_extracted_preview"]) ?? item.ExtractedPreview;
            item.Summary = DbValueConverters.StringFromDb(reader["data_summary"]) ?? item.Summary;
            int? dataTokenEstimate = DbValueConverters.IntFromDb(reader["data_token_estimate"]);
            // The larger of the two estimates wins. For example, an item estimate of 120 with a
            // data estimate of 450 gives 450; a data estimate of 80 or NULL leaves 120.
            if (dataTokenEstimate is int value && value > item.TokenEstimate)
            {
                item.TokenEstimate = value;
            }
        }
        return item;
    }

    /// <summary>
    /// Binds every placeholder used by the Insert, UpsertAggregate and Update statements, with
    /// enums as their names so they match the string comparisons in the queries.
    /// </summary>
    private static void AddContextItemParameters(SqliteCommand command, ContextItem item)
    {
        AddStatic(command, "$id", item.Id);
        AddStatic(command, "$display_name", item.DisplayName);
        AddStatic(command, "$scope_kind", item.ScopeKind.ToString());
        AddStatic(command, "$scope_id", DbValueConverters.DbNullIfNull(item.ScopeId));
        AddStatic(command, "$rubric_key", item.RubricKey);
        AddStatic(command, "$source_kind", item.SourceKind.ToString());
        AddStatic(command, "$availability_state", item.AvailabilityState.ToString());
        AddStatic(command, "$processing_state", item.ProcessingState.ToString());
        AddStatic(command, "$use_mode", item.UseMode.ToString());
        AddStatic(command, "$file_path", DbValueConverters.DbNullIfNull(item.FilePath));
        AddStatic(command, "$mime_type", DbValueConverters.DbNullIfNull(item.MimeType));
        AddStatic(command, "$token_estimate", item.TokenEstimate);
        AddStatic(command, "$summary", DbValueConverters.DbNullIfNull(item.Summary));
        AddStatic(command, "$description_line1", DbValueConverters.DbNullIfNull(item.DescriptionLine1));
        AddStatic(command, "$description_line2", DbValueConverters.DbNullIfNull(item.DescriptionLine2));
        AddStatic(command, "$processing_message", DbValueConverters.DbNullIfNull(item.ProcessingMessage));
        AddStatic(command, "$metadata_json", DbValueConverters.DbNullIfNull(item.MetadataJson));
        AddStatic(command, "$created_at", DbValueConverters.DbNullIfNull(item.CreatedAt));
        AddStatic(command, "$updated_at", DbValueConverters.DbNullIfNull(item.UpdatedAt));
        AddStatic(command, "$processed_at", DbValueConverters.DbNullIfNull(item.ProcessedAt));
    }

    /// <summary>
    /// A null value is replaced with DBNull.Value so the parameter binds as SQL NULL.
    /// </summary>
    private static void AddStatic(SqliteCommand command, string name, object? value) => command.Parameters.AddWithValue(name, value ?? DBNull.Value);

    /// <summary>
    /// Does a case-insensitive linear scan of the result's column names. It is called per row in
    /// Map.
    /// </summary>
    private static bool HasColumn(SqliteDataReader reader, string name)
    {
        for (int i = 0; i < reader.FieldCount; i++)
        {
            if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Runs on every call. It creates only the exclusion table, and adds the two newer columns to
    /// existing tables when they are absent, so older databases gain them on first use.
    /// </summary>
    private static void EnsureSchema(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE IF NOT EXISTS context_item_exclusions(id TEXT PRIMARY KEY COLLATE NOCASE);";
        command.ExecuteNonQuery();
        EnsureColumn(connection, "context_items", "metadata_json", "TEXT NULL");
        EnsureColumn(connection, "context_item_data", "transcript_text", "TEXT NULL");
    }

    private static void EnsureColumn(SqliteConnection connection, string table, string column, string definition)
    {
        bool exists = false;
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = $"PRAGMA table_info({table});";
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Index 1 of a table_info row is the column name; index 0 is its position.
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }
        }
        if (exists) return;
        using SqliteCommand alter = connection.CreateCommand();
        // The inner block has already disposed the reader before this ALTER runs on the same
        // connection.
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
        alter.ExecuteNonQuery();
    }
}
