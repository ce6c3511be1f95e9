/*
 * Stores the ordered parts of a material in SQLite. Reads return parts sorted by sort_order, then
 * by creation time. ReplaceForMaterial deletes every existing part of a material and inserts the
 * given list in one transaction. An internal overload of it takes the caller's connection and
 * transaction so a larger save can include it. Parameters are bound through the local AddStatic
 * helper.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;
using static NorraVio.Persistence.Repositories.RepositoryBase;

namespace NorraVio.Repositories;

/// <summary>SQLite-backed CRUD for material_parts (structured sequence material).</summary>
public sealed class MaterialPartRepository : RepositoryBase
{
    private const string InsertSql =
        "INSERT INTO material_parts (id, material_id, part_kind, title, content, sort_order, created_at, updated_at) VALUES ($id, $material_id, $part_kind, $title, $content, $sort_order, $created_at, $updated_at);";

    public MaterialPartRepository(IDatabaseConnectionFactory connectionFactory)
        : base(connectionFactory)
    {
    }

    public IReadOnlyList<MaterialPart> GetByMaterialId(string materialId)
    {
        // A null or blank id returns an empty list without opening a connection.
        if (string.IsNullOrWhiteSpace(materialId))
        {
            return [];
        }

        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM material_parts WHERE material_id = $material_id ORDER BY sort_order ASC, created_at ASC;";
        AddParameter(command, "$material_id", materialId);
        using SqliteDataReader reader = command.ExecuteReader();
        List<MaterialPart> list = [];
        while (reader.Read())
        {
            list.Add(Map(reader));
        }

        return list;
    }

    /// <summary>
    /// Inserts the part as given: unlike ReplaceForMaterial, it does not fill in a blank Id or set
    /// MaterialId.
    /// </summary>
    public void Insert(MaterialPart part)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = InsertSql;
        AddPartParameters(command, part);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Wraps the replacement in its own transaction. If an insert throws, the transaction is
    /// disposed without Commit, so the earlier delete is rolled back and the old parts remain.
    /// </summary>
    public void ReplaceForMaterial(string materialId, IReadOnlyList<MaterialPart> parts)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();
        ReplaceForMaterial(connection, transaction, materialId, parts);
        transaction.Commit();
    }

    /// <summary>
    /// Runs on the caller's transaction and never commits. An empty list just removes all parts of
    /// the material.
    /// </summary>
    internal static void ReplaceForMaterial(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string materialId,
        IReadOnlyList<MaterialPart> parts)
    {
        using SqliteCommand delete = connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText = "DELETE FROM material_parts WHERE material_id = $material_id;";
        AddParameter(delete, "$material_id", materialId);
        delete.ExecuteNonQuery();

        foreach (MaterialPart part in parts)
        {
            // Changes the caller's objects: each part is assigned this material id, and a part
            // with a blank Id gets a new 32-character hex GUID with no hyphens. The caller can
            // read the stored ids afterwards.
            part.MaterialId = materialId;
            if (string.IsNullOrWhiteSpace(part.Id))
            {
                part.Id = Guid.NewGuid().ToString("N");
            }

            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = InsertSql;
            AddPartParameters(command, part);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Runs without a transaction; an id with no parts deletes nothing and raises no error.
    /// </summary>
    public void DeleteByMaterialId(string materialId)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "DELETE FROM material_parts WHERE material_id = $material_id;";
        AddParameter(command, "$material_id", materialId);
        command.ExecuteNonQuery();
    }

    private static void AddPartParameters(SqliteCommand command, MaterialPart part)
    {
        // PartKind and the ids are passed as they are; AddStatic still turns a null into a
        // database NULL.
        AddStatic(command, "$id", part.Id);
        AddStatic(command, "$material_id", part.MaterialId);
        AddStatic(command, "$part_kind", part.PartKind);
        AddStatic(command, "$title", DbValueConverters.DbNullIfNull(part.Title));
        AddStatic(command, "$content", DbValueConverters.DbNullIfNull(part.Content));
        AddStatic(command, "$sort_order", part.SortOrder);
        AddStatic(command, "$created_at", DbValueConverters.DbNullIfNull(part.CreatedAt));
        AddStatic(command, "$updated_at", DbValueConverters.DbNullIfNull(part.UpdatedAt));
    }

    /// <summary>
    /// A NULL title or content reads as an empty string, a NULL sort order as 0, and NULL
    /// timestamps as the current UTC time.
    /// </summary>
    private static MaterialPart Map(SqliteDataReader reader)
    {
        return new MaterialPart
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            MaterialId = reader.GetString(reader.GetOrdinal("material_id")),
            PartKind = reader.GetString(reader.GetOrdinal("part_kind")),
            Title = DbValueConverters.StringFromDb(reader["title"]) ?? "",
            Content = DbValueConverters.StringFromDb(reader["content"]) ?? "",
            SortOrder = DbValueConverters.IntFromDb(reader["sort_order"]) ?? 0,
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
        };
    }

    private static void AddStatic(SqliteCommand command, string name, object? value)
    {
        // Replaces null with DBNull.Value, so a null value is stored as SQL NULL rather than left
        // unbound.
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }
}
