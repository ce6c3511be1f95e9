/*
 * Saves report projects as JSON held in the student data vault, while the SQLite table
 * report_projects keeps only lookup columns and the vault reference. Save serializes the project,
 * stores the bytes in the vault, zeroes the plaintext buffer and upserts the row. If the row write
 * fails, the new vault entry is removed; once it succeeds, the entry the row used to point at is
 * removed. The readers look up references and decode the vault bytes through Deserialize, which
 * zeroes them afterwards. Each method opens its own connection and creates the table and index if
 * they are missing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;
using NorraVio.WinUI.Services.Privacy;

namespace NorraVio.Repositories;

/// <summary>Stores local report projects with encrypted payloads.</summary>
public sealed class ReportProjectRepository : RepositoryBase
{
    /// <summary>
    /// Resolves to "ReportProject" and is passed as the owner kind for every entry this repository
    /// stores.
    /// </summary>
    private const string OwnerKind = nameof(ReportProject);
    private readonly IStudentDataVault _vault;

    public ReportProjectRepository(
        IDatabaseConnectionFactory connectionFactory,
        IStudentDataVault vault)
        : base(connectionFactory)
    {
        _vault = vault;
    }

    /// <summary>
    /// Mutates the caller's project. A blank Id gets a 32-hex-digit GUID in "N" format, CreatedAt
    /// is set only while it is still default, and UpdatedAt is always set to now. All of this
    /// happens before serialization, so the vault payload carries the same values as the row.
    /// </summary>
    public void Save(ReportProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (string.IsNullOrWhiteSpace(project.Id))
        {
            project.Id = Guid.NewGuid().ToString("N");
        }

        project.CreatedAt = project.CreatedAt == default ? DateTime.UtcNow : project.CreatedAt;
        project.UpdatedAt = DateTime.UtcNow;
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(project);
        string reference = _vault.Store(OwnerKind, project.Id, payload);
        // Runs after Store has returned, because the vault call still needs the plaintext until
        // then.
        CryptographicOperations.ZeroMemory(payload);

        using SqliteConnection connection = OpenConnection();
        EnsureSchema(connection);
        // The lookup sits inside the try, so a failure while reading the old reference also
        // removes the newly stored entry.
        string? previousReference = null;
        try
        {
            using SqliteCommand reference_query = connection.CreateCommand();
            reference_query.CommandText = "SELECT encrypted_payload_ref FROM report_projects WHERE id = $id;";
            reference_query.Parameters.AddWithValue("$id", project.Id);
            // ExecuteScalar yields null when no row exists yet, so a first save has no old entry
            // to delete.
            previousReference = reference_query.ExecuteScalar() as string;

            using SqliteCommand command = connection.CreateCommand();
            // created_at is not in the update list, so the row keeps its first creation time on
            // later saves.
            command.CommandText = """
                INSERT INTO report_projects (id, report_type, classroom_id, report_date, encrypted_payload_ref, created_at, updated_at)
                VALUES ($id, $type, $classroom, $date, $reference, $created, $updated)
                ON CONFLICT(id) DO UPDATE SET report_type=$type, classroom_id=$classroom, report_date=$date,
                    encrypted_payload_ref=$reference, updated_at=$updated;
                """;
            command.Parameters.AddWithValue("$id", project.Id);
            command.Parameters.AddWithValue("$type", project.ReportType.ToString());
            // The table declares this column NOT NULL with a foreign key to classrooms. A null
            // ClassroomId leaves the parameter without a value, which Microsoft.Data.Sqlite
            // rejects, and the catch then deletes the new vault entry.
            command.Parameters.AddWithValue("$classroom", project.ClassroomId);
            // Dates are stored as round-trip "O" strings. UpdatedAt is always UTC, so every value
            // ends in "Z" and text ordering on updated_at matches time ordering.
            command.Parameters.AddWithValue("$date", project.ReportDate.ToString("O"));
            command.Parameters.AddWithValue("$reference", reference);
            command.Parameters.AddWithValue("$created", project.CreatedAt.ToString("O"));
            command.Parameters.AddWithValue("$updated", project.UpdatedAt.ToString("O"));
            command.ExecuteNonQuery();
        }
        catch
        {
            // Removes the vault entry created above so that no row points at it, then rethrows the
            // original exception.
            _vault.Delete(reference);
            throw;
        }

        // The old vault entry is dropped only after the row points at the new one, outside the
        // try, so a failure here never removes the payload the row now points at; if the vault
        // reuses a reference for the same id, nothing is deleted.
        if (!string.IsNullOrWhiteSpace(previousReference)
            && !string.Equals(previousReference, reference, StringComparison.Ordinal))
        {
            _vault.Delete(previousReference);
        }
    }

    /// <summary>
    /// A blank id returns null without touching the database. A missing row, a blank reference or a
    /// null vault read also returns null.
    /// </summary>
    public ReportProject? GetById(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        using SqliteConnection connection = OpenConnection();
        EnsureSchema(connection);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT encrypted_payload_ref FROM report_projects WHERE id=$id LIMIT 1;";
        command.Parameters.AddWithValue("$id", id);
        string? reference = command.ExecuteScalar() as string;
        return string.IsNullOrWhiteSpace(reference) ? null : Deserialize(_vault.Read(reference));
    }

    /// <summary>
    /// Returns the classroom's projects, most recently updated first, with the newest first.
    /// Entries whose vault read or JSON yields null are skipped, while malformed JSON throws.
    /// </summary>
    public IReadOnlyList<ReportProject> GetByClassroomId(string classroomId)
    {
        if (string.IsNullOrWhiteSpace(classroomId)) return [];
        using SqliteConnection connection = OpenConnection();
        EnsureSchema(connection);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT encrypted_payload_ref FROM report_projects WHERE classroom_id=$classroom ORDER BY updated_at DESC;";
        command.Parameters.AddWithValue("$classroom", classroomId);
        using SqliteDataReader reader = command.ExecuteReader();
        List<ReportProject> projects = [];
        while (reader.Read())
        {
            // encrypted_payload_ref is NOT NULL, so GetString(0) does not meet a null here.
            ReportProject? project = Deserialize(_vault.Read(reader.GetString(0)));
            if (project is not null) projects.Add(project);
        }
        return projects;
    }

    /// <summary>
    /// Same decoding as GetByClassroomId but across all classrooms, newest updated_at first.
    /// </summary>
    public IReadOnlyList<ReportProject> GetAll()
    {
        using SqliteConnection connection = OpenConnection();
        EnsureSchema(connection);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT encrypted_payload_ref FROM report_projects ORDER BY updated_at DESC;";
        using SqliteDataReader reader = command.ExecuteReader();
        List<ReportProject> projects = [];
        while (reader.Read())
        {
            ReportProject? project = Deserialize(_vault.Read(reader.GetString(0)));
            if (project is not null) projects.Add(project);
        }
        return projects;
    }

    /// <summary>
    /// The row is deleted before the vault entry. If the DELETE throws, the payload is still intact
    /// and the row never points at a removed entry. A missing row leaves reference null, so nothing
    /// is deleted from the vault.
    /// </summary>
    public void Delete(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        using SqliteConnection connection = OpenConnection();
        EnsureSchema(connection);
        string? reference;
        using (SqliteCommand query = connection.CreateCommand())
        {
            query.CommandText = "SELECT encrypted_payload_ref FROM report_projects WHERE id=$id LIMIT 1;";
            query.Parameters.AddWithValue("$id", id);
            reference = query.ExecuteScalar() as string;
        }
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "DELETE FROM report_projects WHERE id=$id;";
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }
        if (!string.IsNullOrWhiteSpace(reference)) _vault.Delete(reference);
    }

    /// <summary>
    /// Null input gives null. The finally block zeroes the buffer even when JsonSerializer throws,
    /// so plaintext never outlives this call.
    /// </summary>
    private static ReportProject? Deserialize(byte[]? payload)
    {
        if (payload is null) return null;
        try { return JsonSerializer.Deserialize<ReportProject>(payload); }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    /// <summary>
    /// Sends two statements in one command: the table and the index on (classroom_id, updated_at
    /// DESC) that serves GetByClassroomId's filter and ordering. Both use IF NOT EXISTS, so
    /// repeated calls change nothing.
    /// </summary>
    private static void EnsureSchema(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS report_projects (
                id TEXT PRIMARY KEY, report_type TEXT NOT NULL, classroom_id TEXT NOT NULL, report_date TEXT NOT NULL,
                encrypted_payload_ref TEXT NOT NULL, created_at TEXT NOT NULL, updated_at TEXT NOT NULL,
                FOREIGN KEY (classroom_id) REFERENCES classrooms(id) ON DELETE RESTRICT
            );
            CREATE INDEX IF NOT EXISTS ix_report_projects_classroom_updated ON report_projects(classroom_id, updated_at DESC);
            """;
        command.ExecuteNonQuery();
    }
}
