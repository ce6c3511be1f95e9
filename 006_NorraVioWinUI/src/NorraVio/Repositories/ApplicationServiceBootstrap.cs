/*
 * Keeps a SQLite index that maps an entity kind and id to a single vault reference string, with
 * two optional scope columns for filtering. GetReference, List and Upsert call EnsureSchema before
 * doing anything else, and Delete reaches it through List, so callers never need to create the
 * table first. Delete reads the matching rows, removes each one by key and returns their vault
 * references, so the caller can then delete the vault entries those rows pointed to. None of these
 * methods opens a transaction of its own.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace NorraVio.Repositories;

internal static class StudentVaultReferenceStore
{
    /// <summary>
    /// The name is interpolated straight into the SQL text, so it must stay a constant identifier
    /// and never come from input.
    /// </summary>
    internal const string TableName = "student_vault_references";

    internal static void EnsureSchema(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        // The primary key allows one reference per entity, and UNIQUE on vault_reference stops two
        // entities from sharing a reference. The two indexes serve List's kind-plus-scope filters.
        command.CommandText = $"""
CREATE TABLE IF NOT EXISTS {TableName} (
    entity_kind TEXT NOT NULL,
    entity_id TEXT NOT NULL,
    vault_reference TEXT NOT NULL UNIQUE,
    scope_a_id TEXT NULL,
    scope_b_id TEXT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    PRIMARY KEY (entity_kind, entity_id)
);
CREATE INDEX IF NOT EXISTS idx_student_vault_references_scope_a
    ON {TableName}(entity_kind, scope_a_id);
CREATE INDEX IF NOT EXISTS idx_student_vault_references_scope_b
    ON {TableName}(entity_kind, scope_b_id);
""";
        command.ExecuteNonQuery();
    }

    internal static string? GetReference(SqliteConnection connection, string entityKind, string entityId)
    {
        EnsureSchema(connection);
        using var command = connection.CreateCommand();
        // ExecuteScalar yields null when no row matches, so the 'as string' cast returns null for
        // an unknown entity.
        command.CommandText = $"SELECT vault_reference FROM {TableName} WHERE entity_kind = $kind AND entity_id = $id LIMIT 1;";
        command.Parameters.AddWithValue("$kind", entityKind);
        command.Parameters.AddWithValue("$id", entityId);
        return command.ExecuteScalar() as string;
    }

    internal static IReadOnlyList<StudentVaultReference> List(SqliteConnection connection, string entityKind, string? scopeAId = null, string? scopeBId = null)
    {
        EnsureSchema(connection);
        using var command = connection.CreateCommand();
        // A null scope argument drops that filter entirely rather than matching NULL columns.
        // Created_at_utc holds round-trip UTC text, which sorts lexically in time order, and
        // entity_id breaks ties.
        command.CommandText = $"""
SELECT entity_id, vault_reference, scope_a_id, scope_b_id, created_at_utc, updated_at_utc
FROM {TableName}
WHERE entity_kind = $kind{(scopeAId is null ? string.Empty : " AND scope_a_id = $scopeA")}{(scopeBId is null ? string.Empty : " AND scope_b_id = $scopeB")}
ORDER BY created_at_utc ASC, entity_id ASC;
""";
        command.Parameters.AddWithValue("$kind", entityKind);
        if (scopeAId is not null) command.Parameters.AddWithValue("$scopeA", scopeAId);
        if (scopeBId is not null) command.Parameters.AddWithValue("$scopeB", scopeBId);
        using var reader = command.ExecuteReader();
        var references = new List<StudentVaultReference>();
        while (reader.Read())
            references.Add(new StudentVaultReference(reader.GetString(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3)));
        return references;
    }

    internal static void Upsert(SqliteConnection connection, string entityKind, string entityId, string vaultReference, string? scopeAId, string? scopeBId = null)
    {
        EnsureSchema(connection);
        using var command = connection.CreateCommand();
        // On a key conflict, created_at_utc keeps its first value and only the reference, scopes
        // and updated_at_utc change. A reference already used by another entity violates UNIQUE,
        // and the command throws.
        command.CommandText = $"""
INSERT INTO {TableName}(entity_kind, entity_id, vault_reference, scope_a_id, scope_b_id, created_at_utc, updated_at_utc)
VALUES($kind, $id, $reference, $scopeA, $scopeB, $now, $now)
ON CONFLICT(entity_kind, entity_id) DO UPDATE SET
    vault_reference = excluded.vault_reference,
    scope_a_id = excluded.scope_a_id,
    scope_b_id = excluded.scope_b_id,
    updated_at_utc = excluded.updated_at_utc;
""";
        command.Parameters.AddWithValue("$kind", entityKind);
        command.Parameters.AddWithValue("$id", entityId);
        command.Parameters.AddWithValue("$reference", vaultReference);
        // Null scopes are sent as DBNull.Value so the columns store SQL NULL.
        command.Parameters.AddWithValue("$scopeA", scopeAId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$scopeB", scopeBId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// With no entityId, every row of the kind (limited to scopeAId if given) is removed. With an
    /// entityId, the listed rows are filtered by exact ordinal match. The returned list is empty
    /// when nothing matched.
    /// </summary>
    internal static IReadOnlyList<string> Delete(SqliteConnection connection, string entityKind, string? entityId = null, string? scopeAId = null)
    {
        var references = List(connection, entityKind, scopeAId);
        if (entityId is not null)
            references = references.Where(item => string.Equals(item.EntityId, entityId, StringComparison.Ordinal)).ToList();

        foreach (var item in references)
        {
            using var command = connection.CreateCommand();
            command.CommandText = $"DELETE FROM {TableName} WHERE entity_kind = $kind AND entity_id = $id;";
            command.Parameters.AddWithValue("$kind", entityKind);
            command.Parameters.AddWithValue("$id", item.EntityId);
            command.ExecuteNonQuery();
        }
        // The rows are already gone here, so the returned references are the caller's only
        // remaining handle on the vault entries.
        return references.Select(item => item.VaultReference).ToList();
    }
}

internal sealed record StudentVaultReference(string EntityId, string VaultReference, string? ScopeAId, string? ScopeBId);
