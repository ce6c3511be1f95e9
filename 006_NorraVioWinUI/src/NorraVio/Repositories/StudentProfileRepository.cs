/*
 * Stores student profiles as serialized payloads in a data vault, while SQLite keeps only the
 * reference row, keyed by profile id and scoped by classroom id. Every public method runs under
 * one per-instance lock and opens its own connection. Writes store the new vault payload first and
 * then upsert the reference; if that upsert fails, the fresh vault entry is deleted, and older
 * entries are deleted only after the new reference is saved. Reads go from reference to vault to
 * deserialized profile, and every payload buffer is zeroed once it has been used.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;
using NorraVio.WinUI.Services.Privacy;

namespace NorraVio.Repositories;

public sealed class StudentProfileRepository : RepositoryBase
{
    /// <summary>
    /// The same value is the entity_kind in the reference table and the owner kind passed to the
    /// vault.
    /// </summary>
    private const string OwnerKind = "StudentProfile";
    private readonly IStudentDataVault _vault;
    /// <summary>
    /// Serializes operations within this instance only; other instances or processes are not
    /// coordinated by it.
    /// </summary>
    private readonly object _gate = new();

    public StudentProfileRepository(IDatabaseConnectionFactory connectionFactory, IStudentDataVault vault) : base(connectionFactory) =>
        _vault = vault ?? throw new ArgumentNullException(nameof(vault));

    public IReadOnlyList<StudentProfile> GetByClassroomId(string classroomId)
    {
        if (string.IsNullOrWhiteSpace(classroomId)) return Array.Empty<StudentProfile>();
        lock (_gate)
        {
            using var connection = OpenConnection();
            // Profiles whose vault payload is missing, or whose stored ClassroomId differs from
            // the trimmed argument, are silently dropped. The result is re-sorted
            // case-insensitively by display name.
            return StudentVaultReferenceStore.List(connection, OwnerKind, scopeAId: classroomId.Trim())
                .Select(reference => Read(reference, classroomId.Trim()))
                .Where(profile => profile is not null)
                .Cast<StudentProfile>()
                .OrderBy(profile => profile.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    public StudentProfile? GetById(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        lock (_gate)
        {
            using var connection = OpenConnection();
            var reference = StudentVaultReferenceStore.GetReference(connection, OwnerKind, id.Trim());
            // A null classroom is passed, so GetById returns the profile whatever classroom it
            // names.
            return reference is null ? null : Read(new StudentVaultReference(id.Trim(), reference, null, null), null);
        }
    }

    /// <summary>
    /// Only the count is computed, and it comes from GetByClassroomId, so unreadable profiles are
    /// not counted.
    /// </summary>
    public StudentProfileAggregateSummary GetAggregateSummary(string classroomId) =>
        new(GetByClassroomId(classroomId).Count, 0, string.Empty, string.Empty, DateTime.UtcNow);

    public void Insert(StudentProfile student)
    {
        ArgumentNullException.ThrowIfNull(student);
        lock (_gate)
        {
            // These assignments mutate the caller's object. A blank id becomes 32 hex digits with
            // no hyphens, and an existing CreatedAt is kept.
            student.Id = string.IsNullOrWhiteSpace(student.Id) ? Guid.NewGuid().ToString("N") : student.Id;
            student.CreatedAt = student.CreatedAt == default ? DateTime.UtcNow : student.CreatedAt;
            student.UpdatedAt = DateTime.UtcNow;

            using var connection = OpenConnection();
            // Validation runs before the vault write, so a missing classroom leaves nothing to
            // clean up.
            ValidateClassroom(connection, student.ClassroomId);
            var reference = Store(student);
            try
            {
                StudentVaultReferenceStore.Upsert(connection, OwnerKind, student.Id, reference, student.ClassroomId, null);
            }
            catch
            {
                // Removes the entry stored just above so that no vault entry is left without a
                // reference row. The bare throw keeps the original exception.
                _vault.Delete(reference);
                throw;
            }
        }
    }

    public void Update(StudentProfile student)
    {
        ArgumentNullException.ThrowIfNull(student);
        // The id is not trimmed here, so it must match the stored entity_id exactly.
        if (string.IsNullOrWhiteSpace(student.Id)) throw new RepositoryValidationException("Student profile id is required.");
        lock (_gate)
        {
            using var connection = OpenConnection();
            ValidateClassroom(connection, student.ClassroomId);
            var oldReference = StudentVaultReferenceStore.GetReference(connection, OwnerKind, student.Id);
            if (oldReference is null)
                throw new RepositoryValidationException("The protected student profile no longer exists.");
            student.UpdatedAt = DateTime.UtcNow;
            var newReference = Store(student);
            try
            {
                StudentVaultReferenceStore.Upsert(connection, OwnerKind, student.Id, newReference, student.ClassroomId, null);
            }
            catch
            {
                _vault.Delete(newReference);
                throw;
            }
            // The old payload is removed only after the reference row points to the new one, so a
            // failed upsert leaves the old profile readable.
            _vault.Delete(oldReference);
        }
    }

    public void Delete(string id)
    {
        // A blank id does nothing, and an unknown id deletes no rows and no vault entries.
        if (string.IsNullOrWhiteSpace(id)) return;
        lock (_gate)
        {
            using var connection = OpenConnection();
            foreach (var reference in StudentVaultReferenceStore.Delete(connection, OwnerKind, entityId: id.Trim()))
                _vault.Delete(reference);
        }
    }

    public void ReplaceForClassroom(string classroomId, IReadOnlyList<StudentProfile> students)
    {
        if (string.IsNullOrWhiteSpace(classroomId)) return;
        // A null list counts as empty, which removes every profile in the classroom.
        students ??= Array.Empty<StudentProfile>();
        lock (_gate)
        {
            using var connection = OpenConnection();
            var normalized = classroomId.Trim();
            ValidateClassroom(connection, normalized);
            using var transaction = connection.BeginTransaction();
            // Old rows are removed inside the transaction, but their vault entries are kept until
            // after Commit, so a rollback still finds them.
            var oldReferences = StudentVaultReferenceStore.Delete(connection, OwnerKind, scopeAId: normalized);
            var newReferences = new List<string>();
            try
            {
                foreach (var student in students)
                {
                    student.Id = string.IsNullOrWhiteSpace(student.Id) ? Guid.NewGuid().ToString("N") : student.Id;
                    // Every incoming profile is forced into the normalized classroom, whatever it
                    // carried before.
                    student.ClassroomId = normalized;
                    student.CreatedAt = student.CreatedAt == default ? DateTime.UtcNow : student.CreatedAt;
                    student.UpdatedAt = DateTime.UtcNow;
                    var reference = Store(student);
                    newReferences.Add(reference);
                    StudentVaultReferenceStore.Upsert(connection, OwnerKind, student.Id, reference, normalized, null);
                }
                transaction.Commit();
            }
            catch
            {
                // Only entries created in this call are undone; the uncommitted row changes are
                // rolled back when the transaction is disposed.
                foreach (var reference in newReferences) _vault.Delete(reference);
                throw;
            }
            // Runs only after a successful Commit.
            foreach (var reference in oldReferences) _vault.Delete(reference);
        }
    }

    private StudentProfile? Read(StudentVaultReference reference, string? requiredClassroomId)
    {
        var payload = _vault.Read(reference.VaultReference);
        // A null payload from the vault means the profile is treated as absent.
        if (payload is null) return null;
        try
        {
            var profile = StudentProfilePayloadMapper.Deserialize(payload);
            if (!string.IsNullOrWhiteSpace(requiredClassroomId) && !string.Equals(profile.ClassroomId, requiredClassroomId, StringComparison.Ordinal))
                return null;
            // The id always comes from the reference row, overriding whatever id was stored in the
            // payload.
            profile.Id = reference.EntityId;
            return profile;
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload); }
    }

    /// <summary>
    /// Serializes the profile, hands it to the vault under the owner kind and profile id, and
    /// returns the new reference. The finally block zeroes the serialized buffer on both success
    /// and failure.
    /// </summary>
    private string Store(StudentProfile profile)
    {
        var payload = StudentProfilePayloadMapper.Serialize(profile);
        try { return _vault.Store(OwnerKind, profile.Id, payload); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload); }
    }

    private static void ValidateClassroom(SqliteConnection connection, string classroomId)
    {
        if (string.IsNullOrWhiteSpace(classroomId)) throw new RepositoryValidationException("A classroom is required for a student profile.");
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM classrooms WHERE id = $id;";
        command.Parameters.AddWithValue("$id", classroomId);
        // COUNT must be exactly 1. The id is compared as given, so callers that skip trimming need
        // an exact match.
        if (Convert.ToInt32(command.ExecuteScalar()) != 1) throw new RepositoryValidationException("The selected classroom no longer exists.");
    }
}
