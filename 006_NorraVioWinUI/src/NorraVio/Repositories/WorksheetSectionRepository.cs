/*
 * Reads and rewrites the ordered sections of worksheets in worksheet_sections and answers two
 * lookups between worksheets and materials. Reads sort sections by sort_order and break ties with
 * created_at. Sections are never updated one at a time: ReplaceForWorksheet deletes all of a
 * worksheet's sections and reinserts the given list in one transaction, renumbering sort_order
 * from list positions. The internal static overload takes an open connection and transaction so
 * that other code can make the replacement part of a larger transaction.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Repositories;

public sealed class WorksheetSectionRepository : RepositoryBase
{
    public WorksheetSectionRepository(IDatabaseConnectionFactory connectionFactory)
        : base(connectionFactory)
    {
    }

    /// <summary>
    /// Sections with the same sort_order are ordered by created_at ascending; a worksheet id with
    /// no sections gives an empty list.
    /// </summary>
    public IReadOnlyList<WorksheetSection> GetByWorksheetId(string worksheetId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
        SELECT * FROM worksheet_sections
        WHERE worksheet_id = $worksheet_id
        ORDER BY sort_order ASC, created_at ASC;
        """;
        AddParameter(command, "$worksheet_id", worksheetId);
        using var reader = command.ExecuteReader();
        var list = new List<WorksheetSection>();
        while (reader.Read())
        {
            list.Add(Map(reader));
        }

        return list;
    }

    /// <summary>
    /// Delegates to GetByWorksheetId and returns the same results in the same order.
    /// </summary>
    public IReadOnlyList<WorksheetSection> GetWorksheetSections(string worksheetId)
    {
        return GetByWorksheetId(worksheetId);
    }

    /// <summary>
    /// A null, empty or whitespace id returns an empty array without opening a connection.
    /// </summary>
    public IReadOnlyList<Material> GetWorksheetMaterials(string worksheetId)
    {
        if (string.IsNullOrWhiteSpace(worksheetId))
        {
            return Array.Empty<Material>();
        }

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // GROUP BY m.id returns one row per material even when several sections point at it, and
        // each material is placed by its earliest section. Example: material A used at sort_order
        // 3 and 0 and material B at sort_order 1 come back as A (min 0), then B (min 1). Sections
        // without a material_id are left out.
        command.CommandText = """
        SELECT m.*
        FROM worksheet_sections AS ws
        INNER JOIN materials AS m ON m.id = ws.material_id
        WHERE ws.worksheet_id = $worksheet_id
          AND ws.material_id IS NOT NULL
        GROUP BY m.id
        ORDER BY MIN(ws.sort_order) ASC, MIN(ws.created_at) ASC;
        """;
        AddParameter(command, "$worksheet_id", worksheetId);

        using var reader = command.ExecuteReader();
        var materials = new List<Material>();
        while (reader.Read())
        {
            // Each row holds only the materials columns, which MaterialRepository.MapMaterial
            // maps.
            materials.Add(MaterialRepository.MapMaterial(reader));
        }

        return materials;
    }

    /// <summary>
    /// Returns each worksheet id once, sorted by id; a blank material id returns an empty array at
    /// once.
    /// </summary>
    public IReadOnlyList<string> GetWorksheetsUsingMaterial(string materialId)
    {
        if (string.IsNullOrWhiteSpace(materialId))
        {
            return Array.Empty<string>();
        }

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
        SELECT DISTINCT worksheet_id
        FROM worksheet_sections
        WHERE material_id = $material_id
        ORDER BY worksheet_id;
        """;
        AddParameter(command, "$material_id", materialId);

        using var reader = command.ExecuteReader();
        var worksheetIds = new List<string>();
        while (reader.Read())
        {
            worksheetIds.Add(reader.GetString(0));
        }

        return worksheetIds;
    }

    /// <summary>
    /// If an exception is thrown before Commit, disposing the uncommitted transaction rolls it
    /// back, so the delete and the inserts take effect together or not at all.
    /// </summary>
    public void ReplaceForWorksheet(string worksheetId, IReadOnlyList<WorksheetSection> sections)
    {
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        ReplaceForWorksheet(connection, transaction, worksheetId, sections);
        transaction.Commit();
    }

    /// <summary>
    /// The caller must pass the transaction that is active on the connection, because
    /// Microsoft.Data.Sqlite rejects a command whose Transaction does not match it; that is why
    /// each command below sets it. An empty list deletes all of the worksheet's sections and
    /// inserts none.
    /// </summary>
    internal static void ReplaceForWorksheet(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string worksheetId,
        IReadOnlyList<WorksheetSection> sections)
    {
        using (var deleteCommand = connection.CreateCommand())
        {
            deleteCommand.Transaction = transaction;
            deleteCommand.CommandText = """
            DELETE FROM worksheet_sections WHERE worksheet_id = $worksheet_id;
            """;
            AddParameter(deleteCommand, "$worksheet_id", worksheetId);
            deleteCommand.ExecuteNonQuery();
        }

        // One timestamp serves the whole batch, so every section gets the same UpdatedAt and every
        // new section the same CreatedAt.
        var now = DateTime.UtcNow;
        for (var i = 0; i < sections.Count; i++)
        {
            var section = sections[i];
            // The caller's section objects are changed in place. A blank Id gets a new GUID as 32
            // hex digits without hyphens, WorksheetId is set to the target worksheet, and
            // SortOrder becomes the list index, so three sections are stored as 0, 1, 2 whatever
            // values they held before. A CreatedAt left at default becomes now.
            section.Id = string.IsNullOrWhiteSpace(section.Id) ? Guid.NewGuid().ToString("N") : section.Id;
            section.WorksheetId = worksheetId;
            section.SortOrder = i;
            section.CreatedAt = section.CreatedAt == default ? now : section.CreatedAt;
            section.UpdatedAt = now;

            using var insertCommand = connection.CreateCommand();
            insertCommand.Transaction = transaction;
            insertCommand.CommandText = """
            INSERT INTO worksheet_sections (id, worksheet_id, sort_order, section_type, title, instructions, content, material_id, points, item_limit, item_selection, solution_reference_id, solution_reference, created_at, updated_at)
            VALUES ($id, $worksheet_id, $sort_order, $section_type, $title, $instructions, $content, $material_id, $points, $item_limit, $item_selection, $solution_reference_id, $solution_reference, $created_at, $updated_at);
            """;
            AddSectionParameters(insertCommand, section);
            insertCommand.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Id, worksheet id and sort order are bound directly; every other field, timestamps included,
    /// goes through DbNullIfNull.
    /// </summary>
    private static void AddSectionParameters(SqliteCommand command, WorksheetSection section)
    {
        AddParameter(command, "$id", section.Id);
        AddParameter(command, "$worksheet_id", section.WorksheetId);
        AddParameter(command, "$sort_order", section.SortOrder);
        AddParameter(command, "$section_type", DbValueConverters.DbNullIfNull(section.SectionType));
        AddParameter(command, "$title", DbValueConverters.DbNullIfNull(section.Title));
        AddParameter(command, "$instructions", DbValueConverters.DbNullIfNull(section.Instructions));
        AddParameter(command, "$content", DbValueConverters.DbNullIfNull(section.Content));
        AddParameter(command, "$material_id", DbValueConverters.DbNullIfNull(section.MaterialId));
        AddParameter(command, "$points", DbValueConverters.DbNullIfNull(section.Points));
        AddParameter(command, "$item_limit", DbValueConverters.DbNullIfNull(section.ItemLimit));
        AddParameter(command, "$item_selection", DbValueConverters.DbNullIfNull(section.ItemSelection));
        AddParameter(command, "$solution_reference_id", DbValueConverters.DbNullIfNull(section.SolutionReferenceId));
        AddParameter(command, "$solution_reference", DbValueConverters.DbNullIfNull(section.SolutionReference));
        AddParameter(command, "$created_at", DbValueConverters.DbNullIfNull(section.CreatedAt));
        AddParameter(command, "$updated_at", DbValueConverters.DbNullIfNull(section.UpdatedAt));
    }

    /// <summary>
    /// id and worksheet_id are read with GetString and are treated as required. Text fields default
    /// to empty strings and SortOrder to 0, while MaterialId, Points and SolutionReference stay
    /// nullable. item_limit, item_selection and solution_reference_id are read only when HasColumn
    /// finds them, so a row without those columns still maps, with null in those fields. Missing
    /// timestamps fall back to the current UTC time at the moment of reading.
    /// </summary>
    private static WorksheetSection Map(SqliteDataReader reader)
    {
        return new WorksheetSection
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            WorksheetId = reader.GetString(reader.GetOrdinal("worksheet_id")),
            SortOrder = DbValueConverters.IntFromDb(reader["sort_order"]) ?? 0,
            SectionType = DbValueConverters.StringFromDb(reader["section_type"]) ?? string.Empty,
            Title = DbValueConverters.StringFromDb(reader["title"]) ?? string.Empty,
            Instructions = DbValueConverters.StringFromDb(reader["instructions"]) ?? string.Empty,
            Content = DbValueConverters.StringFromDb(reader["content"]) ?? string.Empty,
            MaterialId = DbValueConverters.StringFromDb(reader["material_id"]),
            Points = DbValueConverters.IntFromDb(reader["points"]),
            ItemLimit = HasColumn(reader, "item_limit") ? DbValueConverters.IntFromDb(reader["item_limit"]) : null,
            ItemSelection = HasColumn(reader, "item_selection") ? DbValueConverters.StringFromDb(reader["item_selection"]) : null,
            SolutionReferenceId = HasColumn(reader, "solution_reference_id") ? DbValueConverters.StringFromDb(reader["solution_reference_id"]) : null,
            SolutionReference = DbValueConverters.StringFromDb(reader["solution_reference"]),
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
        };
    }

    /// <summary>
    /// Compares each column name of the reader without regard to case; Map calls this three times
    /// for every row.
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
