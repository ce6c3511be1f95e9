/*
 * Cross-checks the student vault's payload metadata against the reference rows in the SQLite table
 * student_vault_references and reports each mismatch it finds. Inspect loads the vault metadata
 * and the database references, then flags references with no payload, payloads nobody references,
 * payloads that cannot be read back, and owners with more than one referenced payload. It returns
 * these issues in a report stamped with the diagnostic mode and the current UTC time. Reference
 * strings are compared ordinally throughout, and owners are grouped by an ordinal (kind, id) key.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using NorraVio.Persistence.Repositories;

namespace NorraVio.WinUI.Services.Privacy;

public sealed class StudentDataVaultConsistencyService
{
    private readonly IDatabaseConnectionFactory _connectionFactory;
    private readonly IStudentDataVault _vault;

    public StudentDataVaultConsistencyService(IDatabaseConnectionFactory connectionFactory, IStudentDataVault vault)
    {
        _connectionFactory = connectionFactory;
        _vault = vault;
    }

    public StudentDataVaultConsistencyReport Inspect(
        StudentDataVaultDiagnosticMode mode = StudentDataVaultDiagnosticMode.Manual)
    {
        var issues = new List<StudentDataVaultConsistencyIssue>();
        var metadata = _vault.GetRecordMetadata();
        // ToDictionary throws ArgumentException if the vault returns two metadata items with the
        // same reference, so metadata references must be unique.
        var metadataByReference = metadata.ToDictionary(item => item.Reference, StringComparer.Ordinal);
        // Returns an empty list when the reference column is absent, in which case every vault
        // payload is reported below as orphaned.
        var references = ReadTeachingReferences();
        foreach (var reference in references)
        {
            if (!metadataByReference.ContainsKey(reference.Reference))
            {
                issues.Add(new StudentDataVaultConsistencyIssue(
                    StudentDataVaultConsistencyIssueKind.TeachingReferenceMissingVaultPayload,
                    reference.OwnerKind,
                    reference.OwnerId,
                    reference.Reference,
                    "A protected teaching reference has no matching vault payload. Recovery is required."));
            }
        }

        // Duplicate reference rows collapse into one entry here; the set is used both for the
        // orphan check and for counting active versions per owner.
        var referenced = references.Select(item => item.Reference).ToHashSet(StringComparer.Ordinal);
        foreach (var record in metadata)
        {
            if (!referenced.Contains(record.Reference))
            {
                issues.Add(new StudentDataVaultConsistencyIssue(
                    StudentDataVaultConsistencyIssueKind.OrphanVaultPayload,
                    record.OwnerKind,
                    record.OwnerId,
                    record.Reference,
                    "An unreferenced encrypted payload is retained for explicit review or quarantine."));
            }

            // A single record can be reported both as orphaned and as undecryptable, since both
            // checks run for every metadata item.
            try
            {
                var payload = _vault.Read(record.Reference);
                if (payload is null)
                {
                    // A null payload is routed into the same catch as a thrown read failure, so
                    // both are reported as decryption failures.
                    throw new InvalidOperationException();
                }

                // Wipes the decrypted bytes as soon as the readability check passes, so no
                // plaintext is kept in the array.
                CryptographicOperations.ZeroMemory(payload);
            }
            catch
            {
                issues.Add(new StudentDataVaultConsistencyIssue(
                    StudentDataVaultConsistencyIssueKind.PayloadDecryptionFailed,
                    record.OwnerKind,
                    record.OwnerId,
                    record.Reference,
                    "An encrypted payload cannot be decrypted by the current Windows user profile."));
            }
        }

        // Only referenced payloads count toward the total. For example, an owner with versions A,
        // B and C where A and B are referenced yields one issue with an empty reference, while
        // unreferenced C adds nothing here.
        foreach (var group in metadata.GroupBy(
                     item => (item.OwnerKind, item.OwnerId),
                     new OwnerKeyComparer()))
        {
            if (group.Count(item => referenced.Contains(item.Reference)) > 1)
            {
                issues.Add(new StudentDataVaultConsistencyIssue(
                    StudentDataVaultConsistencyIssueKind.MultipleActiveVersions,
                    group.Key.OwnerKind,
                    group.Key.OwnerId,
                    string.Empty,
                    "Multiple encrypted versions are actively referenced for one protected owner."));
            }
        }

        ReadMigrationIssues(issues);
        return new StudentDataVaultConsistencyReport(mode, DateTime.UtcNow, issues);
    }

    private IReadOnlyList<TeachingReference> ReadTeachingReferences()
    {
        using var conn = _connectionFactory.OpenConnection();
        var result = new List<TeachingReference>();
        // Checking the schema first means a database without this column yields no references
        // instead of a query error.
        if (!TableHasColumn(conn, "student_vault_references", "vault_reference"))
        {
            return result;
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT entity_kind, entity_id, vault_reference FROM student_vault_references;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // GetString throws if any of these three columns holds NULL, which aborts the whole
            // inspection.
            result.Add(new TeachingReference(reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        }

        return result;
    }

    private void ReadMigrationIssues(ICollection<StudentDataVaultConsistencyIssue> issues)
    {
        using var conn = _connectionFactory.OpenConnection();
    }

    private static bool TableHasColumn(SqliteConnection connection, string table, string column)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({table});";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private sealed record TeachingReference(string OwnerKind, string OwnerId, string Reference);

    /// <summary>
    /// Gives the owner grouping an ordinal, case-sensitive key, matching the ordinal comparison
    /// used for references.
    /// </summary>
    private sealed class OwnerKeyComparer : IEqualityComparer<(string OwnerKind, string OwnerId)>
    {
        public bool Equals((string OwnerKind, string OwnerId) x, (string OwnerKind, string OwnerId) y)
        {
            return string.Equals(x.OwnerKind, y.OwnerKind, StringComparison.Ordinal)
                && string.Equals(x.OwnerId, y.OwnerId, StringComparison.Ordinal);
        }

        public int GetHashCode((string OwnerKind, string OwnerId) value)
        {
            return HashCode.Combine(
                StringComparer.Ordinal.GetHashCode(value.OwnerKind),
                StringComparer.Ordinal.GetHashCode(value.OwnerId));
        }
    }
}
