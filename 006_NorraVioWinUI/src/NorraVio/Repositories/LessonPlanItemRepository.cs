/*
 * Stores a lesson's ordered plan items in lesson_plan_items and, on request, each item's material
 * attachments through LessonPlanItemMaterialRepository. Saving replaces the whole plan in one
 * transaction: the existing items' attachments are deleted, then the items, then each given item
 * is inserted with its list index as sort_order, optionally followed by its attachments. Activity
 * references are stored as a JSON array in activity_references_json, and entries without a
 * DisplayLabel are dropped both on write and on read. Reading still works on rows that lack the
 * material_id or activity_references_json columns.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Repositories;

public sealed class LessonPlanItemRepository : RepositoryBase
{
    public LessonPlanItemRepository(IDatabaseConnectionFactory connectionFactory)
        : base(connectionFactory)
    {
    }

    /// <summary>
    /// The lesson id is bound as given with no blank check, and ties in sort_order fall back to
    /// created_at.
    /// </summary>
    public IReadOnlyList<LessonPlanItem> GetByLessonId(string lessonId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM lesson_plan_items WHERE lesson_id = $lesson_id ORDER BY sort_order ASC, created_at ASC;";
        AddParameter(command, "$lesson_id", lessonId);
        using var reader = command.ExecuteReader();
        var items = new List<LessonPlanItem>();
        while (reader.Read())
        {
            items.Add(Map(reader));
        }

        return items;
    }

    /// <summary>
    /// Passes true, so the attachments removed by the first delete are written back from each item.
    /// </summary>
    public void ReplaceForLesson(string lessonId, IReadOnlyList<LessonPlanItem> items)
    {
        // A failure before Commit leaves the transaction uncommitted, so disposing it restores the
        // old items and attachments together.
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        ReplaceForLesson(connection, transaction, lessonId, items, true);
        transaction.Commit();
    }

    internal static void ReplaceForLesson(SqliteConnection connection, SqliteTransaction transaction, string lessonId, IReadOnlyList<LessonPlanItem> items, bool includeAttachments)
    {
        // Attachments must be deleted before the items, because the subquery finds the old item
        // ids through lesson_plan_items; deleting the items first would leave their attachment
        // rows behind.
        using (var deleteAttachmentsCommand = connection.CreateCommand())
        {
            deleteAttachmentsCommand.Transaction = transaction;
            deleteAttachmentsCommand.CommandText = "DELETE FROM lesson_plan_item_materials WHERE lesson_plan_item_id IN (SELECT id FROM lesson_plan_items WHERE lesson_id = $lesson_id);";
            AddParameter(deleteAttachmentsCommand, "$lesson_id", lessonId);
            deleteAttachmentsCommand.ExecuteNonQuery();
        }

        using (var deleteItemsCommand = connection.CreateCommand())
        {
            deleteItemsCommand.Transaction = transaction;
            deleteItemsCommand.CommandText = "DELETE FROM lesson_plan_items WHERE lesson_id = $lesson_id;";
            AddParameter(deleteItemsCommand, "$lesson_id", lessonId);
            deleteItemsCommand.ExecuteNonQuery();
        }

        // All rows written in this call share one UpdatedAt.
        var now = DateTime.UtcNow;
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // Items are modified in place: a blank Id gets a new GUID, lessonId and the list index
            // overwrite LessonId and SortOrder, and an unset CreatedAt becomes now.
            item.Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id;
            item.LessonId = lessonId;
            item.SortOrder = i;
            item.CreatedAt = item.CreatedAt == default ? now : item.CreatedAt;
            item.UpdatedAt = now;

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO lesson_plan_items (id, lesson_id, sort_order, time_mark, stage, activity, material, material_id, activity_references_json, social_form, teacher_aids, created_at, updated_at) VALUES ($id, $lesson_id, $sort_order, $time_mark, $stage, $activity, $material, $material_id, $activity_references_json, $social_form, $teacher_aids, $created_at, $updated_at);";
            AddItemParameters(command, item);
            command.ExecuteNonQuery();

            // With includeAttachments false, the attachments deleted above are not written again,
            // so the lesson's items end up with none.
            if (includeAttachments)
            {
                // ToList copies the collection, but the attachment objects are shared, so the
                // caller sees their new ids, owner and positions. They are keyed on item.Id as set
                // above.
                LessonPlanItemMaterialRepository.ReplaceForLessonPlanItem(connection, transaction, item.Id, item.AttachedMaterials.ToList());
            }
        }
    }

    private static void AddItemParameters(SqliteCommand command, LessonPlanItem item)
    {
        AddParameter(command, "$id", item.Id);
        AddParameter(command, "$lesson_id", item.LessonId);
        AddParameter(command, "$sort_order", item.SortOrder);
        AddParameter(command, "$time_mark", DbValueConverters.DbNullIfNull(item.TimeMark));
        AddParameter(command, "$stage", DbValueConverters.DbNullIfNull(item.Stage));
        AddParameter(command, "$activity", DbValueConverters.DbNullIfNull(item.Activity));
        AddParameter(command, "$material", DbValueConverters.DbNullIfNull(item.Material));
        AddParameter(command, "$material_id", DbValueConverters.DbNullIfNull(item.MaterialId));
        // References are filtered and sorted before serializing, and with none left the serializer
        // yields an empty string, which then passes through DbNullIfNull.
        AddParameter(command, "$activity_references_json", DbValueConverters.DbNullIfNull(SerializeActivityReferences(item.ActivityReferences)));
        AddParameter(command, "$social_form", DbValueConverters.DbNullIfNull(item.SocialForm));
        // SoldeRends is the property written to the teacher_aids column, and Map reads it back
        // from that same column.
        AddParameter(command, "$teacher_aids", DbValueConverters.DbNullIfNull(item.SoldeRends));
        AddParameter(command, "$created_at", DbValueConverters.DbNullIfNull(item.CreatedAt));
        AddParameter(command, "$updated_at", DbValueConverters.DbNullIfNull(item.UpdatedAt));
    }

    /// <summary>
    /// Case-insensitive property names let JSON written with different casing still read back, and
    /// output is written on one line.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    /// <summary>
    /// Null text columns become empty strings, except MaterialId, which stays null and is also null
    /// when the column is absent. Null timestamps fall back to the current UTC time.
    /// </summary>
    private static LessonPlanItem Map(SqliteDataReader reader)
    {
        var item = new LessonPlanItem
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            LessonId = reader.GetString(reader.GetOrdinal("lesson_id")),
            SortOrder = DbValueConverters.IntFromDb(reader["sort_order"]) ?? 0,
            TimeMark = DbValueConverters.StringFromDb(reader["time_mark"]) ?? "",
            Stage = DbValueConverters.StringFromDb(reader["stage"]) ?? "",
            Activity = DbValueConverters.StringFromDb(reader["activity"]) ?? "",
            Material = DbValueConverters.StringFromDb(reader["material"]) ?? "",
            MaterialId = HasColumn(reader, "material_id") ? DbValueConverters.StringFromDb(reader["material_id"]) : null,
            SocialForm = DbValueConverters.StringFromDb(reader["social_form"]) ?? "",
            SoldeRends = DbValueConverters.StringFromDb(reader["teacher_aids"]) ?? "",
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
        };

        // Without the column, ActivityReferences is left as the new item created it.
        if (HasColumn(reader, "activity_references_json"))
        {
            var references = DeserializeActivityReferences(DbValueConverters.StringFromDb(reader["activity_references_json"]));
            foreach (var reference in references)
            {
                item.ActivityReferences.Add(reference);
            }
        }

        return item;
    }

    private static string SerializeActivityReferences(IEnumerable<ActivityReference> references)
    {
        // Example: "Warm-up" (SortOrder 2), " " (SortOrder 0) and "Quiz" (SortOrder 1) serialize
        // as Quiz then Warm-up, and the blank one is dropped. OrderBy is stable, so equal
        // SortOrder values keep their input order.
        var ordered = references.Where(reference => !string.IsNullOrWhiteSpace(reference.DisplayLabel))
            .OrderBy(reference => reference.SortOrder)
            .ToList();

        return ordered.Count == 0 ? string.Empty : JsonSerializer.Serialize(ordered, JsonOptions);
    }

    private static IReadOnlyList<ActivityReference> DeserializeActivityReferences(string? json)
    {
        // Null or blank JSON means no references.
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<ActivityReference>();
        }

        try
        {
            var refs = JsonSerializer.Deserialize<List<ActivityReference>>(json, JsonOptions);
            // A literal JSON null deserializes to null and ends as an empty list. Stored entries
            // are filtered and sorted again, the same way as on write.
            return refs?.Where(reference => !string.IsNullOrWhiteSpace(reference.DisplayLabel)).OrderBy(reference => reference.SortOrder).ToList() ?? [];
        }
        catch (JsonException)
        {
            // Malformed JSON is read as no references, so one bad row doesn't stop the lesson from
            // loading.
            return Array.Empty<ActivityReference>();
        }
    }

    /// <summary>
    /// Scans the reader's columns comparing names case-insensitively, and Map calls it for each row
    /// it reads.
    /// </summary>
    private static bool HasColumn(SqliteDataReader reader, string columnName)
    {
        for (var i = 0; i < reader.FieldCount; i++)
        {
            if (string.Equals(reader.GetName(i), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
