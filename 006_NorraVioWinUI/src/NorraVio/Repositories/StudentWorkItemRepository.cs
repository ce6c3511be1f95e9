/*
 * Keeps each student work item as a JSON payload held by IStudentDataVault. The
 * student_vault_references table holds only the link from item id and evaluation id to the vault
 * reference. Writes serialize the item to UTF-8, store the bytes in the vault, then record the
 * returned reference; reads look up the reference, fetch the bytes and deserialize them. Replace
 * and update store the new payloads before switching references, delete those new payloads if the
 * database step throws, and delete the old payloads only once it succeeds. Payload byte buffers
 * are zeroed after use.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;
using NorraVio.WinUI.Services.Privacy;

namespace NorraVio.Repositories;

public sealed class StudentWorkItemRepository : RepositoryBase
{
    /// <summary>
    /// Used as entity_kind in the reference rows and passed to vault.Store, which keeps these rows
    /// apart from other kinds in the same table.
    /// </summary>
    private const string OwnerKind = "StudentWorkItem";
    /// <summary>
    /// Null when the one-argument constructor is used. Any path that reads or writes a payload then
    /// throws through RequireVault.
    /// </summary>
    private readonly IStudentDataVault? _vault;

    public StudentWorkItemRepository(IDatabaseConnectionFactory connectionFactory, IStudentDataVault? vault)
        : base(connectionFactory) => _vault = vault;
    public StudentWorkItemRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory) { }

    /// <summary>
    /// A blank id returns an empty list without opening a connection. Items whose payload the vault
    /// returns as null are dropped. The rest are sorted by CreatedAt, then by DisplayName ignoring
    /// case.
    /// </summary>
    public IReadOnlyList<StudentWorkItem> GetByEvaluationId(string evaluationId)
    {
        if (string.IsNullOrWhiteSpace(evaluationId)) return Array.Empty<StudentWorkItem>();
        using var connection = OpenConnection();
        return StudentVaultReferenceStore.List(connection, OwnerKind, evaluationId.Trim())
            .Select(Read).Where(item => item is not null).Cast<StudentWorkItem>()
            .OrderBy(item => item.CreatedAt).ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Mutates the caller's items. A blank Id gets a new 32-character hex GUID, EvaluationId is
    /// overwritten, CreatedAt is kept unless it is default, and UpdatedAt is set to now.
    /// </summary>
    public void ReplaceForEvaluation(string evaluationId, IReadOnlyList<StudentWorkItem> items)
    {
        var vault = RequireVault();
        if (string.IsNullOrWhiteSpace(evaluationId)) throw new RepositoryValidationException("Evaluation id is required.");
        items ??= Array.Empty<StudentWorkItem>();
        ValidateAggregateItems(items);
        DateTime now = DateTime.UtcNow;
        var newReferences = new List<string>();
        using var connection = OpenConnection();
        // The old references are captured before any change, so their payloads can be deleted once
        // the new ones are committed.
        List<string> oldReferences = StudentVaultReferenceStore.List(connection, OwnerKind, evaluationId).Select(row => row.VaultReference).ToList();
        try
        {
            // Payloads are stored before the transaction starts. If any Store throws, the catch
            // below deletes the payloads already stored.
            foreach (StudentWorkItem item in items)
            {
                item.Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id;
                item.EvaluationId = evaluationId;
                item.CreatedAt = item.CreatedAt == default ? now : item.CreatedAt;
                item.UpdatedAt = now;
                string reference = Store(vault, item);
                newReferences.Add(reference);
            }
            using SqliteTransaction transaction = connection.BeginTransaction();
            using (SqliteCommand delete = connection.CreateCommand())
            {
                delete.Transaction = transaction;
                delete.CommandText = "DELETE FROM student_vault_references WHERE entity_kind = $kind AND scope_a_id = $evaluation;";
                delete.Parameters.AddWithValue("$kind", OwnerKind);
                delete.Parameters.AddWithValue("$evaluation", evaluationId);
                delete.ExecuteNonQuery();
            }
            // newReferences[i] belongs to items[i] because the loop above added exactly one
            // reference per item, in the same order.
            for (int i = 0; i < items.Count; i++)
            {
                using SqliteCommand insert = connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandText = "INSERT INTO student_vault_references (entity_kind, entity_id, vault_reference, scope_a_id, scope_b_id, created_at_utc, updated_at_utc) VALUES ($kind, $id, $reference, $evaluation, $profile, $now, $now);";
                insert.Parameters.AddWithValue("$kind", OwnerKind);
                insert.Parameters.AddWithValue("$id", items[i].Id);
                insert.Parameters.AddWithValue("$reference", newReferences[i]);
                insert.Parameters.AddWithValue("$evaluation", evaluationId);
                insert.Parameters.AddWithValue("$profile", items[i].StudentProfileId ?? (object)DBNull.Value);
                insert.Parameters.AddWithValue("$now", now.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                insert.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        catch { foreach (string reference in newReferences) vault.Delete(reference); throw; }
        // Old payloads are deleted only after commit, so a failure earlier leaves the old
        // references pointing at payloads that still exist.
        foreach (string reference in oldReferences) vault.Delete(reference);
    }

    /// <summary>
    /// Null items are rejected. Blank ids are ignored because they receive fresh GUIDs. Ids are
    /// compared after trimming and case-sensitively: "a1" and " a1 " clash, but "A1" and "a1" do
    /// not.
    /// </summary>
    internal static void ValidateAggregateItems(IReadOnlyList<StudentWorkItem> items)
    {
        if (items.Any(item => item is null))
            throw new RepositoryValidationException("Student Work items cannot be null.");

        var identifiers = items
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .Select(item => item.Id.Trim())
            .ToList();
        if (identifiers.Count != identifiers.Distinct(StringComparer.Ordinal).Count())
        {
            throw new RepositoryValidationException(
                "Student Work item IDs must be unique within an Evaluation.");
        }
    }

    /// <summary>
    /// Works without a vault when no reference exists. The scopes are passed as null, so Read keeps
    /// the EvaluationId stored in the payload.
    /// </summary>
    public StudentWorkItem? GetById(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        using var connection = OpenConnection();
        string? reference = StudentVaultReferenceStore.GetReference(connection, OwnerKind, id.Trim());
        return reference is null ? null : Read(new StudentVaultReference(id.Trim(), reference, null, null));
    }

    /// <summary>
    /// A null extractedText or status keeps the previous value, but the job id and extraction time
    /// are always overwritten, even with null. Changing the source text resets the privacy-pass,
    /// feedback and review fields, so those results must be produced again.
    /// </summary>
    public void UpdateExtractionFields(string id, string? extractedText, string? textExtractionStatus, string? textExtractionJobId, DateTime? textExtractedAt)
    {
        var vault = RequireVault();
        StudentWorkItem item = GetById(id) ?? throw new InvalidOperationException("Student Work item was not found.");
        using var connection = OpenConnection();
        // The reference is read again on this connection so the old payload can be deleted after
        // the upsert succeeds.
        string oldReference = StudentVaultReferenceStore.GetReference(connection, OwnerKind, id) ?? throw new InvalidOperationException("Student Work item was not found.");
        item.ExtractedText = extractedText ?? item.ExtractedText;
        item.FilteredText = null;
        item.TextExtractionStatus = textExtractionStatus ?? item.TextExtractionStatus;
        item.TextExtractionJobId = textExtractionJobId;
        item.TextExtractedAt = textExtractedAt;
        item.PrivacyPassCompleted = false; item.PrivacyPassReportId = null;
        item.PrivacyPassStatus = "Stale after source text change"; item.PrivacyPassCompletedAt = null;
        item.ContainsSensitiveSupportData = false; item.FeedbackDraftText = null; item.FeedbackCreatedAt = null;
        item.FeedbackParseStatus = null; item.ReviewedFeedbackText = null; item.ReviewStatus = "None";
        item.ReviewedAt = null; item.ReviewerNote = null; item.UpdatedAt = DateTime.UtcNow;
        // Same order as in replace: store the new payload, repoint the row, delete the new payload
        // if that fails, and delete the old payload only on success.
        string newReference = Store(vault, item);
        try
        {
            StudentVaultReferenceStore.Upsert(connection, OwnerKind, item.Id, newReference, item.EvaluationId, item.StudentProfileId);
        }
        catch { vault.Delete(newReference); throw; }
        vault.Delete(oldReference);
    }

    /// <summary>
    /// Returns null when the vault has no payload, and callers drop such items. Id and the vault
    /// reference always come from the row; EvaluationId comes from the row only when it has one.
    /// The finally clause zeroes the buffer even when deserialization throws.
    /// </summary>
    private StudentWorkItem? Read(StudentVaultReference reference)
    {
        byte[]? payload = RequireVault().Read(reference.VaultReference);
        if (payload is null) return null;
        try
        {
            StudentWorkItem item = JsonSerializer.Deserialize<StudentWorkItem>(payload) ?? throw new InvalidOperationException("Encrypted Student Work payload is invalid.");
            item.Id = reference.EntityId;
            item.EvaluationId = reference.ScopeAId ?? item.EvaluationId;
            item.EncryptedPayloadReference = reference.VaultReference;
            return item;
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    /// <summary>
    /// The serialized buffer is zeroed whether vault.Store returns or throws.
    /// </summary>
    private static string Store(IStudentDataVault vault, StudentWorkItem item)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(item);
        try { return vault.Store(OwnerKind, item.Id, payload); }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    private IStudentDataVault RequireVault() =>
        _vault ?? throw new InvalidOperationException("Student-specific operations require the protected Student Vault.");
}
