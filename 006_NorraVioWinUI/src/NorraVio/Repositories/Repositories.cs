/*
 * Two SQLite-backed repositories live here. EvaluationRepository keeps each teaching evaluation as
 * a JSON payload in the student data vault, and only a reference row (owner kind, id, vault
 * reference, classroom scope) goes into the database through StudentVaultReferenceStore. Reads
 * decrypt and deserialize the payload, then take the id, classroom and reference from that row.
 * Writes store the new payload first, upsert the row next, and delete the old payload last.
 * FreeChatRepository keeps chat threads and messages in plain tables, using per-thread sequence
 * numbers, soft-delete and superseded flags, and timestamps written as round-trip ("O") strings.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;
using NorraVio.WinUI.Services.Privacy;

namespace NorraVio.Repositories;

public sealed class EvaluationRepository : RepositoryBase
{
	/// <summary>
	/// Tags the evaluation reference rows and vault entries. Delete pairs it with "StudentWorkItem"
	/// to clear both kinds for one evaluation.
	/// </summary>
	private const string OwnerKind = "TeachingEvaluation";

	/// <summary>
	/// Null when the single-argument constructor is used. Any path that reaches the vault then
	/// throws through RequireVault.
	/// </summary>
	private readonly IStudentDataVault? _vault;

	public EvaluationRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory)
	{
	}

	public EvaluationRepository(IDatabaseConnectionFactory connectionFactory, IStudentDataVault? vault)
		: base(connectionFactory)
	{
		_vault = vault;
	}
	public void Insert(TeachingEvaluation evaluation)
	{
		ArgumentNullException.ThrowIfNull(evaluation);
		// A blank id gets a fresh 32-hex-digit Guid with no hyphens ("N" format). An id the caller
		// already set is kept.
		if (string.IsNullOrWhiteSpace(evaluation.Id))
		{
			evaluation.Id = Guid.NewGuid().ToString("N");
		}

		// A default CreatedAt counts as unset. Any other value survives, so re-inserting a loaded
		// evaluation keeps its original creation time.
		evaluation.CreatedAt = evaluation.CreatedAt == default ? DateTime.UtcNow : evaluation.CreatedAt;
		evaluation.UpdatedAt = DateTime.UtcNow;
		// With mustExist false, Save upserts. Inserting an id that already exists overwrites its
		// row and deletes the old payload.
		Save(evaluation, mustExist: false);
	}

	public void Update(TeachingEvaluation evaluation)
	{
		ArgumentNullException.ThrowIfNull(evaluation);
		if (string.IsNullOrWhiteSpace(evaluation.Id))
		{
			// Unlike Insert, Update never generates an id, because it has to find an existing
			// reference row.
			throw new RepositoryValidationException("Evaluation id is required.");
		}
		evaluation.UpdatedAt = DateTime.UtcNow;
		// Save throws InvalidOperationException when no reference row exists for this id.
		Save(evaluation, mustExist: true);
	}

	public void SaveAggregate(
		TeachingEvaluation evaluation,
		IReadOnlyList<StudentWorkItem> studentWorkItems,
		bool isNew)
	{
		ArgumentNullException.ThrowIfNull(evaluation);
		ArgumentNullException.ThrowIfNull(studentWorkItems);
		// Items are validated before anything is written, so invalid items leave the store
		// untouched.
		StudentWorkItemRepository.ValidateAggregateItems(studentWorkItems);
		var vault = RequireVault();
		// A snapshot for rollback. It is null for new evaluations, and also when the row or its
		// vault payload is missing, in which case a failure cannot restore anything.
		var previous = isNew ? null : GetById(evaluation.Id);
		// Separates a failure inside Insert/Update, where nothing was written, from a failure
		// while replacing work items, where the evaluation must be undone.
		var savedEvaluation = false;
		try
		{
			if (isNew)
			{
				Insert(evaluation);
			}
			else
			{
				Update(evaluation);
			}
			savedEvaluation = true;
			// The work item repository shares this connection factory and vault, so its payloads
			// and reference rows land in the same stores.
			new StudentWorkItemRepository(ConnectionFactory, vault)
				.ReplaceForEvaluation(evaluation.Id, studentWorkItems);
		}
		catch
		{
			// Compensation: a new evaluation is deleted, which also removes work-item references
			// scoped to it. An existing one is rewritten from the snapshot as a fresh payload.
			if (savedEvaluation)
			{
				if (isNew)
				{
					Delete(evaluation.Id);
				}
				else if (previous is not null)
				{
					Update(previous);
				}
			}
			// Rethrows the original failure. If the compensating Delete or Update throws, that
			// exception propagates instead.
			throw;
		}
	}

	public void Delete(string id)
	{
		if (string.IsNullOrWhiteSpace(id))
		{
			// A blank id is a no-op and returns before the vault is required, so it works even
			// without a vault.
			return;
		}
		var vault = RequireVault();
		using var connection = OpenConnection();
		// The store returns the vault references of the rows it removed. ToList materializes them
		// so the work-item references can be appended.
		var references = StudentVaultReferenceStore.Delete(connection, OwnerKind, id.Trim())
			.ToList();
		// Also removes StudentWorkItem rows whose scope A is this evaluation's id, so child
		// payloads go with the parent.
		references.AddRange(StudentVaultReferenceStore.Delete(connection, "StudentWorkItem", scopeAId: id.Trim()));
		// Reference rows are already gone before the vault deletes run. Ordinal Distinct makes
		// each vault entry deleted once.
		foreach (var reference in references.Distinct(StringComparer.Ordinal))
		{
			vault.Delete(reference);
		}
	}

	public TeachingEvaluation? GetById(string id)
	{
		if (string.IsNullOrWhiteSpace(id))
		{
			return null;
		}
		using var connection = OpenConnection();
		var reference = StudentVaultReferenceStore.GetReference(connection, OwnerKind, id.Trim());
		// The reference is built with a null scope, so Read keeps whatever ClassroomId the payload
		// holds. Load, by contrast, passes the row's classroom scope.
		return reference is null ? null : Read(new StudentVaultReference(id.Trim(), reference, null, null));
	}

	public IReadOnlyList<TeachingEvaluation> GetAll()
		=> Load();

	/// <summary>
	/// Re-sorts Load's output by UpdatedAt, then CreatedAt. A negative count is clamped to 0 and
	/// returns an empty list.
	/// </summary>
	public IReadOnlyList<TeachingEvaluation> GetRecent(int count)
		=> Load().OrderByDescending(item => item.UpdatedAt).ThenByDescending(item => item.CreatedAt).Take(Math.Max(0, count)).ToList();

	public IReadOnlyList<TeachingEvaluation> GetByClassroomId(string? classroomId)
		=> Load(classroomId);

	public IReadOnlyList<TeachingEvaluation> GetBySequenceId(string sequenceId)
		=> Load().Where(item => string.Equals(item.SequenceId, sequenceId, StringComparison.Ordinal)).ToList();

	public IReadOnlyList<TeachingEvaluation> GetByWorksheetId(string? worksheetId)
		=> Load().Where(item => string.Equals(item.WorksheetId, worksheetId, StringComparison.Ordinal)).ToList();

	public IReadOnlyList<TeachingEvaluation> GetByClassroomAndSchoolYear(string? classroomId, string? schoolYear, string? term)
	{
		IEnumerable<TeachingEvaluation> items = Load(classroomId);
		if (!string.IsNullOrWhiteSpace(schoolYear))
		{
			items = items.Where(item => string.Equals(item.SchoolYear, schoolYear, StringComparison.Ordinal));
		}

		// A blank term or "Full year" (any casing) applies no term filter. Any other value must
		// match Term exactly.
		if (!string.IsNullOrWhiteSpace(term) &&
			!string.Equals(term, "Full year", StringComparison.OrdinalIgnoreCase))
		{
			items = items.Where(item => string.Equals(item.Term, term, StringComparison.Ordinal));
		}
		return items.OrderByDescending(item => item.EvaluationDate)
			.ThenByDescending(item => item.UpdatedAt)
			.ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
			.ToList();
	}

	private void Save(TeachingEvaluation evaluation, bool mustExist)
	{
		var vault = RequireVault();
		using var connection = OpenConnection();
		var previousReference =
			StudentVaultReferenceStore.GetReference(connection, OwnerKind, evaluation.Id);
		// Update path only. Without an existing reference row there is nothing to replace.
		if (mustExist && previousReference is null)
		{
			throw new InvalidOperationException($"TeachingEvaluation '{evaluation.Id}' was not found for update.");
		}

		// The new payload is stored before the row changes, so the row still points at the old,
		// intact payload until the upsert succeeds.
		var newReference = Store(vault, evaluation);
		try
		{
			StudentVaultReferenceStore.Upsert(
				connection,
				OwnerKind,
				evaluation.Id,
				newReference,
				evaluation.ClassroomId);
		}
		catch
		{
			// If the upsert fails, the new payload is removed so no unreferenced vault entry
			// remains. The old reference stays valid.
			vault.Delete(newReference);
			throw;
		}

		// The old payload is deleted only after the row points at the new one. For example, an
		// update moves the row from reference R1 to R2, and only then is R1 deleted.
		if (!string.IsNullOrWhiteSpace(previousReference))
		{
			vault.Delete(previousReference);
		}
		// The caller's object now carries the reference the row holds.
		evaluation.EncryptedPayloadReference = newReference;
	}

	private IReadOnlyList<TeachingEvaluation> Load(string? classroomId = null)
	{
		using var connection = OpenConnection();
		// Read returns null for payloads the vault cannot return. Cast and Where drop those, so
		// rows with missing payloads are silently skipped.
		return StudentVaultReferenceStore.List(connection, OwnerKind, classroomId)
			.Select(Read)
			.Cast<TeachingEvaluation>()
			.Where(item => item is not null)
			.OrderByDescending(item => item.EvaluationDate)
			.ThenByDescending(item => item.UpdatedAt)
			.ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
			.ToList();
	}

	private TeachingEvaluation? Read(StudentVaultReference reference)
	{
		var vault = RequireVault();
		// A null result means the vault has no payload for this reference. Load filters these out.
		var plaintext = vault.Read(reference.VaultReference);
		if (plaintext is null)
		{
			return null;
		}
		try
		{
			// A JSON literal null deserializes to null and is turned into an exception rather than
			// a missing item.
			var value = System.Text.Json.JsonSerializer
				.Deserialize<TeachingEvaluation>(plaintext)
				?? throw new InvalidOperationException("Encrypted evaluation payload is invalid.");
			// Values from the reference row override the payload, except that a null scope keeps
			// the payload's ClassroomId.
			value.Id = reference.EntityId;
			value.ClassroomId = reference.ScopeAId ?? value.ClassroomId;
			value.EncryptedPayloadReference = reference.VaultReference;
			return value;
		}
		finally
		{
			// Clears the decrypted bytes even when deserialization throws.
			System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
		}
	}

	private static string Store(IStudentDataVault vault, TeachingEvaluation evaluation)
	{
		// The entire evaluation is serialized, including its previous EncryptedPayloadReference.
		// Read later overwrites that field from the row.
		var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(evaluation);
		try
		{
			return vault.Store(OwnerKind, evaluation.Id, json);
		}
		finally
		{
			// The plaintext buffer is zeroed after the vault has taken it, whether Store succeeded
			// or threw.
			System.Security.Cryptography.CryptographicOperations.ZeroMemory(json);
		}
	}

	private IStudentDataVault RequireVault()
	{
		return _vault ?? throw new InvalidOperationException(
			"Student-specific operations require the protected Student Vault.");
	}
}
public sealed class FreeChatRepository : RepositoryBase
{
    public FreeChatRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory) { }

    public IReadOnlyList<ChatThread> GetThreads()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Soft-deleted threads are hidden. The most recently updated thread comes first, and
        // AddMessage bumps updated_at.
        command.CommandText = "SELECT id,title,model_profile_id,is_deleted,created_at,updated_at FROM chat_threads WHERE is_deleted=0 ORDER BY updated_at DESC;";
        using var reader = command.ExecuteReader();
        var values = new List<ChatThread>();
        while (reader.Read())
        {
            values.Add(ReadThread(reader));
        }
        return values;
    }

    public IReadOnlyList<ChatMessage> GetMessages(string threadId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Superseded messages are hidden, and conversation order follows sequence_number.
        command.CommandText = "SELECT id,thread_id,role,content,sequence_number,status,parent_message_id,generation_metadata_json,is_superseded,created_at FROM chat_messages WHERE thread_id=$threadId AND is_superseded=0 ORDER BY sequence_number;";
        command.Parameters.AddWithValue("$threadId", threadId);
        using var reader = command.ExecuteReader();
        var values = new List<ChatMessage>();
        while (reader.Read())
        {
            values.Add(ReadMessage(reader));
        }
        return values;
    }

    public ChatThread CreateThread(string title)
    {
        var now = DateTime.UtcNow;
        // The thread starts with no model profile, and model_profile_id is written as NULL.
        var thread = new ChatThread { Id = Guid.NewGuid().ToString("N"), Title = title, CreatedAt = now, UpdatedAt = now };
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO chat_threads(id,title,model_profile_id,is_deleted,created_at,updated_at) VALUES($id,$title,NULL,0,$created,$updated);";
        command.Parameters.AddWithValue("$id", thread.Id);
        command.Parameters.AddWithValue("$title", title);
        // Round-trip "O" strings are what ReadThread later passes to DateTime.Parse.
        command.Parameters.AddWithValue("$created", now.ToString("O"));
        command.Parameters.AddWithValue("$updated", now.ToString("O"));
        command.ExecuteNonQuery();
        return thread;
    }

    public void RenameThread(string id, string title) => UpdateThread(id, title, false);
    public void DeleteThread(string id) => UpdateThread(id, null, true);

    private void UpdateThread(string id, string? title, bool deleted)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // A null title selects the soft-delete statement. RenameThread with a null title therefore
        // writes is_deleted=0.
        command.CommandText = title is null ? "UPDATE chat_threads SET is_deleted=$deleted,updated_at=$updated WHERE id=$id;" : "UPDATE chat_threads SET title=$title,updated_at=$updated WHERE id=$id;";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O"));
        if (title is null) command.Parameters.AddWithValue("$deleted", deleted ? 1 : 0); else command.Parameters.AddWithValue("$title", title);
        command.ExecuteNonQuery();
    }

    public ChatMessage AddMessage(ChatMessage message)
    {
        // A caller-supplied id is kept. CreatedAt is always overwritten with the current UTC time.
        message.Id = string.IsNullOrWhiteSpace(message.Id) ? Guid.NewGuid().ToString("N") : message.Id;
        message.CreatedAt = DateTime.UtcNow;
        using var connection = OpenConnection();
        // Sequence lookup, insert and thread touch commit together. A throw before Commit disposes
        // the transaction uncommitted, so nothing is written.
        using var transaction = connection.BeginTransaction();
        using (var sequenceCommand = connection.CreateCommand())
        {
            sequenceCommand.Transaction = transaction;
            // Max plus one counts superseded rows too. For example, with rows 1, 2 and 3 where 3
            // is superseded, the next number is 4, and an empty thread starts at 1.
            sequenceCommand.CommandText = "SELECT COALESCE(MAX(sequence_number),0)+1 FROM chat_messages WHERE thread_id=$threadId;";
            sequenceCommand.Parameters.AddWithValue("$threadId", message.ThreadId);
            message.SequenceNumber = Convert.ToInt32(sequenceCommand.ExecuteScalar());
        }
        Insert(connection, transaction, message);
        using var threadCommand = connection.CreateCommand();
        threadCommand.Transaction = transaction;
        // Moves the thread to the top of GetThreads.
        threadCommand.CommandText = "UPDATE chat_threads SET updated_at=$updated WHERE id=$id;";
        threadCommand.Parameters.AddWithValue("$id", message.ThreadId);
        threadCommand.Parameters.AddWithValue("$updated", message.CreatedAt.ToString("O"));
        threadCommand.ExecuteNonQuery();
        transaction.Commit();
        return message;
    }

    public void UpdateMessage(ChatMessage message)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Only content, status, metadata and superseded flag change. Role, sequence, parent and
        // thread stay as inserted.
        command.CommandText = "UPDATE chat_messages SET content=$content,status=$status,generation_metadata_json=$metadata,is_superseded=$superseded WHERE id=$id;";
        command.Parameters.AddWithValue("$id", message.Id);
        command.Parameters.AddWithValue("$content", message.Content);
        command.Parameters.AddWithValue("$status", message.Status.ToString());
        command.Parameters.AddWithValue("$metadata", (object?)message.GenerationMetadataJson ?? DBNull.Value);
        command.Parameters.AddWithValue("$superseded", message.IsSuperseded ? 1 : 0);
        command.ExecuteNonQuery();
    }

    public void SupersedeMessage(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The row is kept, so AddMessage's MAX still counts it, but GetMessages no longer returns
        // it.
        command.CommandText = "UPDATE chat_messages SET is_superseded=1,status='Superseded' WHERE id=$id;";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    public void DeleteFrom(string threadId, int sequence)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // A hard delete of this sequence and every later one. For example, sequence 3 removes 3, 4
        // and 5, and the thread's updated_at is left unchanged.
        command.CommandText = "DELETE FROM chat_messages WHERE thread_id=$threadId AND sequence_number >= $sequence;";
        command.Parameters.AddWithValue("$threadId", threadId);
        command.Parameters.AddWithValue("$sequence", sequence);
        command.ExecuteNonQuery();
    }

    private static void Insert(SqliteConnection c, SqliteTransaction t, ChatMessage m)
    {
        using var command = c.CreateCommand();
        // Runs inside the caller's transaction, so it commits or rolls back with AddMessage's
        // other steps.
        command.Transaction = t;
        command.CommandText = "INSERT INTO chat_messages(id,thread_id,role,content,sequence_number,status,parent_message_id,generation_metadata_json,is_superseded,created_at) VALUES($id,$thread,$role,$content,$sequence,$status,$parent,$metadata,$superseded,$created);";
        command.Parameters.AddWithValue("$id", m.Id);
        command.Parameters.AddWithValue("$thread", m.ThreadId);
        command.Parameters.AddWithValue("$role", m.Role.ToString());
        command.Parameters.AddWithValue("$content", m.Content);
        command.Parameters.AddWithValue("$sequence", m.SequenceNumber);
        command.Parameters.AddWithValue("$status", m.Status.ToString());
        command.Parameters.AddWithValue("$parent", (object?)m.ParentMessageId ?? DBNull.Value);
        command.Parameters.AddWithValue("$metadata", (object?)m.GenerationMetadataJson ?? DBNull.Value);
        command.Parameters.AddWithValue("$superseded", m.IsSuperseded ? 1 : 0);
        command.Parameters.AddWithValue("$created", m.CreatedAt.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads columns by position, so the order must match GetThreads' SELECT list.
    /// </summary>
    private static ChatThread ReadThread(SqliteDataReader r) => new() { Id = r.GetString(0), Title = r.GetString(1), ModelProfileId = r.IsDBNull(2) ? null : r.GetString(2), IsDeleted = r.GetInt64(3) != 0, CreatedAt = DateTime.Parse(r.GetString(4)), UpdatedAt = DateTime.Parse(r.GetString(5)) };
    /// <summary>
    /// Positions follow GetMessages' SELECT list. Enum.Parse throws on a role or status name that
    /// the enums do not define.
    /// </summary>
    private static ChatMessage ReadMessage(SqliteDataReader r) => new() { Id = r.GetString(0), ThreadId = r.GetString(1), Role = Enum.Parse<ChatMessageRole>(r.GetString(2)), Content = r.GetString(3), SequenceNumber = r.GetInt32(4), Status = Enum.Parse<ChatMessageStatus>(r.GetString(5)), ParentMessageId = r.IsDBNull(6) ? null : r.GetString(6), GenerationMetadataJson = r.IsDBNull(7) ? null : r.GetString(7), IsSuperseded = r.GetInt64(8) != 0, CreatedAt = DateTime.Parse(r.GetString(9)) };
}
