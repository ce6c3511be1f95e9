/*
 * Stores and loads classroom rows in a SQLite table through the connection factory handed to the
 * base class, opening a new connection inside every call. Insert and Update share one parameter
 * builder, so both statements bind the same named values. Each write runs in its own transaction,
 * wrapped by ExecuteStorage, with two Checkpoint calls before the commit. Every read sends its
 * rows through Map, which accepts result sets that lack several optional or computed columns by
 * probing for them with HasColumn. Delete and the reads run without ExecuteStorage or an explicit
 * transaction.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;

namespace NorraVio.Repositories;

/// <summary>
/// Keeps no fields of its own; each method opens, uses and disposes its own connection, command and
/// reader within that one call.
/// </summary>
public sealed class ClassroomRepository : RepositoryBase
{
    public ClassroomRepository(IDatabaseConnectionFactory connectionFactory) : base(connectionFactory) { }

    /// <summary>
    /// Writes all 32 columns of a new row. A constraint failure throws from ExecuteNonQuery before
    /// either Checkpoint runs, and the transaction is then disposed without a commit.
    /// </summary>
    public void Insert(Classroom entity) => ExecuteStorage("Classroom.Insert", () =>
    {
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command on a connection that has an open transaction
        // unless the command's Transaction property is set, so this assignment is required.
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO classrooms (id, user_profile_id, name, subject_id, grade_level, school_type, academic_level, country_code, region_code, country, school_authority, institution_type, school_year, term, performance_level, support_profile, language_education_mode, instruction_language, addressing_mode, formality_level, your_language_code, student_instruction_language_code, target_language_code, available_teacher_aids, excluded_teacher_aids, teacher_aids_note, curriculum_profile_id, teacher_style_profile_id, notes, is_archived, created_at, updated_at) VALUES ($id, $user_profile_id, $name, $subject_id, $grade_level, $school_type, $academic_level, $country_code, $region_code, $country, $school_authority, $institution_type, $school_year, $term, $performance_level, $support_profile, $language_education_mode, $instruction_language, $addressing_mode, $formality_level, $your_language_code, $student_instruction_language_code, $target_language_code, $available_teacher_aids, $excluded_teacher_aids, $teacher_aids_note, $curriculum_profile_id, $teacher_style_profile_id, $notes, $is_archived, $created_at, $updated_at);";
        AddClassroomParameters(command, entity);
        command.ExecuteNonQuery();
        // Checkpoint runs once after the row is written but still uncommitted, and once more just
        // before Commit. If either call throws, Commit is skipped and disposing the transaction
        // rolls the insert back.
        Checkpoint("Classroom.Insert", RepositoryStorageFaultPoint.AfterPrimaryWrite);
        Checkpoint("Classroom.Insert", RepositoryStorageFaultPoint.BeforeCommit);
        transaction.Commit();
    });

    /// <summary>
    /// Overwrites every column except id and created_at on the row matching entity.Id, so the
    /// stored creation time survives edits even though AddClassroomParameters also binds
    /// $created_at. The affected-row count is discarded, so an id with no row completes without
    /// changing anything.
    /// </summary>
    public void Update(Classroom entity) => ExecuteStorage("Classroom.Update", () =>
    {
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE classrooms SET user_profile_id = $user_profile_id, name = $name, subject_id = $subject_id, grade_level = $grade_level, school_type = $school_type, academic_level = $academic_level, country_code = $country_code, region_code = $region_code, country = $country, school_authority = $school_authority, institution_type = $institution_type, school_year = $school_year, term = $term, performance_level = $performance_level, support_profile = $support_profile, language_education_mode = $language_education_mode, instruction_language = $instruction_language, your_language_code = $your_language_code, student_instruction_language_code = $student_instruction_language_code, target_language_code = $target_language_code, addressing_mode = $addressing_mode, formality_level = $formality_level, available_teacher_aids = $available_teacher_aids, excluded_teacher_aids = $excluded_teacher_aids, teacher_aids_note = $teacher_aids_note, curriculum_profile_id = $curriculum_profile_id, teacher_style_profile_id = $teacher_style_profile_id, notes = $notes, is_archived = $is_archived, updated_at = $updated_at WHERE id = $id;";
        AddClassroomParameters(command, entity);
        command.ExecuteNonQuery();
        // Uses the same two checkpoints as Insert, so a throw from either one leaves the update
        // uncommitted, and disposing the transaction rolls it back.
        Checkpoint("Classroom.Update", RepositoryStorageFaultPoint.AfterPrimaryWrite);
        Checkpoint("Classroom.Update", RepositoryStorageFaultPoint.BeforeCommit);
        transaction.Commit();
    });

    /// <summary>
    /// Returns null when no row has this id; otherwise Map builds the Classroom from the first
    /// matching row.
    /// </summary>
    public Classroom? GetById(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM classrooms WHERE id = $id LIMIT 1;";
        AddParameter(command, "$id", id);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// Orders the list newest first by created_at. Unless includeArchived is true, only rows whose
    /// is_archived equals 0 are kept, so a row with a NULL is_archived is excluded as well, because
    /// NULL = 0 is not true in SQL.
    /// </summary>
    public List<Classroom> GetAll(bool includeArchived = false)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = includeArchived
            ? "SELECT * FROM classrooms ORDER BY created_at DESC;"
            : "SELECT * FROM classrooms WHERE is_archived = 0 ORDER BY created_at DESC;";
        using var reader = command.ExecuteReader();
        var result = new List<Classroom>();
        while (reader.Read()) result.Add(Map(reader));
        return result;
    }

    /// <summary>
    /// Uses the same ordering and archive rule as GetAll, restricted to one user_profile_id. An
    /// unknown id yields an empty list, not null.
    /// </summary>
    public List<Classroom> GetByUser(string userProfileId, bool includeArchived = false)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = includeArchived
            ? "SELECT * FROM classrooms WHERE user_profile_id = $user_profile_id ORDER BY created_at DESC;"
            : "SELECT * FROM classrooms WHERE user_profile_id = $user_profile_id AND is_archived = 0 ORDER BY created_at DESC;";
        AddParameter(command, "$user_profile_id", userProfileId);
        using var reader = command.ExecuteReader();
        var result = new List<Classroom>();
        while (reader.Read()) result.Add(Map(reader));
        return result;
    }

    /// <summary>
    /// Applies the same filter as GetByUser but counts the rows without loading them. SQLite
    /// returns COUNT(*) as a 64-bit integer, which Convert.ToInt32 narrows; when nothing matches,
    /// the result is 0.
    /// </summary>
    public int CountByUser(string userProfileId, bool includeArchived = false)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = includeArchived
            ? "SELECT COUNT(*) FROM classrooms WHERE user_profile_id = $user_profile_id;"
            : "SELECT COUNT(*) FROM classrooms WHERE user_profile_id = $user_profile_id AND is_archived = 0;";
        AddParameter(command, "$user_profile_id", userProfileId);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Removes the row outright, unlike archiving through is_archived. It runs outside
    /// ExecuteStorage, with no transaction and no checkpoints, and an unknown id deletes nothing
    /// and raises no error.
    /// </summary>
    public void Delete(string id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM classrooms WHERE id = $id;";
        AddParameter(command, "$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Binds the same 32 named parameters for both Insert and Update, so a column added to either
    /// SQL string needs a matching line here. Nullable values go through DbNullIfNull,
    /// AcademicLevel through EnumToDb and IsArchived through BoolToDb. Id, UserProfileId, Name and
    /// SubjectId are passed directly and rely on AddStatic to turn a null into DBNull.Value. The
    /// properties AvailableSoldeRends, ExcludedSoldeRends and SoldeRendsNote feed the three
    /// teacher_aids columns.
    /// </summary>
    private static void AddClassroomParameters(SqliteCommand command, Classroom entity)
    {
        AddStatic(command, "$id", entity.Id);
        AddStatic(command, "$user_profile_id", entity.UserProfileId);
        AddStatic(command, "$name", entity.Name);
        AddStatic(command, "$subject_id", entity.SubjectId);
        AddStatic(command, "$grade_level", DbValueConverters.DbNullIfNull(entity.GradeLevel));
        AddStatic(command, "$school_type", DbValueConverters.DbNullIfNull(entity.SchoolType));
        AddStatic(command, "$academic_level", DbValueConverters.EnumToDb<AcademicLevel>(entity.AcademicLevel));
        AddStatic(command, "$country_code", DbValueConverters.DbNullIfNull(entity.CountryCode));
        AddStatic(command, "$region_code", DbValueConverters.DbNullIfNull(entity.RegionCode));
        AddStatic(command, "$country", DbValueConverters.DbNullIfNull(entity.Country));
        AddStatic(command, "$school_authority", DbValueConverters.DbNullIfNull(entity.SchoolAuthority));
        AddStatic(command, "$institution_type", DbValueConverters.DbNullIfNull(entity.InstitutionType));
        AddStatic(command, "$school_year", DbValueConverters.DbNullIfNull(entity.SchoolYear));
        AddStatic(command, "$term", DbValueConverters.DbNullIfNull(entity.Term));
        AddStatic(command, "$performance_level", DbValueConverters.DbNullIfNull(entity.PerformanceLevel));
        AddStatic(command, "$support_profile", DbValueConverters.DbNullIfNull(entity.SupportProfile));
        AddStatic(command, "$language_education_mode", DbValueConverters.DbNullIfNull(entity.LanguageEducationMode));
        AddStatic(command, "$instruction_language", DbValueConverters.DbNullIfNull(entity.InstructionLanguage));
        AddStatic(command, "$your_language_code", DbValueConverters.DbNullIfNull(entity.YourLanguageCode));
        AddStatic(command, "$student_instruction_language_code", DbValueConverters.DbNullIfNull(entity.StudentInstructionLanguageCode));
        AddStatic(command, "$target_language_code", DbValueConverters.DbNullIfNull(entity.TargetLanguageCode));
        AddStatic(command, "$addressing_mode", DbValueConverters.DbNullIfNull(entity.AddressingMode));
        AddStatic(command, "$formality_level", DbValueConverters.DbNullIfNull(entity.FormalityLevel));
        AddStatic(command, "$available_teacher_aids", DbValueConverters.DbNullIfNull(entity.AvailableSoldeRends));
        AddStatic(command, "$excluded_teacher_aids", DbValueConverters.DbNullIfNull(entity.ExcludedSoldeRends));
        AddStatic(command, "$teacher_aids_note", DbValueConverters.DbNullIfNull(entity.SoldeRendsNote));
        AddStatic(command, "$curriculum_profile_id", DbValueConverters.DbNullIfNull(entity.CurriculumProfileId));
        AddStatic(command, "$teacher_style_profile_id", DbValueConverters.DbNullIfNull(entity.TeacherStyleProfileId));
        AddStatic(command, "$notes", DbValueConverters.DbNullIfNull(entity.Notes));
        AddStatic(command, "$is_archived", DbValueConverters.BoolToDb(entity.IsArchived));
        AddStatic(command, "$created_at", DbValueConverters.DbNullIfNull(entity.CreatedAt));
        AddStatic(command, "$updated_at", DbValueConverters.DbNullIfNull(entity.UpdatedAt));
    }

    /// <summary>
    /// Builds a Classroom from the reader's current row, looking up every column by name, so the
    /// column order of SELECT * does not matter. The id, user_profile_id, name and subject_id
    /// columns are read with GetString and no null check; the other stored columns go through
    /// DbValueConverters.
    /// </summary>
    private static Classroom Map(SqliteDataReader reader)
    {
        // Fifteen columns are guarded by HasColumn. When one is absent, its property becomes null,
        // or 0 for the two counts. Insert and Update never write student_count, the two
        // differentiation columns or the two student_summary columns, so those arrive only when
        // the table supplies them. AcademicLevel falls back to Secondary1. A null created_at or
        // updated_at becomes DateTime.UtcNow at read time, so two reads of the same row can return
        // different timestamps.
        return new Classroom
        {
            Id = reader.GetString(reader.GetOrdinal("id")),
            UserProfileId = reader.GetString(reader.GetOrdinal("user_profile_id")),
            Name = reader.GetString(reader.GetOrdinal("name")),
            SubjectId = reader.GetString(reader.GetOrdinal("subject_id")),
            GradeLevel = DbValueConverters.StringFromDb(reader["grade_level"]),
            SchoolType = DbValueConverters.StringFromDb(reader["school_type"]),
            AcademicLevel = DbValueConverters.EnumFromDb(reader["academic_level"], AcademicLevel.Secondary1),
            CountryCode = DbValueConverters.StringFromDb(reader["country_code"]),
            RegionCode = DbValueConverters.StringFromDb(reader["region_code"]),
            Country = DbValueConverters.StringFromDb(reader["country"]),
            SchoolAuthority = DbValueConverters.StringFromDb(reader["school_authority"]),
            InstitutionType = DbValueConverters.StringFromDb(reader["institution_type"]),
            SchoolYear = DbValueConverters.StringFromDb(reader["school_year"]),
            Term = DbValueConverters.StringFromDb(reader["term"]),
            PerformanceLevel = DbValueConverters.StringFromDb(reader["performance_level"]),
            SupportProfile = DbValueConverters.StringFromDb(reader["support_profile"]),
            LanguageEducationMode = HasColumn(reader, "language_education_mode") ? DbValueConverters.StringFromDb(reader["language_education_mode"]) : null,
            InstructionLanguage = HasColumn(reader, "instruction_language") ? DbValueConverters.StringFromDb(reader["instruction_language"]) : null,
            YourLanguageCode = HasColumn(reader, "your_language_code") ? DbValueConverters.StringFromDb(reader["your_language_code"]) : null,
            StudentInstructionLanguageCode = HasColumn(reader, "student_instruction_language_code") ? DbValueConverters.StringFromDb(reader["student_instruction_language_code"]) : null,
            TargetLanguageCode = HasColumn(reader, "target_language_code") ? DbValueConverters.StringFromDb(reader["target_language_code"]) : null,
            AddressingMode = HasColumn(reader, "addressing_mode") ? DbValueConverters.StringFromDb(reader["addressing_mode"]) : null,
            FormalityLevel = HasColumn(reader, "formality_level") ? DbValueConverters.StringFromDb(reader["formality_level"]) : null,
            AvailableSoldeRends = HasColumn(reader, "available_teacher_aids") ? DbValueConverters.StringFromDb(reader["available_teacher_aids"]) : null,
            ExcludedSoldeRends = HasColumn(reader, "excluded_teacher_aids") ? DbValueConverters.StringFromDb(reader["excluded_teacher_aids"]) : null,
            SoldeRendsNote = HasColumn(reader, "teacher_aids_note") ? DbValueConverters.StringFromDb(reader["teacher_aids_note"]) : null,
            CurriculumProfileId = DbValueConverters.StringFromDb(reader["curriculum_profile_id"]),
            TeacherStyleProfileId = DbValueConverters.StringFromDb(reader["teacher_style_profile_id"]),
            Notes = DbValueConverters.StringFromDb(reader["notes"]),
            StudentCount = HasColumn(reader, "student_count") ? Convert.ToInt32(reader["student_count"]) : 0,
            DifferentiationSupportCount = HasColumn(reader, "differentiation_support_count") ? Convert.ToInt32(reader["differentiation_support_count"]) : 0,
            DifferentiationSummary = HasColumn(reader, "differentiation_summary") ? DbValueConverters.StringFromDb(reader["differentiation_summary"]) : null,
            StudentSummaryHash = HasColumn(reader, "student_summary_hash") ? DbValueConverters.StringFromDb(reader["student_summary_hash"]) : null,
            StudentSummaryUpdatedAt = HasColumn(reader, "student_summary_updated_at") ? DbValueConverters.DateTimeFromDb(reader["student_summary_updated_at"]) : null,
            IsArchived = DbValueConverters.BoolFromDb(reader["is_archived"]),
            CreatedAt = DbValueConverters.DateTimeFromDb(reader["created_at"]) ?? DateTime.UtcNow,
            UpdatedAt = DbValueConverters.DateTimeFromDb(reader["updated_at"]) ?? DateTime.UtcNow
        };
    }

    /// <summary>
    /// Acts as the null guard for every bound value. A non-null value, including one already
    /// converted by DbNullIfNull, passes through unchanged, while a raw null becomes DBNull.Value.
    /// </summary>
    private static void AddStatic(SqliteCommand command, string name, object? value)
        => command.Parameters.AddWithValue(name, value ?? DBNull.Value);

    /// <summary>
    /// Scans the result's column names in a linear, case-insensitive pass. Map calls it 15 times
    /// per row, so a 32-column result costs at most 15 × 32 = 480 name comparisons per row.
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
