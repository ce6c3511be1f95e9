/*
 * Reads and rewrites a worksheet's source references in the worksheet_source_references table. The
 * two read methods open their own connection: one maps each row of a worksheet through Map, which
 * restores defaults where columns are NULL, and the other goes the other way and lists the
 * worksheets that use a given source. Writes go through ReplaceWorksheetSources, which works on a
 * connection and transaction owned by the caller and swaps the whole set by deleting and then
 * inserting. The caller's commit or rollback therefore decides whether the new set replaces the
 * old one.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorraVio.Persistence.Repositories;
using NorraVio.WinUI.Models;

namespace NorraVio.Repositories;

/// <summary>
/// Stores which context sources a worksheet uses and how each one is rendered, in
/// worksheet_source_references ordered by display_order.
/// </summary>
public sealed class WorksheetSourceReferenceRepository : RepositoryBase
{
    public WorksheetSourceReferenceRepository(IDatabaseConnectionFactory connectionFactory)
        : base(connectionFactory)
    {
    }

    /// <summary>
    /// Returns the worksheet's references sorted by display_order. Ties fall back to created_at,
    /// and an unknown worksheet id gives an empty list.
    /// </summary>
    public IReadOnlyList<WorksheetSourceReference> GetWorksheetSources(string worksheetId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // SELECT * is safe for Map because Map reads every column by name, not by position.
        command.CommandText = "SELECT * FROM worksheet_source_references WHERE worksheet_id = $worksheet_id ORDER BY display_order ASC, created_at ASC;";
        AddParameter(command, "$worksheet_id", worksheetId);
        using var reader = command.ExecuteReader();
        var references = new List<WorksheetSourceReference>();
        while (reader.Read())
        {
            references.Add(Map(reader));
        }

        return references;
    }

    /// <summary>
    /// Reverse lookup. DISTINCT makes a worksheet that uses the same source in several rows appear
    /// once, and the ids come back sorted.
    /// </summary>
    public IReadOnlyList<string> GetReferencingWorksheetIds(string sourceId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT DISTINCT worksheet_id FROM worksheet_source_references WHERE source_id = $source_id ORDER BY worksheet_id;";
        AddParameter(command, "$source_id", sourceId);
        using var reader = command.ExecuteReader();
        var worksheetIds = new List<string>();
        while (reader.Read())
        {
            worksheetIds.Add(reader.GetString(0));
        }

        return worksheetIds;
    }

    /// <summary>
    /// Deletes every stored source of the worksheet and inserts the given ones, inside the
    /// caller's transaction; an empty list clears them.
    /// </summary>
    internal static void ReplaceWorksheetSources(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string worksheetId,
        IReadOnlyList<WorksheetSourceReference> sources)
    {
        // The delete and every insert run in the caller's transaction, so a rollback restores the
        // previous set. The old rows are gone before any new row is written.
        using (var delete = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite requires each command to be enlisted explicitly while the
            // connection has a pending transaction. Omitting this makes the command fail.
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM worksheet_source_references WHERE worksheet_id = $worksheet_id;";
            AddParameter(delete, "$worksheet_id", worksheetId);
            delete.ExecuteNonQuery();
        }

        // One timestamp is taken before the loop, so every row written by one replace shares the
        // same created_at and updated_at. Earlier creation times are not carried over.
        var now = DateTime.UtcNow;
        // An empty list inserts nothing, so only the delete runs and the worksheet ends up with no
        // sources.
        foreach (var source in sources)
        {
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
INSERT INTO worksheet_source_references (
    id, worksheet_id, source_id, source_title, is_included, content_selection_mode, selected_segment_ids_json,
    selected_text_range, render_representation, display_order, teacher_edited_heading, attribution_override, created_at, updated_at)
VALUES (
    $id, $worksheet_id, $source_id, $source_title, $is_included, $content_selection_mode, $selected_segment_ids_json,
    $selected_text_range, $render_representation, $display_order, $teacher_edited_heading, $attribution_override, $created_at, $updated_at);
""";
            AddParameter(insert, "$id", source.Id);
            // The stored worksheet_id comes from the parameter, not from source.WorksheetId, so
            // every inserted row belongs to the worksheet being replaced.
            AddParameter(insert, "$worksheet_id", worksheetId);
            AddParameter(insert, "$source_id", source.SourceId);
            AddParameter(insert, "$source_title", DbValueConverters.DbNullIfNull(source.SourceTitle));
            AddParameter(insert, "$is_included", DbValueConverters.BoolToDb(source.IsIncluded));
            AddParameter(insert, "$content_selection_mode", DbValueConverters.EnumToDb(source.ContentSelectionMode));
            // An empty segment list is stored as NULL rather than "[]". Map turns NULL back into
            // an empty list, so the round trip still holds. For example, ["s1","s2"] is stored as
            // that JSON array text.
            AddParameter(insert, "$selected_segment_ids_json", source.SelectedSegmentIds.Count == 0 ? null : JsonSerializer.Serialize(source.SelectedSegmentIds));
            AddParameter(insert, "$selected_text_range", DbValueConverters.DbNullIfNull(source.SelectedTextRange));
            AddParameter(insert, "$render_representation", DbValueConverters.EnumToDb(source.RenderRepresentation));
            AddParameter(insert, "$display_order", source.DisplayOrder);
            AddParameter(insert, "$teacher_edited_heading", DbValueConverters.DbNullIfNull(source.TeacherEditedHeading));
            AddParameter(insert, "$attribution_override", DbValueConverters.DbNullIfNull(source.AttributionOverride));
            AddParameter(insert, "$created_at", DbValueConverters.DbNullIfNull(now));
            AddParameter(insert, "$updated_at", DbValueConverters.DbNullIfNull(now));
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Inverse of the insert. Missing values get defaults: an empty title, RelevantExcerpt
    /// selection mode, Original rendering and display order 0.
    /// </summary>
    private static WorksheetSourceReference Map(SqliteDataReader reader)
    {
        // A NULL column gives an empty list, and so does stored JSON text "null", because
        // deserializing it yields null.
        var segmentIdsJson = DbValueConverters.StringFromDb(reader["selected_segment_ids_json"]);
        return new WorksheetSourceReference
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            WorksheetId = reader.GetString(reader.GetOrdinal("worksheet_id")),
            SourceId = reader.GetString(reader.GetOrdinal("source_id")),
            SourceTitle = DbValueConverters.StringFromDb(reader["source_title"]) ?? string.Empty,
            IsIncluded = DbValueConverters.BoolFromDb(reader["is_included"]),
            ContentSelectionMode = DbValueConverters.EnumFromDb(reader["content_selection_mode"], SourceContentSelectionMode.RelevantExcerpt),
            SelectedSegmentIds = segmentIdsJson is null ? [] : JsonSerializer.Deserialize<List<string>>(segmentIdsJson) ?? [],
            SelectedTextRange = DbValueConverters.StringFromDb(reader["selected_text_range"]),
            RenderRepresentation = DbValueConverters.EnumFromDb(reader["render_representation"], SourceRenderRepresentation.Original),
            DisplayOrder = DbValueConverters.IntFromDb(reader["display_order"]) ?? 0,
            TeacherEditedHeading = DbValueConverters.StringFromDb(reader["teacher_edited_heading"]),
            AttributionOverride = DbValueConverters.StringFromDb(reader["attribution_override"])
        };
    }
}
