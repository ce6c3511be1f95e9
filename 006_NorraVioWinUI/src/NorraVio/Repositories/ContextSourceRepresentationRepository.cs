/*
 * Stores and updates the alternative versions of a context item's source (original file, extracted
 * text, transcripts, teacher edits) as rows in one SQLite table, and tracks their review state and
 * which row is preferred. Every public method opens its own connection and runs EnsureSchema
 * first, so callers need no setup order, though EnsureSchemaAndBackfill also converts older
 * context_items data into rows. Writes that change the preferred row run ClearPreferred and then
 * Insert or Update inside one transaction, so each item ends with at most one preferred row from
 * that call. Rows are written through Bind and read back through Map, which store enums as names
 * and timestamps as round-trip strings.
 */
using System.Security.Cryptography;
using System.Text;
using NorraVio.Persistence.Repositories;
using NorraVio.WinUI.Models;
using Microsoft.Data.Sqlite;
namespace NorraVio.Repositories;
public sealed class ContextSourceRepresentationRepository : RepositoryBase
{
    public ContextSourceRepresentationRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory) { }

    /// <summary>
    /// Creates the table and then converts legacy rows in one transaction, so a failure partway
    /// through commits nothing. Items that already have any representation are skipped by
    /// BackfillLegacy's query, so calling this again adds nothing for them.
    /// </summary>
    public void EnsureSchemaAndBackfill()
    {
        using var connection = OpenConnection(); using var transaction = connection.BeginTransaction();
        EnsureSchema(connection, transaction); BackfillLegacy(connection, transaction); transaction.Commit();
    }

    /// <summary>
    /// Returns every representation of the item, or an empty list when there are none. Order: the
    /// preferred row first, then higher versions, then newer creation time. The time is compared as
    /// text; "O" strings sort in time order when they share the same offset.
    /// </summary>
    public IReadOnlyList<ContextSourceRepresentation> GetByContextItemId(string contextItemId)
    {
        using var connection = OpenConnection(); EnsureSchema(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM context_source_representations WHERE context_item_id=$context_item_id ORDER BY is_preferred DESC, version DESC, created_at_utc DESC;";
        AddParameter(command, "$context_item_id", contextItemId);
        using var reader = command.ExecuteReader(); var values = new List<ContextSourceRepresentation>();
        while (reader.Read()) values.Add(Map(reader));
        return values;
    }

    /// <summary>
    /// Writes ContentHash and UpdatedAtUtc back onto the caller's object before inserting. When the
    /// new row is preferred, every existing row of the item loses its flag first in the same
    /// transaction, so the item keeps a single preferred row.
    /// </summary>
    public void Add(ContextSourceRepresentation representation)
    {
        ArgumentNullException.ThrowIfNull(representation);
        if (string.IsNullOrWhiteSpace(representation.ContextItemId)) throw new ArgumentException("Context item id is required.", nameof(representation));
        representation.ContentHash = Hash(representation.Content); representation.UpdatedAtUtc = DateTimeOffset.UtcNow;
        using var connection = OpenConnection(); EnsureSchema(connection); using var transaction = connection.BeginTransaction();
        if (representation.IsPreferred) ClearPreferred(connection, transaction, representation.ContextItemId);
        Insert(connection, transaction, representation); transaction.Commit();
    }

    /// <summary>
    /// Marks an existing row accepted and makes it the only preferred row of its item. A row
    /// already marked TeacherEdited becomes EditedAccepted rather than Accepted. A rejected row
    /// cannot be accepted here and throws instead. An unknown id throws KeyNotFoundException from
    /// GetRequired before anything is written.
    /// </summary>
    public ContextSourceRepresentation Accept(string contextItemId, string representationId, DateTimeOffset reviewedAtUtc)
    {
        using var connection = OpenConnection(); EnsureSchema(connection); using var transaction = connection.BeginTransaction();
        var item = GetRequired(connection, transaction, contextItemId, representationId);
        if (item.ReviewState == SourceRepresentationReviewState.Rejected) throw new InvalidOperationException("A rejected representation must be reprocessed before it can be accepted.");
        item.ReviewState = item.TeacherEdited ? SourceRepresentationReviewState.EditedAccepted : SourceRepresentationReviewState.Accepted;
        item.TeacherReviewedAtUtc = reviewedAtUtc; item.IsPreferred = true; item.UpdatedAtUtc = reviewedAtUtc;
        // ClearPreferred has to run before Update, because it clears the flag on every row of the
        // item; run afterwards it would also clear the flag just set on this row.
        ClearPreferred(connection, transaction, contextItemId); Update(connection, transaction, item); transaction.Commit(); return item;
    }

    /// <summary>
    /// Leaves the parent row unchanged and inserts a new teacher-edited row that points to the
    /// parent, copies its source fingerprint, takes the next version and becomes the preferred row.
    /// For example, an item with versions 1 and 2 gets version 3 here.
    /// </summary>
    public ContextSourceRepresentation EditedAccept(string contextItemId, string parentRepresentationId, string teacherText, DateTimeOffset reviewedAtUtc)
    {
        if (string.IsNullOrWhiteSpace(teacherText)) throw new ArgumentException("Teacher-edited text is required.", nameof(teacherText));
        using var connection = OpenConnection(); EnsureSchema(connection); using var transaction = connection.BeginTransaction();
        var parent = GetRequired(connection, transaction, contextItemId, parentRepresentationId);
        var version = GetNextVersion(connection, transaction, contextItemId);
        // "N" formats the Guid as 32 hex digits with no hyphens.
        var item = new ContextSourceRepresentation {
            RepresentationId = Guid.NewGuid().ToString("N"), ContextItemId = contextItemId, Kind = SourceRepresentationKind.TeacherEdited, Content = teacherText,
            ParentRepresentationId = parent.RepresentationId, SourceFingerprint = parent.SourceFingerprint, ContentHash = Hash(teacherText),
            ProducerKind = SourceRepresentationProducerKind.Teacher, ProducerIdentity = "Teacher", ProcessingMethod = "TeacherEdit",
            CreatedAtUtc = reviewedAtUtc, UpdatedAtUtc = reviewedAtUtc, ProcessingState = SourceRepresentationProcessingState.Completed,
            ReviewState = SourceRepresentationReviewState.EditedAccepted, TeacherEdited = true, TeacherReviewedAtUtc = reviewedAtUtc,
            Version = version, IsPreferred = true
        };
        ClearPreferred(connection, transaction, contextItemId); Insert(connection, transaction, item); transaction.Commit(); return item;
    }

    /// <summary>
    /// Only this row changes. No other row of the item is made preferred, so after rejecting the
    /// preferred row the item may have no preferred row at all.
    /// </summary>
    public void Reject(string contextItemId, string representationId, DateTimeOffset rejectedAtUtc)
    {
        using var connection = OpenConnection(); EnsureSchema(connection); using var transaction = connection.BeginTransaction();
        var item = GetRequired(connection, transaction, contextItemId, representationId);
        item.ReviewState = SourceRepresentationReviewState.Rejected; item.IsPreferred = false; item.UpdatedAtUtc = rejectedAtUtc;
        Update(connection, transaction, item); transaction.Commit();
    }

    /// <summary>
    /// Forces the row into review-required, needs-review and not preferred before Add. Because
    /// IsPreferred is false, Add does not clear the flag on other rows, so the current preferred
    /// row stays preferred.
    /// </summary>
    public ContextSourceRepresentation AddReprocessed(ContextSourceRepresentation representation)
    {
        representation.ReviewState = SourceRepresentationReviewState.ReviewRequired; representation.ProcessingState = SourceRepresentationProcessingState.GeneratedNeedsReview; representation.IsPreferred = false;
        Add(representation); return representation;
    }

    /// <summary>
    /// Idempotent DDL that runs before each public operation. The optional transaction lets it run
    /// inside the transaction of EnsureSchemaAndBackfill, while the other methods run it before
    /// theirs. The table declares that rows are deleted with their context item and that a deleted
    /// parent leaves children with a NULL parent id. The index columns match the ordering used by
    /// GetByContextItemId.
    /// </summary>
    private static void EnsureSchema(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand(); command.Transaction = transaction;
        command.CommandText = """
CREATE TABLE IF NOT EXISTS context_source_representations (
    representation_id TEXT PRIMARY KEY,
    context_item_id TEXT NOT NULL,
    kind TEXT NOT NULL,
    content TEXT NULL,
    content_reference TEXT NULL,
    parent_representation_id TEXT NULL,
    source_fingerprint TEXT NOT NULL DEFAULT '',
    content_hash TEXT NOT NULL DEFAULT '',
    producer_kind TEXT NOT NULL,
    producer_identity TEXT NOT NULL DEFAULT '',
    processing_method TEXT NOT NULL DEFAULT '',
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    processing_state TEXT NOT NULL,
    review_state TEXT NOT NULL,
    teacher_edited INTEGER NOT NULL DEFAULT 0,
    teacher_reviewed_at_utc TEXT NULL,
    version INTEGER NOT NULL DEFAULT 1,
    is_preferred INTEGER NOT NULL DEFAULT 0,
    is_stale INTEGER NOT NULL DEFAULT 0,
    metadata_json TEXT NOT NULL DEFAULT '{}',
    FOREIGN KEY (context_item_id) REFERENCES context_items(id) ON DELETE CASCADE,
    FOREIGN KEY (parent_representation_id) REFERENCES context_source_representations(representation_id) ON DELETE SET NULL
);
CREATE INDEX IF NOT EXISTS idx_context_source_representations_item
    ON context_source_representations(context_item_id, is_preferred DESC, version DESC);
""";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Turns each context item that has no representation yet into up to three rows. There is an
    /// original-file row when a file path exists, an extracted-text row when extracted text exists,
    /// and a transcript row when transcript text exists. Versions count up from 1 in that order.
    /// For example, an item with a path, text and a transcript gets versions 1, 2 and 3, and one
    /// with only text and a transcript gets versions 1 and 2.
    /// </summary>
    private static void BackfillLegacy(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var contextCommand = connection.CreateCommand(); contextCommand.Transaction = transaction;
        contextCommand.CommandText = """
SELECT ci.id, ci.source_kind, ci.file_path, ci.metadata_json, ci.created_at, ci.updated_at,
       cid.extracted_text, cid.transcript_text
FROM context_items ci
LEFT JOIN context_item_data cid ON cid.context_item_id=ci.id
WHERE NOT EXISTS (
    SELECT 1 FROM context_source_representations csr WHERE csr.context_item_id=ci.id
);
""";
        // All rows are read into memory and the reader is closed before any insert. As a result,
        // no write runs on the connection while this SELECT over the same table is still open.
        // Missing timestamps become the current time and a missing source kind becomes an empty
        // string.
        using var reader = contextCommand.ExecuteReader(); var rows = new List<LegacyRow>();
        while (reader.Read()) rows.Add(new LegacyRow(reader.GetString(0), reader.IsDBNull(1) ? "" : reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3), reader.IsDBNull(4) ? DateTimeOffset.UtcNow : DateTimeOffset.Parse(reader.GetString(4)), reader.IsDBNull(5) ? DateTimeOffset.UtcNow : DateTimeOffset.Parse(reader.GetString(5)), reader.IsDBNull(6) ? null : reader.GetString(6), reader.IsDBNull(7) ? null : reader.GetString(7)));
        reader.Close();
        foreach (var old in rows)
        {
            var version = 1;
            // The original-file row stores only the path as a content reference and is never
            // preferred.
            if (!string.IsNullOrWhiteSpace(old.FilePath)) Insert(connection, transaction, NewLegacy(old, version++, SourceRepresentationKind.OriginalFile, null, old.FilePath, SourceRepresentationProducerKind.Original, SourceRepresentationReviewState.NotReviewed, false));
            if (!string.IsNullOrWhiteSpace(old.ExtractedText))
            {
                var isNote = old.SourceKind.Equals("Note", StringComparison.OrdinalIgnoreCase);
                // An item whose source kind is "Note" (case-insensitive) stores its text as an
                // original written note, and any other kind stores it as extractor output. The
                // text row is preferred only when the item has no transcript.
                Insert(connection, transaction, NewLegacy(old, version++, isNote ? SourceRepresentationKind.WrittenNote : SourceRepresentationKind.ExtractedText, old.ExtractedText, null, isNote ? SourceRepresentationProducerKind.Original : SourceRepresentationProducerKind.Extractor, SourceRepresentationReviewState.Accepted, string.IsNullOrWhiteSpace(old.TranscriptText)));
            }
            if (!string.IsNullOrWhiteSpace(old.TranscriptText))
            {
                // Statuses are mapped by exact-case match. Any value other than Accepted,
                // EditedAccepted or Rejected becomes ReviewRequired. The transcript row is
                // preferred only when accepted or edited-accepted, and an edited one is stored as
                // a teacher-produced TeacherEdited row.
                var status = ContextTranscriptReviewMetadata.GetReviewStatus(old.MetadataJson, old.TranscriptText);
                var edited = status.Equals("EditedAccepted", StringComparison.OrdinalIgnoreCase);
                var review = status switch { "Accepted" => SourceRepresentationReviewState.Accepted, "EditedAccepted" => SourceRepresentationReviewState.EditedAccepted, "Rejected" => SourceRepresentationReviewState.Rejected, _ => SourceRepresentationReviewState.ReviewRequired };
                // Uses version without incrementing, because the transcript is the last row built
                // for this item.
                Insert(connection, transaction, NewLegacy(old, version, edited ? SourceRepresentationKind.TeacherEdited : InferTranscriptKind(old), ContextTranscriptReviewMetadata.RemoveLegacyReviewHeader(old.TranscriptText), null, edited ? SourceRepresentationProducerKind.Teacher : SourceRepresentationProducerKind.Legacy, review, review is SourceRepresentationReviewState.Accepted or SourceRepresentationReviewState.EditedAccepted));
            }
        }
    }

    /// <summary>
    /// Chooses the transcript kind from the lowercased file extension, so "scan.PDF" gives ".pdf"
    /// and OcrVisionTranscript. Audio extensions give AudioTranscript. A missing path or any other
    /// extension gives LegacyAmbiguous.
    /// </summary>
    private static SourceRepresentationKind InferTranscriptKind(LegacyRow row)
    {
        var extension = Path.GetExtension(row.FilePath ?? "").ToLowerInvariant();
        return extension switch { ".wav" or ".mp3" or ".m4a" or ".ogg" or ".flac" or ".webm" => SourceRepresentationKind.AudioTranscript, ".pdf" => SourceRepresentationKind.OcrVisionTranscript, ".jpg" or ".png" or ".bmp" or ".jpeg" => SourceRepresentationKind.OcrVisionTranscript, _ => SourceRepresentationKind.LegacyAmbiguous };
    }

    /// <summary>
    /// Builds one backfilled row with the legacy item's timestamps. Processing is
    /// GeneratedNeedsReview only for ReviewRequired rows and Completed otherwise. The reviewed time
    /// is the item's update time only for accepted or edited-accepted rows, and TeacherEdited is
    /// set only for the TeacherEdited kind.
    /// </summary>
    private static ContextSourceRepresentation NewLegacy(LegacyRow row, int version, SourceRepresentationKind kind, string? content, string? reference, SourceRepresentationProducerKind producer, SourceRepresentationReviewState review, bool preferred) => new() {
        RepresentationId = DeterministicId(row.Id, kind, version), ContextItemId = row.Id, Kind = kind, Content = content, ContentReference = reference, ContentHash = Hash(content),
        ProducerKind = producer, ProducerIdentity = "LegacyBackfillV1", ProcessingMethod = "LegacyCompatibility", CreatedAtUtc = row.CreatedAtUtc, UpdatedAtUtc = row.UpdatedAtUtc,
        ProcessingState = review == SourceRepresentationReviewState.ReviewRequired ? SourceRepresentationProcessingState.GeneratedNeedsReview : SourceRepresentationProcessingState.Completed,
        ReviewState = review, TeacherEdited = kind == SourceRepresentationKind.TeacherEdited, TeacherReviewedAtUtc = review is SourceRepresentationReviewState.Accepted or SourceRepresentationReviewState.EditedAccepted ? row.UpdatedAtUtc : null,
        Version = version, IsPreferred = preferred, MetadataJson = "{}"
    };

    /// <summary>
    /// The id depends only on item id, kind and version, so rebuilding the same legacy row gives
    /// the same id and INSERT OR IGNORE skips it. It hashes "id\0kind\0version" with SHA-256 and
    /// keeps the first 32 hex characters (16 bytes), in lowercase.
    /// </summary>
    private static string DeterministicId(string contextItemId, SourceRepresentationKind kind, int version) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{contextItemId}\0{kind}\0{version}"))).Substring(0, 32).ToLowerInvariant();

    private static void Insert(SqliteConnection connection, SqliteTransaction transaction, ContextSourceRepresentation item)
    {
        using var command = connection.CreateCommand(); command.Transaction = transaction;
        // OR IGNORE means a row whose representation_id already exists is skipped without an
        // error, and the existing row is kept unchanged.
        command.CommandText = """
INSERT OR IGNORE INTO context_source_representations
(representation_id,context_item_id,kind,content,content_reference,parent_representation_id,source_fingerprint,content_hash,
 producer_kind,producer_identity,processing_method,created_at_utc,updated_at_utc,processing_state,review_state,
 teacher_edited,teacher_reviewed_at_utc,version,is_preferred,is_stale,metadata_json)
VALUES
($id,$context,$kind,$content,$reference,$parent,$fingerprint,$hash,$producer,$producer_identity,$method,$created,$updated,
 $processing,$review,$edited,$reviewed,$version,$preferred,$stale,$metadata);
""";
        Bind(command, item); command.ExecuteNonQuery();
    }

    private static void Update(SqliteConnection connection, SqliteTransaction transaction, ContextSourceRepresentation item)
    {
        using var command = connection.CreateCommand(); command.Transaction = transaction;
        // Only the review, preferred, stale and metadata columns and the two timestamps columns
        // change; kind, content, version and parent stay as inserted. Matching on both ids keeps a
        // representation id from updating a row of another item.
        command.CommandText = """
UPDATE context_source_representations SET review_state=$review, teacher_edited=$edited,
teacher_reviewed_at_utc=$reviewed, updated_at_utc=$updated, is_preferred=$preferred,
is_stale=$stale, metadata_json=$metadata WHERE representation_id=$id AND context_item_id=$context;
""";
        // Any result other than one affected row throws, which rolls the caller's uncommitted
        // transaction back when it is disposed.
        Bind(command, item); if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Representation update did not affect exactly one row.");
    }

    /// <summary>
    /// Enums are stored by name, timestamps as "O" round-trip strings, nulls as DBNull and booleans
    /// as 0 or 1. Blank metadata is stored as "{}" to match the column default.
    /// </summary>
    private static void Bind(SqliteCommand command, ContextSourceRepresentation item)
    {
        command.Parameters.AddWithValue("$id", item.RepresentationId); command.Parameters.AddWithValue("$context", item.ContextItemId); command.Parameters.AddWithValue("$kind", item.Kind.ToString()); command.Parameters.AddWithValue("$content", (object?)item.Content ?? DBNull.Value); command.Parameters.AddWithValue("$reference", (object?)item.ContentReference ?? DBNull.Value); command.Parameters.AddWithValue("$parent", (object?)item.ParentRepresentationId ?? DBNull.Value);
        command.Parameters.AddWithValue("$fingerprint", item.SourceFingerprint); command.Parameters.AddWithValue("$hash", item.ContentHash); command.Parameters.AddWithValue("$producer", item.ProducerKind.ToString()); command.Parameters.AddWithValue("$producer_identity", item.ProducerIdentity); command.Parameters.AddWithValue("$method", item.ProcessingMethod);
        command.Parameters.AddWithValue("$created", item.CreatedAtUtc.ToString("O")); command.Parameters.AddWithValue("$updated", item.UpdatedAtUtc.ToString("O")); command.Parameters.AddWithValue("$processing", item.ProcessingState.ToString()); command.Parameters.AddWithValue("$review", item.ReviewState.ToString()); command.Parameters.AddWithValue("$edited", item.TeacherEdited ? 1 : 0);
        command.Parameters.AddWithValue("$reviewed", (object?)item.TeacherReviewedAtUtc?.ToString("O") ?? DBNull.Value); command.Parameters.AddWithValue("$version", item.Version); command.Parameters.AddWithValue("$preferred", item.IsPreferred ? 1 : 0); command.Parameters.AddWithValue("$stale", item.IsStale ? 1 : 0); command.Parameters.AddWithValue("$metadata", string.IsNullOrWhiteSpace(item.MetadataJson) ? "{}" : item.MetadataJson);
    }

    /// <summary>
    /// Clears the flag on every row of the item, including the row that the caller is about to
    /// insert or update.
    /// </summary>
    private static void ClearPreferred(SqliteConnection connection, SqliteTransaction? transaction, string contextItemId)
    {
        using var command = connection.CreateCommand(); command.Transaction = transaction; command.CommandText = "UPDATE context_source_representations SET is_preferred=0 WHERE context_item_id=$id;"; command.Parameters.AddWithValue("$id", contextItemId); command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads inside the caller's transaction, so the row it returns is the one the later Update
    /// will change. Throws KeyNotFoundException when the id does not belong to the given item.
    /// </summary>
    private static ContextSourceRepresentation GetRequired(SqliteConnection connection, SqliteTransaction? transaction, string contextItemId, string representationId)
    {
        using var command = connection.CreateCommand(); command.Transaction = transaction; command.CommandText = "SELECT * FROM context_source_representations WHERE context_item_id=$context AND representation_id=$id LIMIT 1;"; command.Parameters.AddWithValue("$context", contextItemId); command.Parameters.AddWithValue("$id", representationId);
        using var reader = command.ExecuteReader(); if (!reader.Read()) throw new KeyNotFoundException("Representation was not found."); return Map(reader);
    }

    /// <summary>
    /// COALESCE turns an item with no rows into version 1, and versions 1 to 3 give 4.
    /// ExecuteScalar returns a 64-bit integer, so Convert.ToInt32 narrows it.
    /// </summary>
    private static int GetNextVersion(SqliteConnection connection, SqliteTransaction? transaction, string contextItemId)
    {
        using var command = connection.CreateCommand(); command.Transaction = transaction; command.CommandText = "SELECT COALESCE(MAX(version),0)+1 FROM context_source_representations WHERE context_item_id=$id;"; command.Parameters.AddWithValue("$id", contextItemId); return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Text columns that may be NULL become null or their defaults. An enum name that does not
    /// parse falls back to LegacyAmbiguous, Legacy, NotStarted or NotReviewed. A missing reviewed
    /// time fails TryParse and maps to null.
    /// </summary>
    private static ContextSourceRepresentation Map(SqliteDataReader reader) => new() {
        RepresentationId = reader.GetString(reader.GetOrdinal("representation_id")), ContextItemId = reader.GetString(reader.GetOrdinal("context_item_id")), Kind = Parse(reader, "kind", SourceRepresentationKind.LegacyAmbiguous), Content = ReadNullable(reader, "content"), ContentReference = ReadNullable(reader, "content_reference"), ParentRepresentationId = ReadNullable(reader, "parent_representation_id"),
        SourceFingerprint = ReadNullable(reader, "source_fingerprint") ?? "", ContentHash = ReadNullable(reader, "content_hash") ?? "", ProducerKind = Parse(reader, "producer_kind", SourceRepresentationProducerKind.Legacy), ProducerIdentity = ReadNullable(reader, "producer_identity") ?? "", ProcessingMethod = ReadNullable(reader, "processing_method") ?? "",
        CreatedAtUtc = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("created_at_utc"))), UpdatedAtUtc = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("updated_at_utc"))), ProcessingState = Parse(reader, "processing_state", SourceRepresentationProcessingState.NotStarted), ReviewState = Parse(reader, "review_state", SourceRepresentationReviewState.NotReviewed),
        TeacherEdited = reader.GetInt32(reader.GetOrdinal("teacher_edited")) != 0, TeacherReviewedAtUtc = DateTimeOffset.TryParse(ReadNullable(reader, "teacher_reviewed_at_utc"), out var d) ? d : null, Version = reader.GetInt32(reader.GetOrdinal("version")), IsPreferred = reader.GetInt32(reader.GetOrdinal("is_preferred")) != 0, IsStale = reader.GetInt32(reader.GetOrdinal("is_stale")) != 0, MetadataJson = ReadNullable(reader, "metadata_json") ?? "{}"
    };

    /// <summary>
    /// Parses case-insensitively; the column must hold text, because GetString is called before
    /// parsing.
    /// </summary>
    private static T Parse<T>(SqliteDataReader reader, string column, T fallback) where T : struct => Enum.TryParse<T>(reader.GetString(reader.GetOrdinal(column)), true, out var value) ? value : fallback;
    private static string? ReadNullable(SqliteDataReader reader, string column){var ordinal=reader.GetOrdinal(column);return reader.IsDBNull(ordinal)?null:reader.GetString(ordinal);}
    /// <summary>
    /// Null or empty content hashes to an empty string. Other content gives 64 uppercase hex
    /// characters, unlike the lowercase ids from DeterministicId.
    /// </summary>
    private static string Hash(string? content) => string.IsNullOrEmpty(content) ? "" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)));
    private sealed record LegacyRow(string Id, string SourceKind, string? FilePath, string? MetadataJson, DateTimeOffset CreatedAtUtc, DateTimeOffset UpdatedAtUtc, string? ExtractedText, string? TranscriptText);
}
