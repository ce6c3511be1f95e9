/*
 * Keeps links from a context item to targets such as lessons, prompts or generated output in a
 * SQLite table, and removes them softly through an is_deleted flag. Each public method opens its
 * own connection and runs EnsureSchema before its statement, so the table and its indexes are
 * created on first use. Add writes a row through Bind, reads rebuild rows through Map, and Remove
 * and UndoRemove share SetDeleted, which flips the flag and stamps updated_at_utc.
 * GetDeleteWarnings filters the active links that GetActiveBySource returns for one source.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Persistence.Repositories;
using NorraVio.WinUI.Models;

namespace NorraVio.Repositories;

public sealed class ContextSourceLinkRepository : RepositoryBase
{
    public ContextSourceLinkRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory) { }

    public void Add(ContextSourceLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        // LinkId is not checked here; a repeated LinkId makes the insert fail on the primary key
        // with a SqliteException.
        if (string.IsNullOrWhiteSpace(link.ContextItemId) || string.IsNullOrWhiteSpace(link.TargetId))
            throw new ArgumentException("Source and target identities are required.", nameof(link));

        using var connection = OpenConnection();
        EnsureSchema(connection);
        using var command = connection.CreateCommand();
        // Links always start active, because is_deleted is the literal 0, and both timestamps come
        // from the link itself rather than the clock.
        command.CommandText = """
            INSERT INTO context_source_links
            (link_id,context_item_id,link_kind,target_id,representation_id,usage_type,usage_extent,content_hash,created_at_utc,updated_at_utc,is_deleted)
            VALUES ($id,$source,$kind,$target,$representation,$usage,$extent,$hash,$created,$updated,0);
            """;
        Bind(command, link);
        command.ExecuteNonQuery();
    }

    public bool Remove(string linkId, DateTimeOffset removedAtUtc) => SetDeleted(linkId, true, removedAtUtc);
    public bool UndoRemove(string linkId, DateTimeOffset restoredAtUtc) => SetDeleted(linkId, false, restoredAtUtc);

    public IReadOnlyList<ContextSourceLink> GetActiveBySource(string contextItemId)
    {
        using var connection = OpenConnection();
        EnsureSchema(connection);
        using var command = connection.CreateCommand();
        // Ordering compares the round-trip text written by Bind, so it follows time order when the
        // stored offsets agree.
        command.CommandText = "SELECT * FROM context_source_links WHERE context_item_id=$id AND is_deleted=0 ORDER BY created_at_utc;";
        command.Parameters.AddWithValue("$id", contextItemId);
        using var reader = command.ExecuteReader();
        var results = new List<ContextSourceLink>();
        while (reader.Read()) results.Add(Map(reader));
        return results;
    }

    /// <summary>
    /// Only Lesson, Prompt and GeneratedOutput links give a warning, each formatted like "Prompt:
    /// p-42". An unknown source or one with no such active link yields an empty list.
    /// </summary>
    public IReadOnlyList<string> GetDeleteWarnings(string contextItemId) =>
        GetActiveBySource(contextItemId)
            .Where(link => link.LinkKind is ContextSourceLinkKind.Lesson or ContextSourceLinkKind.Prompt or ContextSourceLinkKind.GeneratedOutput)
            .Select(link => $"{link.LinkKind}: {link.TargetId}")
            .ToList();

    /// <summary>
    /// The WHERE clause matches on link_id alone, so removing an already removed link still returns
    /// true and refreshes updated_at_utc. An unknown id matches no row and returns false.
    /// </summary>
    private bool SetDeleted(string linkId, bool deleted, DateTimeOffset atUtc)
    {
        using var connection = OpenConnection();
        EnsureSchema(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE context_source_links SET is_deleted=$deleted, updated_at_utc=$updated WHERE link_id=$id;";
        command.Parameters.AddWithValue("$deleted", deleted ? 1 : 0);
        command.Parameters.AddWithValue("$updated", atUtc.ToString("O"));
        command.Parameters.AddWithValue("$id", linkId);
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// When the connection enforces foreign keys, ON DELETE RESTRICT blocks deleting a context item
    /// that still has link rows, soft-deleted ones included. The two indexes serve lookups by
    /// source or by target, narrowed by flag and kind.
    /// </summary>
    private static void EnsureSchema(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS context_source_links (
                link_id TEXT PRIMARY KEY,
                context_item_id TEXT NOT NULL,
                link_kind TEXT NOT NULL,
                target_id TEXT NOT NULL,
                representation_id TEXT NULL,
                usage_type TEXT NOT NULL DEFAULT '',
                usage_extent TEXT NOT NULL DEFAULT 'EntireSource',
                content_hash TEXT NOT NULL DEFAULT '',
                created_at_utc TEXT NOT NULL,
                updated_at_utc TEXT NOT NULL,
                is_deleted INTEGER NOT NULL DEFAULT 0,
                FOREIGN KEY (context_item_id) REFERENCES context_items(id) ON DELETE RESTRICT,
                FOREIGN KEY (representation_id) REFERENCES context_source_representations(representation_id) ON DELETE SET NULL
            );
            CREATE INDEX IF NOT EXISTS idx_context_source_links_source
                ON context_source_links(context_item_id, is_deleted, link_kind);
            CREATE INDEX IF NOT EXISTS idx_context_source_links_target
                ON context_source_links(target_id, is_deleted, link_kind);
            """;
        command.ExecuteNonQuery();
    }

    private static void Bind(SqliteCommand command, ContextSourceLink link)
    {
        command.Parameters.AddWithValue("$id", link.LinkId);
        command.Parameters.AddWithValue("$source", link.ContextItemId);
        // Enums are stored by name, and Map parses them back ignoring case.
        command.Parameters.AddWithValue("$kind", link.LinkKind.ToString());
        command.Parameters.AddWithValue("$target", link.TargetId);
        // A missing representation is written as SQL NULL through DBNull, which the ON DELETE SET
        // NULL rule also produces.
        command.Parameters.AddWithValue("$representation", (object?)link.RepresentationId ?? DBNull.Value);
        command.Parameters.AddWithValue("$usage", link.UsageType);
        command.Parameters.AddWithValue("$extent", link.UsageExtent.ToString());
        command.Parameters.AddWithValue("$hash", link.ContentHash);
        command.Parameters.AddWithValue("$created", link.CreatedAtUtc.ToString("O"));
        command.Parameters.AddWithValue("$updated", link.UpdatedAtUtc.ToString("O"));
    }

    /// <summary>
    /// Kind or extent text that no longer parses becomes the enum default instead of throwing,
    /// while malformed timestamps make DateTimeOffset.Parse throw.
    /// </summary>
    private static ContextSourceLink Map(SqliteDataReader reader) => new()
    {
        LinkId = reader.GetString(reader.GetOrdinal("link_id")),
        ContextItemId = reader.GetString(reader.GetOrdinal("context_item_id")),
        LinkKind = Enum.TryParse<ContextSourceLinkKind>(reader.GetString(reader.GetOrdinal("link_kind")), true, out var linkKind) ? linkKind : default,
        TargetId = reader.GetString(reader.GetOrdinal("target_id")),
        RepresentationId = ReadNullable(reader, "representation_id"),
        UsageType = ReadNullable(reader, "usage_type") ?? string.Empty,
        UsageExtent = Enum.TryParse<SourceUsageExtent>(reader.GetString(reader.GetOrdinal("usage_extent")), true, out var extent) ? extent : default,
        ContentHash = ReadNullable(reader, "content_hash") ?? string.Empty,
        CreatedAtUtc = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("created_at_utc"))),
        UpdatedAtUtc = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("updated_at_utc"))),
        IsDeleted = reader.GetInt32(reader.GetOrdinal("is_deleted")) != 0
    };

    /// <summary>
    /// Returns null for SQL NULL, so callers can substitute their own fallback, as Map does with
    /// string.Empty.
    /// </summary>
    private static string? ReadNullable(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }
}
