/*
 * Reads and rewrites the lesson_plan_item_materials rows that link a lesson plan item to
 * materials, using connections from RepositoryBase. Reads come back ordered by sort_order and then
 * created_at, either for one item or grouped by item for many items at once. Writes never update a
 * row in place: the item's rows are deleted and the given list is inserted again, with positions
 * renumbered from the list order. The static ReplaceForLessonPlanItem overload runs inside a
 * caller's connection and transaction, so LessonPlanItemRepository can rewrite attachments
 * together with items.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Repositories;

public sealed class LessonPlanItemMaterialRepository : RepositoryBase
{
    public LessonPlanItemMaterialRepository(IDatabaseConnectionFactory connectionFactory)
        : base(connectionFactory)
    {
    }

    public IReadOnlyList<LessonPlanItemMaterialAttachment> GetByLessonPlanItemId(string lessonPlanItemId)
    {
        // A null, empty or whitespace id returns an empty list without opening a connection.
        if (string.IsNullOrWhiteSpace(lessonPlanItemId))
        {
            return [];
        }

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // created_at breaks ties when two rows share a sort_order.
        command.CommandText = "SELECT * FROM lesson_plan_item_materials WHERE lesson_plan_item_id = $lesson_plan_item_id ORDER BY sort_order ASC, created_at ASC;";
        AddParameter(command, "$lesson_plan_item_id", lessonPlanItemId);
        using var reader = command.ExecuteReader();
        var items = new List<LessonPlanItemMaterialAttachment>();
        while (reader.Read())
        {
            items.Add(Map(reader));
        }

        return items;
    }

    public IReadOnlyDictionary<string, IReadOnlyList<LessonPlanItemMaterialAttachment>> GetByLessonPlanItemIds(IEnumerable<string> lessonPlanItemIds)
    {
        // Blank ids are dropped and duplicates collapse ignoring case, keeping the first spelling;
        // for example ["a", "A", " ", "b"] becomes ["a", "b"]. A null sequence throws from Where.
        var ids = lessonPlanItemIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (ids.Count == 0)
        {
            // With no ids left, no connection is opened and an empty case-insensitive dictionary
            // comes back.
            return new Dictionary<string, IReadOnlyList<LessonPlanItemMaterialAttachment>>(StringComparer.OrdinalIgnoreCase);
        }

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Each id gets its own named parameter, so two ids give $id0 and $id1 and the SQL reads IN
        // ($id0, $id1), with the values bound rather than written into the text.
        var paramNames = ids.Select((_, index) => $"$id{index}").ToList();
        command.CommandText = $"SELECT * FROM lesson_plan_item_materials WHERE lesson_plan_item_id IN ({string.Join(", ", paramNames)}) ORDER BY lesson_plan_item_id ASC, sort_order ASC, created_at ASC;";
        for (var i = 0; i < ids.Count; i++)
        {
            AddParameter(command, paramNames[i], ids[i]);
        }

        using var reader = command.ExecuteReader();
        // Rows are bucketed by the item id read from each row, so an id with no attachments gets
        // no key at all and callers must treat a missing key as an empty list.
        var grouped = new Dictionary<string, List<LessonPlanItemMaterialAttachment>>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            var item = Map(reader);
            if (!grouped.TryGetValue(item.LessonPlanItemId, out var items))
            {
                items = [];
                grouped[item.LessonPlanItemId] = items;
            }

            items.Add(item);
        }

        return grouped.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<LessonPlanItemMaterialAttachment>)pair.Value, StringComparer.OrdinalIgnoreCase);
    }

    public void ReplaceForLessonPlanItem(string lessonPlanItemId, IReadOnlyList<LessonPlanItemMaterialAttachment> attachments)
    {
        // If the replace throws, the transaction is disposed without Commit, so the delete is
        // undone and the item keeps its old attachments.
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        ReplaceForLessonPlanItem(connection, transaction, lessonPlanItemId, attachments);
        transaction.Commit();
    }

    internal static void ReplaceForLessonPlanItem(SqliteConnection connection, SqliteTransaction transaction, string lessonPlanItemId, IReadOnlyList<LessonPlanItemMaterialAttachment> attachments)
    {
        // Deleting first means an empty list clears the item's attachments and anything left out
        // of the list is removed.
        using (var deleteCommand = connection.CreateCommand())
        {
            deleteCommand.Transaction = transaction;
            deleteCommand.CommandText = "DELETE FROM lesson_plan_item_materials WHERE lesson_plan_item_id = $lesson_plan_item_id;";
            AddParameter(deleteCommand, "$lesson_plan_item_id", lessonPlanItemId);
            deleteCommand.ExecuteNonQuery();
        }

        // One timestamp for the whole call, so every inserted row gets the same updated_at.
        var now = DateTime.UtcNow;
        for (var i = 0; i < attachments.Count; i++)
        {
            var attachment = attachments[i];
            // The passed-in objects change in place: a blank Id gets a new GUID as 32 hex digits,
            // and the owner id and list index overwrite whatever the object held.
            attachment.Id = string.IsNullOrWhiteSpace(attachment.Id) ? Guid.NewGuid().ToString("N") : attachment.Id;
            attachment.LessonPlanItemId = lessonPlanItemId;
            attachment.SortOrder = i;
            // An unset CreatedAt (default DateTime) becomes now, while a set one is kept, so
            // re-saving keeps the first creation time.
            attachment.CreatedAt = attachment.CreatedAt == default ? now : attachment.CreatedAt;
            attachment.UpdatedAt = now;

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = InsertSql;
            AddAttachmentParameters(command, attachment);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Runs without a transaction and, unlike the single-item read, does not skip a blank id.
    /// </summary>
    public void DeleteByLessonPlanItemId(string lessonPlanItemId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM lesson_plan_item_materials WHERE lesson_plan_item_id = $lesson_plan_item_id;";
        AddParameter(command, "$lesson_plan_item_id", lessonPlanItemId);
        command.ExecuteNonQuery();
    }

    private const string InsertSql = "INSERT INTO lesson_plan_item_materials (id, lesson_plan_item_id, material_id, sort_order, role, note, created_at, updated_at) VALUES ($id, $lesson_plan_item_id, $material_id, $sort_order, $role, $note, $created_at, $updated_at);";

    private static void AddAttachmentParameters(SqliteCommand command, LessonPlanItemMaterialAttachment attachment)
    {
        AddParameter(command, "$id", attachment.Id);
        AddParameter(command, "$lesson_plan_item_id", attachment.LessonPlanItemId);
        AddParameter(command, "$material_id", attachment.MaterialId);
        AddParameter(command, "$sort_order", attachment.SortOrder);
        AddParameter(command, "$role", DbValueConverters.DbNullIfNull(attachment.Role));
        AddParameter(command, "$note", DbValueConverters.DbNullIfNull(attachment.Note));
        AddParameter(command, "$created_at", DbValueConverters.DbNullIfNull(attachment.CreatedAt));
        AddParameter(command, "$updated_at", DbValueConverters.DbNullIfNull(attachment.UpdatedAt));
    }

    /// <summary>
    /// Columns are read by name, so their order in the table doesn't matter. A null sort_order maps
    /// to 0, and a null timestamp maps to the current UTC time at read.
    /// </summary>
    private static LessonPlanItemMaterialAttachment Map(SqliteDataReader reader)
        => new()
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            LessonPlanItemId = reader.GetString(reader.GetOrdinal("lesson_plan_item_id")),
            MaterialId = reader.GetString(reader.GetOrdinal("material_id")),
            SortOrder = DbValueConverters.IntFromDb(reader["sort_order"]) ?? 0,
            Role = DbValueConverters.StringFromDb(reader["role"]),
            Note = DbValueConverters.StringFromDb(reader["note"]),
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
        };
}
