/*
 * Stores and reads teaching materials in a SQLite materials table, and keeps a
 * one-row-per-material revision record next to each content write. Insert, Update and
 * SaveAggregate run inside ExecuteStorage. Each opens its own connection and transaction, does the
 * primary write, passes two named checkpoints and then commits. SaveAggregate also replaces the
 * material's parts inside that same transaction. The private write helpers share
 * AddMaterialParameters and PreserveMaterialRevision, and the revision table is created on demand
 * within the writing transaction. The read methods each open a fresh connection, run one SELECT
 * and map rows through MapMaterial, which accepts result sets that lack its optional columns.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Repositories;

public sealed class MaterialRepository : RepositoryBase
{
    public MaterialRepository(IDatabaseConnectionFactory connectionFactory)
        : base(connectionFactory)
    {
    }

    /// <summary>
    /// Inserts one material and its initial revision row as a single transaction. If anything
    /// throws before Commit, disposing the transaction rolls back both writes.
    /// </summary>
    public void Insert(Material entity)
    {
        ExecuteStorage("Material.Insert", () =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            Insert(connection, transaction, entity);
            // The two checkpoints are reached in this order after the row and revision writes and
            // before the commit, so both writes are still uncommitted at each point.
            Checkpoint("Material.Insert", RepositoryStorageFaultPoint.AfterPrimaryWrite);
            Checkpoint("Material.Insert", RepositoryStorageFaultPoint.BeforeCommit);
            transaction.Commit();
        });
    }

    /// <summary>
    /// Shares the caller's connection and transaction, so it can run alone through the public
    /// Insert or as part of SaveAggregate.
    /// </summary>
    private static void Insert(SqliteConnection connection, SqliteTransaction transaction, Material entity)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO materials (id, user_profile_id, classroom_id, sequence_id, lesson_id, subject_id, subject_text, school_year, title, material_type, studio_material_type, target_group, length, tone, learning_objective, source_type, language_code, content_text, summary_text, source_url, source_path, ocr_confidence, tags_json, metadata_json, source_material_id, variation_kind, variation_instructions, is_archived, created_at, updated_at)
VALUES ($id, $user_profile_id, $classroom_id, $sequence_id, $lesson_id, $subject_id, $subject_text, $school_year, $title, $material_type, $studio_material_type, $target_group, $length, $tone, $learning_objective, $source_type, $language_code, $content_text, $summary_text, $source_url, $source_path, $ocr_confidence, $tags_json, $metadata_json, $source_material_id, $variation_kind, $variation_instructions, $is_archived, $created_at, $updated_at);
""";
        AddMaterialParameters(command, entity);
        command.ExecuteNonQuery();
        // Passes the new content as both the baseline and the current text, so a freshly inserted
        // material starts at revision 1 with baseline equal to current.
        PreserveMaterialRevision(connection, transaction, entity.Id, entity.ContentText, entity.ContentText, isNew: true);
    }

    /// <summary>
    /// Updates an existing material by id in one transaction. A missing id throws from the inner
    /// Update, and because the transaction is then never committed, the revision write is undone
    /// too.
    /// </summary>
    public void Update(Material entity)
    {
        ExecuteStorage("Material.Update", () =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            Update(connection, transaction, entity);
            Checkpoint("Material.Update", RepositoryStorageFaultPoint.AfterPrimaryWrite);
            Checkpoint("Material.Update", RepositoryStorageFaultPoint.BeforeCommit);
            transaction.Commit();
        });
    }

    /// <summary>
    /// Reads the stored content and writes the revision row before it overwrites the material row.
    /// Done the other way round, the old text would already be gone when it is needed as the
    /// baseline candidate.
    /// </summary>
    private static void Update(SqliteConnection connection, SqliteTransaction transaction, Material entity)
    {
        // Returns null both when the id does not exist and when content_text is NULL. Only the
        // row-count check below tells these two cases apart.
        var previousContent = ReadExistingContent(connection, transaction, entity.Id);
        PreserveMaterialRevision(connection, transaction, entity.Id, previousContent, entity.ContentText, isNew: false);

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // created_at is not in the SET list, so an update keeps the original creation time even
        // though AddMaterialParameters also binds $created_at.
        command.CommandText = """
UPDATE materials SET user_profile_id = $user_profile_id, classroom_id = $classroom_id, sequence_id = $sequence_id, lesson_id = $lesson_id, subject_id = $subject_id, subject_text = $subject_text, school_year = $school_year, title = $title, material_type = $material_type, studio_material_type = $studio_material_type, target_group = $target_group, length = $length, tone = $tone, learning_objective = $learning_objective, source_type = $source_type, language_code = $language_code, content_text = $content_text, summary_text = $summary_text, source_url = $source_url, source_path = $source_path, ocr_confidence = $ocr_confidence, tags_json = $tags_json, metadata_json = $metadata_json, source_material_id = $source_material_id, variation_kind = $variation_kind, variation_instructions = $variation_instructions, is_archived = $is_archived, updated_at = $updated_at WHERE id = $id;
""";
        AddMaterialParameters(command, entity);
        // Exactly one row must change because id is the match key. Zero rows means the material is
        // absent, and the exception abandons the transaction, including the revision upsert
        // already run above.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException($"Material '{entity.Id}' was not found for update.");
        }
    }

    /// <summary>
    /// Looks up the current content_text inside the caller's transaction, so it sees the state that
    /// the following writes will replace.
    /// </summary>
    private static string? ReadExistingContent(SqliteConnection connection, SqliteTransaction transaction, string materialId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT content_text FROM materials WHERE id=$id LIMIT 1;";
        command.Parameters.AddWithValue("$id", materialId);
        var value = command.ExecuteScalar();
        // ExecuteScalar gives null when no row matches and DBNull when the column is NULL. Both
        // are turned into a C# null.
        return value is null or DBNull ? null : Convert.ToString(value);
    }

    /// <summary>
    /// Upserts the single revision row for a material, creates the table first if needed, and
    /// counts how many times the content text has actually changed.
    /// </summary>
    private static void PreserveMaterialRevision(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string materialId,
        string? baselineCandidate,
        string? currentContent,
        bool isNew)
    {
        using (var table = connection.CreateCommand())
        {
            table.Transaction = transaction;
            // Runs on every write inside the current transaction. With IF NOT EXISTS it does
            // nothing once the table exists.
            table.CommandText = """
CREATE TABLE IF NOT EXISTS material_revisions (
    material_id TEXT PRIMARY KEY,
    baseline_content_text TEXT NULL,
    current_content_text TEXT NULL,
    revision_number INTEGER NOT NULL DEFAULT 1,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    FOREIGN KEY (material_id) REFERENCES materials(id) ON DELETE CASCADE
);
""";
            table.ExecuteNonQuery();
        }

        // The "O" round-trip format gives an ISO 8601 UTC timestamp. The same value fills
        // created_at_utc and updated_at_utc on first insert.
        var now = DateTimeOffset.UtcNow.ToString("O");
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // baseline_content_text is set only when the row is first inserted, because the conflict
        // branch never touches it. revision_number goes up only when the text changes, and
        // COALESCE makes NULL and empty text count as equal. Example: current "A" at revision 1,
        // saved as "B" gives 2, then saved as "B" again stays at 2.
        command.CommandText = """
INSERT INTO material_revisions
(material_id,baseline_content_text,current_content_text,revision_number,created_at_utc,updated_at_utc)
VALUES ($id,$baseline,$current,1,$now,$now)
ON CONFLICT(material_id) DO UPDATE SET
    current_content_text=excluded.current_content_text,
    revision_number=CASE
        WHEN COALESCE(material_revisions.current_content_text,'') <> COALESCE(excluded.current_content_text,'')
        THEN material_revisions.revision_number + 1
        ELSE material_revisions.revision_number
    END,
    updated_at_utc=excluded.updated_at_utc;
""";
        command.Parameters.AddWithValue("$id", materialId);
        // A null baseline or current text is bound as DBNull, so the NULL-able columns receive SQL
        // NULL instead of an error.
        command.Parameters.AddWithValue("$baseline", baselineCandidate ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$current", currentContent ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$now", now);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Saves a material and its full list of parts atomically. isNew chooses between the insert
    /// path and the update path, and the parts are replaced after the material row is written.
    /// </summary>
    public void SaveAggregate(Material material, IReadOnlyList<MaterialPart> parts, bool isNew)
    {
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(parts);
        // Validated before any connection is opened, so a blank id fails without touching storage.
        if (string.IsNullOrWhiteSpace(material.Id))
        {
            throw new RepositoryValidationException("Material id is required.");
        }

        ExecuteStorage("Material.SaveAggregate", () =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            if (isNew)
            {
                // With isNew true and an id that already exists, the insert fails and no parts are
                // written.
                Insert(connection, transaction, material);
            }
            else
            {
                Update(connection, transaction, material);
            }

            Checkpoint("Material.SaveAggregate", RepositoryStorageFaultPoint.AfterPrimaryWrite);
            // Runs on the same connection and transaction, so the material row, its revision and
            // its parts commit together or not at all.
            MaterialPartRepository.ReplaceForMaterial(connection, transaction, material.Id, parts);
            Checkpoint("Material.SaveAggregate", RepositoryStorageFaultPoint.BeforeCommit);
            transaction.Commit();
        });
    }

    /// <summary>
    /// Returns null when no row has this id. Otherwise it maps the single matching row.
    /// </summary>
    public Material? GetById(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM materials WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using var reader = command.ExecuteReader();
        return reader.Read() ? MapMaterial(reader) : null;
    }

    /// <summary>
    /// Returns up to count non-archived materials, newest updated first, with created_at breaking
    /// ties.
    /// </summary>
    public List<Material> GetRecent(int count)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM materials WHERE is_archived = 0 ORDER BY updated_at DESC, created_at DESC LIMIT $count;";
        // SQLite treats a negative LIMIT as no limit. Clamping to 0 turns a negative count into an
        // empty list instead of returning every row.
        AddParameter(command, "$count", Math.Max(0, count));
        using var reader = command.ExecuteReader();
        var items = new List<Material>();
        while (reader.Read()) items.Add(MapMaterial(reader));
        return items;
    }

    public List<Material> GetRecentForClassroom(string classroomId, int count)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT * FROM materials
WHERE is_archived = 0 AND classroom_id = $classroom_id
ORDER BY updated_at DESC, created_at DESC
LIMIT $count;
""";
        AddParameter(command, "$classroom_id", classroomId);
        AddParameter(command, "$count", Math.Max(0, count));
        using var reader = command.ExecuteReader();
        var items = new List<Material>();
        while (reader.Read()) items.Add(MapMaterial(reader));
        return items;
    }

    /// <summary>
    /// The subject argument matches either the subject id or the free-text subject, so callers can
    /// pass either form.
    /// </summary>
    public List<Material> GetRecentForSubject(string subject, int count)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT * FROM materials
WHERE is_archived = 0 AND (subject_id = $subject OR subject_text = $subject)
ORDER BY updated_at DESC, created_at DESC
LIMIT $count;
""";
        AddParameter(command, "$subject", subject);
        AddParameter(command, "$count", Math.Max(0, count));
        using var reader = command.ExecuteReader();
        var items = new List<Material>();
        while (reader.Read()) items.Add(MapMaterial(reader));
        return items;
    }

    /// <summary>
    /// Combines the classroom filter and the either-form subject filter, with the same ordering and
    /// the same clamping of count.
    /// </summary>
    public List<Material> GetRecentForClassroomAndSubject(string classroomId, string subject, int count)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT * FROM materials
WHERE is_archived = 0 AND classroom_id = $classroom_id AND (subject_id = $subject OR subject_text = $subject)
ORDER BY updated_at DESC, created_at DESC
LIMIT $count;
""";
        AddParameter(command, "$classroom_id", classroomId);
        AddParameter(command, "$subject", subject);
        AddParameter(command, "$count", Math.Max(0, count));
        using var reader = command.ExecuteReader();
        var items = new List<Material>();
        while (reader.Read()) items.Add(MapMaterial(reader));
        return items;
    }

    /// <summary>
    /// Returns every row, with no limit. includeArchived decides whether archived materials are
    /// left out.
    /// </summary>
    public List<Material> GetAll(bool includeArchived = false)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = includeArchived
            ? "SELECT * FROM materials ORDER BY updated_at DESC, created_at DESC;"
            : "SELECT * FROM materials WHERE is_archived = 0 ORDER BY updated_at DESC, created_at DESC;";
        using var reader = command.ExecuteReader();
        var items = new List<Material>();
        while (reader.Read()) items.Add(MapMaterial(reader));
        return items;
    }

    /// <summary>
    /// COUNT(*) comes back as a 64-bit integer, and Convert.ToInt32 narrows it to int.
    /// </summary>
    public int CountAll(bool includeArchived = false)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = includeArchived
            ? "SELECT COUNT(*) FROM materials;"
            : "SELECT COUNT(*) FROM materials WHERE is_archived = 0;";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    public int CountByClassroom(string classroomId, bool includeArchived = false)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = includeArchived
            ? "SELECT COUNT(*) FROM materials WHERE classroom_id = $classroom_id;"
            : "SELECT COUNT(*) FROM materials WHERE classroom_id = $classroom_id AND is_archived = 0;";
        AddParameter(command, "$classroom_id", classroomId);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Builds lightweight library rows for browsing. An empty string switches off each filter, and
    /// the free text is matched as a substring over several columns.
    /// </summary>
    public List<MaterialLibraryProjection> SearchLibrary(
        string? searchText,
        string? materialType,
        string? subject,
        int limit = 500)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // NULLIF turns empty strings into NULL so that COALESCE falls through to the next choice.
        // For example, subject_text '' with subject_id NULL is shown as 'General'. The preview is
        // the first 160 characters of the content.
        command.CommandText = """
SELECT
    id,
    title,
    COALESCE(NULLIF(subject_text, ''), subject_id, 'General') AS subject_text,
    COALESCE(NULLIF(studio_material_type, ''), material_type, 'Material') AS display_material_type,
    COALESCE(NULLIF(target_group, ''), 'General learners') AS target_group,
    SUBSTR(COALESCE(content_text, ''), 1, 160) AS content_preview,
    created_at,
    updated_at
FROM materials
WHERE is_archived = 0
  AND ($material_type = '' OR studio_material_type = $material_type OR material_type = $material_type)
  AND ($subject = '' OR subject_text = $subject OR subject_id = $subject)
  AND ($search = '' OR title LIKE $pattern ESCAPE '\'
    OR subject_text LIKE $pattern ESCAPE '\'
    OR subject_id LIKE $pattern ESCAPE '\'
    OR studio_material_type LIKE $pattern ESCAPE '\'
    OR material_type LIKE $pattern ESCAPE '\'
    OR target_group LIKE $pattern ESCAPE '\'
    OR content_text LIKE $pattern ESCAPE '\')
ORDER BY updated_at DESC, created_at DESC
LIMIT $limit;
""";
        // Surrounding whitespace is dropped, and a null search becomes empty, which makes the
        // $search = '' check skip all the LIKE clauses.
        var normalizedSearch = searchText?.Trim() ?? string.Empty;
        AddParameter(command, "$search", normalizedSearch);
        // The escaped text is wrapped in % on both sides for a contains match. For example,
        // 50%_off becomes %50\%\_off%, so the % and _ are matched as literal characters.
        AddParameter(command, "$pattern", "%" + EscapeLike(normalizedSearch) + "%");
        AddParameter(command, "$material_type", NormalizeLibraryFilter(materialType));
        AddParameter(command, "$subject", NormalizeLibraryFilter(subject));
        // Keeps the row count between 1 and 5000. A limit of 0 returns 1 row, and 10000 returns
        // 5000.
        AddParameter(command, "$limit", Math.Clamp(limit, 1, 5000));

        using var reader = command.ExecuteReader();
        var items = new List<MaterialLibraryProjection>();
        while (reader.Read())
        {
            // The SQL already supplies fallbacks for most display columns. The C# fallbacks cover
            // any NULL that still gets through, such as a NULL title. Missing timestamps become
            // default(DateTime) rather than the current time.
            items.Add(new MaterialLibraryProjection
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                Title = DbValueConverters.StringFromDb(reader["title"]) ?? "Untitled material",
                SubjectText = DbValueConverters.StringFromDb(reader["subject_text"]) ?? "General",
                MaterialType = DbValueConverters.StringFromDb(reader["display_material_type"]) ?? "Material",
                TargetGroup = DbValueConverters.StringFromDb(reader["target_group"]) ?? "General learners",
                ContentPreview = DbValueConverters.StringFromDb(reader["content_preview"]) ?? string.Empty,
                CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? default,
                UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? default,
            });
        }

        return items;
    }

    /// <summary>
    /// Maps null, whitespace-only, or "All" in any letter case to the empty string that switches
    /// the filter off. Any other value is trimmed.
    /// </summary>
    private static string NormalizeLibraryFilter(string? value)
        => string.IsNullOrWhiteSpace(value) || string.Equals(value, "All", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : value.Trim();

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added for % and _ are not escaped a second
    /// time. This matches the ESCAPE '\' clause in SearchLibrary.
    /// </summary>
    private static string EscapeLike(string value)
        => value.Replace(@"\", @"\\", StringComparison.Ordinal)
            .Replace("%", @"\%", StringComparison.Ordinal)
            .Replace("_", @"\_", StringComparison.Ordinal);

    /// <summary>
    /// Uses the shared context query, so the result is ordered by update time and then by title,
    /// ignoring letter case.
    /// </summary>
    public List<Material> GetByClassroom(string classroomId, bool includeArchived = false)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = includeArchived
            ? SelectByContextWhere("classroom_id = $classroom_id")
            : SelectByContextWhere("classroom_id = $classroom_id AND is_archived = 0");
        AddParameter(command, "$classroom_id", classroomId);
        using var reader = command.ExecuteReader();
        var items = new List<Material>();
        while (reader.Read()) items.Add(MapMaterial(reader));
        return items;
    }

    /// <summary>
    /// Same as GetByClassroom with archived materials left out.
    /// </summary>
    public IReadOnlyList<Material> GetByClassroomId(string classroomId)
        => GetByClassroom(classroomId);

    /// <summary>
    /// Returns the non-archived materials of one sequence in the shared context order.
    /// </summary>
    public IReadOnlyList<Material> GetBySequenceId(string sequenceId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = SelectByContextWhere("sequence_id = $sequence_id AND is_archived = 0");
        AddParameter(command, "$sequence_id", sequenceId);
        using var reader = command.ExecuteReader();
        var items = new List<Material>();
        while (reader.Read()) items.Add(MapMaterial(reader));
        return items;
    }

    public IReadOnlyList<Material> GetByLessonId(string lessonId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = SelectByContextWhere("lesson_id = $lesson_id AND is_archived = 0");
        AddParameter(command, "$lesson_id", lessonId);
        using var reader = command.ExecuteReader();
        var items = new List<Material>();
        while (reader.Read()) items.Add(MapMaterial(reader));
        return items;
    }

    /// <summary>
    /// Unlike the other listings, this one sorts by creation time only.
    /// </summary>
    public List<Material> GetByUser(string userProfileId, bool includeArchived = false)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = includeArchived
            ? "SELECT * FROM materials WHERE user_profile_id = $user_profile_id ORDER BY created_at DESC;"
            : "SELECT * FROM materials WHERE user_profile_id = $user_profile_id AND is_archived = 0 ORDER BY created_at DESC;";
        AddParameter(command, "$user_profile_id", userProfileId);
        using var reader = command.ExecuteReader();
        var items = new List<Material>();
        while (reader.Read()) items.Add(MapMaterial(reader));
        return items;
    }

    public int CountByUser(string userProfileId, bool includeArchived = false)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = includeArchived
            ? "SELECT COUNT(*) FROM materials WHERE user_profile_id = $user_profile_id;"
            : "SELECT COUNT(*) FROM materials WHERE user_profile_id = $user_profile_id AND is_archived = 0;";
        AddParameter(command, "$user_profile_id", userProfileId);

        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Sets or clears the archived flag depending on isArchived. updated_at is bumped either way,
    /// which moves the material to the top of the "recent" lists. An unknown id matches no row and
    /// throws nothing.
    /// </summary>
    public void Archive(string id, bool isArchived = true)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE materials SET is_archived = $is_archived, updated_at = $updated_at WHERE id = $id;";
        AddParameter(command, "$id", id);
        AddParameter(command, "$is_archived", DbValueConverters.BoolToDb(isArchived));
        AddParameter(command, "$updated_at", DbValueConverters.DbNullIfNull(DateTime.UtcNow));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes the material row by id. An unknown id matches no row and throws nothing.
    /// </summary>
    public void Delete(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM materials WHERE id = $id;";
        AddParameter(command, "$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Binds every placeholder used by both the INSERT and the UPDATE, so any new column must be
    /// added here and to both SQL texts. A null value, including one for a required field, is bound
    /// as DBNull through AddStatic.
    /// </summary>
    private static void AddMaterialParameters(SqliteCommand command, Material entity)
    {
        AddStatic(command, "$id", entity.Id);
        AddStatic(command, "$user_profile_id", entity.UserProfileId);
        AddStatic(command, "$classroom_id", DbValueConverters.DbNullIfNull(entity.ClassroomId));
        AddStatic(command, "$sequence_id", DbValueConverters.DbNullIfNull(entity.SequenceId));
        AddStatic(command, "$lesson_id", DbValueConverters.DbNullIfNull(entity.LessonId));
        AddStatic(command, "$subject_id", entity.SubjectId);
        AddStatic(command, "$subject_text", DbValueConverters.DbNullIfNull(entity.SubjectText));
        AddStatic(command, "$school_year", DbValueConverters.DbNullIfNull(entity.SchoolYear));
        AddStatic(command, "$title", entity.Title);
        AddStatic(command, "$material_type", DbValueConverters.EnumToDb(entity.MaterialType));
        AddStatic(command, "$studio_material_type", DbValueConverters.DbNullIfNull(entity.StudioMaterialType));
        AddStatic(command, "$target_group", DbValueConverters.DbNullIfNull(entity.TargetGroup));
        AddStatic(command, "$length", DbValueConverters.DbNullIfNull(entity.Length));
        AddStatic(command, "$tone", DbValueConverters.DbNullIfNull(entity.Tone));
        AddStatic(command, "$learning_objective", DbValueConverters.DbNullIfNull(entity.LearningObjective));
        AddStatic(command, "$source_type", DbValueConverters.EnumToDb(entity.SourceType));
        AddStatic(command, "$language_code", DbValueConverters.DbNullIfNull(entity.LanguageCode));
        AddStatic(command, "$content_text", DbValueConverters.DbNullIfNull(entity.ContentText));
        AddStatic(command, "$summary_text", DbValueConverters.DbNullIfNull(entity.SummaryText));
        AddStatic(command, "$source_url", DbValueConverters.DbNullIfNull(entity.SourceUrl));
        AddStatic(command, "$source_path", DbValueConverters.DbNullIfNull(entity.SourcePath));
        AddStatic(command, "$ocr_confidence", DbValueConverters.DbNullIfNull(entity.OcrConfidence));
        AddStatic(command, "$tags_json", DbValueConverters.DbNullIfNull(entity.TagsJson));
        AddStatic(command, "$metadata_json", DbValueConverters.DbNullIfNull(entity.MetadataJson));
        AddStatic(command, "$source_material_id", DbValueConverters.DbNullIfNull(entity.SourceMaterialId));
        AddStatic(command, "$variation_kind", DbValueConverters.DbNullIfNull(entity.VariationKind));
        AddStatic(command, "$variation_instructions", DbValueConverters.DbNullIfNull(entity.VariationInstructions));
        AddStatic(command, "$is_archived", DbValueConverters.BoolToDb(entity.IsArchived));
        AddStatic(command, "$created_at", DbValueConverters.DbNullIfNull(entity.CreatedAt));
        AddStatic(command, "$updated_at", DbValueConverters.DbNullIfNull(entity.UpdatedAt));
    }

    /// <summary>
    /// Internal and static so that other code can map rows from its own SELECTs. Columns checked
    /// with HasColumn may be missing from the result set and then map to null. The remaining
    /// columns must be present, and the GetString ones must also be non-NULL or the read throws.
    /// </summary>
    internal static Material MapMaterial(SqliteDataReader reader)
    {
        return new Material
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            UserProfileId = reader.GetString(reader.GetOrdinal("user_profile_id")),
            ClassroomId = DbValueConverters.StringFromDb(reader["classroom_id"]),
            SequenceId = HasColumn(reader, "sequence_id") ? DbValueConverters.StringFromDb(reader["sequence_id"]) : null,
            LessonId = HasColumn(reader, "lesson_id") ? DbValueConverters.StringFromDb(reader["lesson_id"]) : null,
            SubjectId = reader.GetString(reader.GetOrdinal("subject_id")),
            SubjectText = HasColumn(reader, "subject_text") ? DbValueConverters.StringFromDb(reader["subject_text"]) : null,
            SchoolYear = DbValueConverters.StringFromDb(reader["school_year"]),
            Title = reader.GetString(reader.GetOrdinal("title")),
            MaterialType = DbValueConverters.EnumFromDb(reader["material_type"], MaterialType.Text),
            StudioMaterialType = HasColumn(reader, "studio_material_type") ? DbValueConverters.StringFromDb(reader["studio_material_type"]) : null,
            TargetGroup = HasColumn(reader, "target_group") ? DbValueConverters.StringFromDb(reader["target_group"]) : null,
            Length = HasColumn(reader, "length") ? DbValueConverters.StringFromDb(reader["length"]) : null,
            Tone = HasColumn(reader, "tone") ? DbValueConverters.StringFromDb(reader["tone"]) : null,
            LearningObjective = HasColumn(reader, "learning_objective") ? DbValueConverters.StringFromDb(reader["learning_objective"]) : null,
            SourceType = DbValueConverters.EnumFromDb(reader["source_type"], MaterialSourceType.Manual),
            LanguageCode = DbValueConverters.StringFromDb(reader["language_code"]),
            ContentText = DbValueConverters.StringFromDb(reader["content_text"]),
            SummaryText = DbValueConverters.StringFromDb(reader["summary_text"]),
            SourceUrl = DbValueConverters.StringFromDb(reader["source_url"]),
            SourcePath = DbValueConverters.StringFromDb(reader["source_path"]),
            OcrConfidence = DbValueConverters.DoubleFromDb(reader["ocr_confidence"]),
            TagsJson = DbValueConverters.StringFromDb(reader["tags_json"]),
            MetadataJson = DbValueConverters.StringFromDb(reader["metadata_json"]),
            SourceMaterialId = HasColumn(reader, "source_material_id") ? DbValueConverters.StringFromDb(reader["source_material_id"]) : null,
            VariationKind = HasColumn(reader, "variation_kind") ? DbValueConverters.StringFromDb(reader["variation_kind"]) : null,
            VariationInstructions = HasColumn(reader, "variation_instructions") ? DbValueConverters.StringFromDb(reader["variation_instructions"]) : null,
            IsArchived = DbValueConverters.BoolFromDb(reader["is_archived"]),
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
        };
    }

    /// <summary>
    /// Puts DBNull in place of a C# null, because a parameter with a null value cannot be bound.
    /// </summary>
    private static void AddStatic(SqliteCommand command, string name, object? value)
        => command.Parameters.AddWithValue(name, value ?? DBNull.Value);

    /// <summary>
    /// The clause is pasted straight into the SQL, so callers pass fixed text with $ placeholders
    /// and bind the values separately. Rows with the same timestamps are ordered by title, ignoring
    /// letter case.
    /// </summary>
    private static string SelectByContextWhere(string whereClause)
        => $"SELECT * FROM materials WHERE {whereClause} ORDER BY updated_at DESC, created_at DESC, title COLLATE NOCASE ASC;";

    /// <summary>
    /// A linear, case-insensitive scan of the reader's column names. MapMaterial calls it once per
    /// guarded column for every row it maps.
    /// </summary>
    private static bool HasColumn(SqliteDataReader reader, string columnName)
    {
        for (var index = 0; index < reader.FieldCount; index++)
        {
            if (string.Equals(reader.GetName(index), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
