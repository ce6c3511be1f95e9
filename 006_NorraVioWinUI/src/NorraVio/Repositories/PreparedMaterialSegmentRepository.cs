/*
 * Reads prepared segments for one or many materials through a single parameterized IN query. It
 * replaces one material's whole set by deleting the old segments and inserting the new ones inside
 * a single transaction. Map converts rows back into objects, giving null columns fallbacks, and
 * tag lists travel as JSON arrays. Connections and parameters come from RepositoryBase, and column
 * conversions come from DbValueConverters.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorraVio.Persistence.Repositories;
using NorraVio.WinUI.Models;

namespace NorraVio.Repositories;

/// <summary>
/// Stores the segments a material was prepared into, in prepared_material_segments ordered by
/// sort_order.
/// </summary>
public sealed class PreparedMaterialSegmentRepository : RepositoryBase
{
    public PreparedMaterialSegmentRepository(IDatabaseConnectionFactory connectionFactory)
        : base(connectionFactory)
    {
    }

    /// <summary>
    /// A single-id call goes through the multi-id path; a blank id returns an empty list without
    /// opening a connection.
    /// </summary>
    public List<PreparedMaterialSegment> GetByMaterialItem(string materialId) => GetMetadataByMaterialIds([materialId]).ToList();

    public IReadOnlyList<PreparedMaterialSegment> GetMetadataByMaterialIds(IEnumerable<string> materialIds)
    {
        // Blank ids are dropped and duplicates are removed with ordinal comparison, so ["a", "a",
        // " "] binds a single parameter.
        var ids = materialIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
        // An empty id list would produce the invalid SQL "IN ()", so the method returns early
        // instead.
        if (ids.Count == 0)
        {
            return [];
        }

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Builds the names $material_id0, $material_id1 and so on; only these generated names
        // enter the SQL text, while the ids themselves are bound as parameters.
        var names = ids.Select((_, index) => "$material_id" + index).ToList();
        // Results are grouped by material and then ordered by sort_order, with created_at breaking
        // ties between equal sort orders.
        command.CommandText = $"SELECT * FROM prepared_material_segments WHERE material_id IN ({string.Join(", ", names)}) ORDER BY material_id ASC, sort_order ASC, created_at ASC;";
        for (var index = 0; index < ids.Count; index++)
        {
            AddParameter(command, names[index], ids[index]);
        }

        using var reader = command.ExecuteReader();
        var segments = new List<PreparedMaterialSegment>();
        while (reader.Read())
        {
            segments.Add(Map(reader));
        }

        return segments;
    }

    /// <summary>
    /// Deletes every stored segment of the material and inserts the given ones in one transaction.
    /// </summary>
    public void ReplaceForMaterial(string materialId, IReadOnlyList<PreparedMaterialSegment> segments)
    {
        using var connection = OpenConnection();
        // The delete and all inserts commit together; if any insert throws, Commit is never
        // reached and disposing the transaction rolls everything back, so the old segments
        // survive. An empty list only deletes, which clears the material.
        using var transaction = connection.BeginTransaction();
        using (var delete = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite requires each command on a connection with an open transaction
            // to be enlisted explicitly; without this line, execution throws.
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM prepared_material_segments WHERE material_id = $material_id;";
            AddParameter(delete, "$material_id", materialId);
            delete.ExecuteNonQuery();
        }

        foreach (var segment in segments)
        {
            // Writes the material id into the caller's segment objects, so they match what is
            // stored.
            segment.MaterialId = materialId;
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
INSERT INTO prepared_material_segments (
    id, material_id, title, sort_order, role, text_start, text_length, transcript_reference, original_asset_reference, page_reference,
    crop_reference, summary, topic_tags_json, concept_tags_json, learning_objective_hints, review_state, is_teacher_edited, is_pinned, created_at, updated_at)
VALUES (
    $id, $material_id, $title, $sort_order, $role, $text_start, $text_length, $transcript_reference, $original_asset_reference, $page_reference,
    $crop_reference, $summary, $topic_tags_json, $concept_tags_json, $learning_objective_hints, $review_state, $is_teacher_edited, $is_pinned, $created_at, $updated_at);
""";
            AddParameter(insert, "$id", segment.Id);
            AddParameter(insert, "$material_id", materialId);
            AddParameter(insert, "$title", segment.Title);
            AddParameter(insert, "$sort_order", segment.SortOrder);
            AddParameter(insert, "$role", DbValueConverters.EnumToDb(segment.Role));
            AddParameter(insert, "$text_start", DbValueConverters.DbNullIfNull(segment.TextStart));
            AddParameter(insert, "$text_length", DbValueConverters.DbNullIfNull(segment.TextLength));
            AddParameter(insert, "$transcript_reference", DbValueConverters.DbNullIfNull(segment.TranscriptReference));
            AddParameter(insert, "$original_asset_reference", DbValueConverters.DbNullIfNull(segment.OriginalAssetReference));
            AddParameter(insert, "$page_reference", DbValueConverters.DbNullIfNull(segment.PageReference));
            AddParameter(insert, "$crop_reference", DbValueConverters.DbNullIfNull(segment.CropReference));
            AddParameter(insert, "$summary", segment.Summary);
            // An empty tag list is stored as NULL, and ReadTags turns NULL back into an empty
            // list, so a round trip yields equal lists.
            AddParameter(insert, "$topic_tags_json", segment.TopicTags.Count == 0 ? null : JsonSerializer.Serialize(segment.TopicTags));
            AddParameter(insert, "$concept_tags_json", segment.ConceptTags.Count == 0 ? null : JsonSerializer.Serialize(segment.ConceptTags));
            AddParameter(insert, "$learning_objective_hints", DbValueConverters.DbNullIfNull(segment.LearningObjectiveHints));
            AddParameter(insert, "$review_state", DbValueConverters.EnumToDb(segment.ReviewState));
            AddParameter(insert, "$is_teacher_edited", DbValueConverters.BoolToDb(segment.IsTeacherEdited));
            AddParameter(insert, "$is_pinned", DbValueConverters.BoolToDb(segment.IsPinned));
            // A default timestamp is replaced with the current UTC time only in the stored row;
            // the caller's object keeps its default value.
            AddParameter(insert, "$created_at", DbValueConverters.DbNullIfNull(segment.CreatedAt == default ? DateTime.UtcNow : segment.CreatedAt));
            AddParameter(insert, "$updated_at", DbValueConverters.DbNullIfNull(segment.UpdatedAt == default ? DateTime.UtcNow : segment.UpdatedAt));
            insert.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Null text columns become empty strings for title and summary but stay null for the reference
    /// fields. Unknown enum values fall back to ContentSource and Proposed, and missing timestamps
    /// read as the current UTC time.
    /// </summary>
    private static PreparedMaterialSegment Map(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(reader.GetOrdinal("id")),
        MaterialId = reader.GetString(reader.GetOrdinal("material_id")),
        Title = DbValueConverters.StringFromDb(reader["title"]) ?? string.Empty,
        SortOrder = DbValueConverters.IntFromDb(reader["sort_order"]) ?? 0,
        Role = DbValueConverters.EnumFromDb(reader["role"], PreparedSegmentRole.ContentSource),
        TextStart = DbValueConverters.IntFromDb(reader["text_start"]),
        TextLength = DbValueConverters.IntFromDb(reader["text_length"]),
        TranscriptReference = DbValueConverters.StringFromDb(reader["transcript_reference"]),
        OriginalAssetReference = DbValueConverters.StringFromDb(reader["original_asset_reference"]),
        PageReference = DbValueConverters.StringFromDb(reader["page_reference"]),
        CropReference = DbValueConverters.StringFromDb(reader["crop_reference"]),
        Summary = DbValueConverters.StringFromDb(reader["summary"]) ?? string.Empty,
        TopicTags = ReadTags(reader["topic_tags_json"]),
        ConceptTags = ReadTags(reader["concept_tags_json"]),
        LearningObjectiveHints = DbValueConverters.StringFromDb(reader["learning_objective_hints"]),
        ReviewState = DbValueConverters.EnumFromDb(reader["review_state"], PreparedSegmentReviewState.Proposed),
        IsTeacherEdited = DbValueConverters.BoolFromDb(reader["is_teacher_edited"]),
        IsPinned = DbValueConverters.BoolFromDb(reader["is_pinned"]),
        CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
        UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
    };

    /// <summary>
    /// A JSON literal null deserializes to null and is mapped to an empty list; malformed JSON
    /// throws a JsonException from the deserializer.
    /// </summary>
    private static List<string> ReadTags(object value)
    {
        var json = DbValueConverters.StringFromDb(value);
        return json is null ? [] : JsonSerializer.Deserialize<List<string>>(json) ?? [];
    }
}
