/*
 * Reads and writes three SQLite tables: the text chunks of a material, material collections, and
 * the items that belong to a collection. Each repository method opens its own connection from the
 * base class, runs one parameterized statement, and disposes the connection, command and reader on
 * return, so no state or transaction is shared between calls. Rows become model objects field by
 * field. Nullable text and time columns go through DbValueConverters. A missing time is replaced
 * by the current UTC time at read time.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Persistence.Repositories;
using NorraVio.Models;

namespace NorraVio.Repositories;

/// <summary>
/// Stores and loads the ordered chunks of one material; every query and delete is keyed by
/// material_id.
/// </summary>
public sealed class MaterialChunkRepository : RepositoryBase
{
    public MaterialChunkRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory)
    {
    }

    /// <summary>
    /// Inserts one chunk in a single statement; every column gets its own named parameter, so the
    /// order of the calls below does not have to match the column list.
    /// </summary>
    public void Insert(MaterialChunk entity)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"INSERT INTO material_chunks (id, material_id, chunk_index, title, content_text, keywords_json, estimated_level, page_reference, created_at) VALUES ($id, $material_id, $chunk_index, $title, $content_text, $keywords_json, $estimated_level, $page_reference, $created_at);";
        AddStatic(command, "$id", entity.Id);
        AddStatic(command, "$material_id", entity.MaterialId);
        AddStatic(command, "$chunk_index", entity.ChunkIndex);
        // Optional fields pass through DbNullIfNull before binding, and AddStatic also turns a
        // null reference into DBNull.Value.
        AddStatic(command, "$title", DbValueConverters.DbNullIfNull(entity.Title));
        AddStatic(command, "$content_text", entity.ContentText);
        AddStatic(command, "$keywords_json", DbValueConverters.DbNullIfNull(entity.KeywordsJson));
        AddStatic(command, "$estimated_level", DbValueConverters.DbNullIfNull(entity.EstimatedLevel));
        AddStatic(command, "$page_reference", DbValueConverters.DbNullIfNull(entity.PageReference));
        AddStatic(command, "$created_at", DbValueConverters.DbNullIfNull(entity.CreatedAt));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns chunks in reading order: chunk_index ascending, with created_at breaking ties
    /// between equal indexes. An unknown material_id gives an empty list, not null.
    /// </summary>
    public List<MaterialChunk> GetByMaterial(string materialId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM material_chunks WHERE material_id = $material_id ORDER BY chunk_index ASC, created_at ASC;";
        AddParameter(command, "$material_id", materialId);
        using var reader = command.ExecuteReader();
        var items = new List<MaterialChunk>();
        while (reader.Read())
        {
            // Id, material_id, chunk_index and content_text are read with typed getters as
            // required values. The other columns go through the converters, and a null CreatedAt
            // becomes DateTime.UtcNow, so such a row shows a different time on each read.
            items.Add(new MaterialChunk
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                MaterialId = reader.GetString(reader.GetOrdinal("material_id")),
                ChunkIndex = reader.GetInt32(reader.GetOrdinal("chunk_index")),
                Title = DbValueConverters.StringFromDb(reader["title"]),
                ContentText = reader.GetString(reader.GetOrdinal("content_text")),
                KeywordsJson = DbValueConverters.StringFromDb(reader["keywords_json"]),
                EstimatedLevel = DbValueConverters.StringFromDb(reader["estimated_level"]),
                PageReference = DbValueConverters.StringFromDb(reader["page_reference"]),
                CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow
            });
        }

        return items;
    }

    /// <summary>
    /// Removes every chunk of the material in one statement; a material with no chunks deletes
    /// nothing and raises nothing here.
    /// </summary>
    public void DeleteByMaterial(string materialId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM material_chunks WHERE material_id = $material_id;";
        AddParameter(command, "$material_id", materialId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Binds by name with AddWithValue, so the SQLite type comes from the runtime type of the
    /// value; a null becomes DBNull.Value so the column is stored as NULL.
    /// </summary>
    private static void AddStatic(SqliteCommand command, string name, object? value)
        => command.Parameters.AddWithValue(name, value ?? DBNull.Value);
}

/// <summary>
/// Read-only access to collections: one by id, or all of a user's.
/// </summary>
public sealed class MaterialCollectionRepository : RepositoryBase
{
    public MaterialCollectionRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory)
    {
    }

    public MaterialCollection? GetById(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM material_collections WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using var reader = command.ExecuteReader();
        // Unknown id: the reader has no row and the method returns null instead of throwing.
        if (!reader.Read())
        {
            return null;
        }

        return new MaterialCollection
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            UserProfileId = reader.GetString(reader.GetOrdinal("user_profile_id")),
            ClassroomId = DbValueConverters.StringFromDb(reader["classroom_id"]),
            SubjectId = DbValueConverters.StringFromDb(reader["subject_id"]),
            Title = reader.GetString(reader.GetOrdinal("title")),
            Description = DbValueConverters.StringFromDb(reader["description"]),
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
        };
    }

    /// <summary>
    /// Lists a user's collections newest first, by created_at descending.
    /// </summary>
    public List<MaterialCollection> GetByUser(string userProfileId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM material_collections WHERE user_profile_id = $user_profile_id ORDER BY created_at DESC;";
        AddParameter(command, "$user_profile_id", userProfileId);
        using var reader = command.ExecuteReader();
        var collections = new List<MaterialCollection>();
        while (reader.Read())
        {
            collections.Add(new MaterialCollection
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                UserProfileId = reader.GetString(reader.GetOrdinal("user_profile_id")),
                ClassroomId = DbValueConverters.StringFromDb(reader["classroom_id"]),
                SubjectId = DbValueConverters.StringFromDb(reader["subject_id"]),
                Title = reader.GetString(reader.GetOrdinal("title")),
                Description = DbValueConverters.StringFromDb(reader["description"]),
                CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
                UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
            });
        }

        return collections;
    }
}

public sealed class MaterialCollectionItemRepository : RepositoryBase
{
    public MaterialCollectionItemRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory)
    {
    }

    /// <summary>
    /// Returns a collection's entries ordered by sort_order, then created_at for equal sort orders,
    /// so an unset or duplicated sort_order still gives a stable sequence. An unknown collection
    /// gives an empty list.
    /// </summary>
    public List<MaterialCollectionItem> GetByCollection(string collectionId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM material_collection_items WHERE collection_id = $collection_id ORDER BY sort_order ASC, created_at ASC;";
        AddParameter(command, "$collection_id", collectionId);
        using var reader = command.ExecuteReader();
        var items = new List<MaterialCollectionItem>();
        while (reader.Read())
        {
            items.Add(new MaterialCollectionItem
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                CollectionId = reader.GetString(reader.GetOrdinal("collection_id")),
                MaterialId = reader.GetString(reader.GetOrdinal("material_id")),
                SortOrder = reader.GetInt32(reader.GetOrdinal("sort_order")),
                CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow
            });
        }

        return items;
    }
}
