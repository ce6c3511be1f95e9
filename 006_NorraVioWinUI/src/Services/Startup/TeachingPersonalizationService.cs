/*
 * Handles first-run personalization: it resolves chosen subjects, stores or updates the single
 * teacher profile and optionally creates one starter classroom per subject. Subject inputs are
 * trimmed, de-duplicated case-insensitively and capped at four entries before use. Preview only
 * reads subjects to build classroom labels. Apply runs everything in one transaction: it creates
 * missing subjects and updates or inserts the earliest user profile. It then inserts classrooms
 * that don't already exist unarchived and verifies each one before committing. Skip applies a
 * default request only when no user profile exists yet.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Persistence.Repositories;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed class TeachingPersonalizationService(
    IDatabaseConnectionFactory connections) : ITeachingPersonalizationService
{
    public IReadOnlyList<StarterClassroomPreview> Preview(PersonalizationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Preview does not enforce Apply's three-subject limit, so up to four labels can be
        // returned.
        var ids = NormalizeSubjects(request.SubjectIds);
        if (ids.Count == 0)
        {
            return [];
        }

        using var connection = connections.OpenConnection();
        var subjects = ResolveSubjects(connection, ids);
        // Inputs with no matching subjects row fall back to the raw text as both id and name, e.g.
        // "Robotics" previews as "Robotics - new class".
        return ids.Select(id => subjects.TryGetValue(id, out var name)
            ? new StarterClassroomPreview(id, name, name + " - new class")
            : new StarterClassroomPreview(id, id, id + " - new class")).ToArray();
    }

    public void Apply(PersonalizationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var requestedSubjects = NormalizeSubjects(request.SubjectIds);
        // NormalizeSubjects stops at four items, so a count of four means more than three were
        // asked for; the check runs before any connection is opened.
        if (requestedSubjects.Count > 3)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "At most three subjects may be selected.");
        }

        using var connection = connections.OpenConnection();
        using var transaction = connection.BeginTransaction();
        // One round-trip ISO 8601 timestamp is shared by every row written in this transaction.
        var now = DateTime.UtcNow.ToString("O");
        // Distinct is needed because different inputs, such as a code and a display name, can
        // resolve to the same subjects row.
        var ensuredSubjectIds = EnsureSubjects(connection, transaction, requestedSubjects, now)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var userId = GetOrCreateUser(connection, transaction, request.DisplayName, request.CountryCode, request.RegionCode, now);

        if (request.CreateStarterClassrooms)
        {
            // Names are looked up inside the transaction so subjects just inserted by
            // EnsureSubjects are visible.
            var subjectNames = ResolveSubjects(connection, ensuredSubjectIds, transaction);

            foreach (var subjectId in ensuredSubjectIds)
            {
                using (var exists = connection.CreateCommand())
                {
                    // Microsoft.Data.Sqlite rejects commands on a connection with a pending
                    // transaction unless the command carries that transaction, so every command
                    // here sets it.
                    exists.Transaction = transaction;
                    exists.CommandText = """
SELECT COUNT(*)
FROM classrooms
WHERE user_profile_id = $user_profile_id AND subject_id = $subject_id AND is_archived = 0;
""";
                    Add(exists, "$user_profile_id", userId);
                    Add(exists, "$subject_id", subjectId);
                    // An existing unarchived classroom for this user and subject is kept, so
                    // running Apply again does not add duplicates.
                    if (Convert.ToInt32(exists.ExecuteScalar()) > 0)
                    {
                        continue;
                    }
                }

                // Falls back to the subject id itself as the label when no name was resolved for
                // it.
                var subjectName = subjectNames.GetValueOrDefault(subjectId, subjectId);
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // Only identity, location and school type are filled. academic_level is fixed to
                // 'Secondary1', the school type goes into both school_type and institution_type,
                // and the region name goes into school_authority.
                command.CommandText = """
INSERT INTO classrooms (
    id, user_profile_id, name, subject_id, grade_level, school_type, academic_level,
    country_code, region_code, country, school_authority, institution_type, school_year, term,
    performance_level, support_profile, language_education_mode, instruction_language,
    addressing_mode, formality_level, your_language_code, student_instruction_language_code,
    target_language_code, available_teacher_aids, excluded_teacher_aids, teacher_aids_note,
    curriculum_profile_id, teacher_style_profile_id, notes, is_archived, created_at, updated_at)
VALUES (
    $id, $user_profile_id, $name, $subject_id, NULL, $school_type, 'Secondary1',
    $country_code, $region_code, $country, $school_authority, $school_type, NULL, NULL,
    NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL,
    NULL, NULL, NULL, 0, $created_at, $updated_at);
""";
                Add(command, "$id", Guid.NewGuid().ToString("N"));
                Add(command, "$user_profile_id", userId);
                Add(command, "$name", subjectName + " - new class");
                Add(command, "$subject_id", subjectId);
                Add(command, "$school_type", BlankToNull(request.SchoolType));
                Add(command, "$country_code", BlankToNull(request.CountryCode));
                Add(command, "$region_code", BlankToNull(request.RegionCode));
                Add(command, "$country", BlankToNull(request.CountryName));
                Add(command, "$school_authority", BlankToNull(request.RegionName));
                Add(command, "$created_at", now);
                Add(command, "$updated_at", now);
                command.ExecuteNonQuery();
            }
        }

        // Verification runs only when subjects were requested. Throwing here leaves the
        // transaction uncommitted, and disposing it rolls back every insert.
        if (request.CreateStarterClassrooms && requestedSubjects.Count > 0)
        {
            if (ensuredSubjectIds.Length == 0)
            {
                throw new InvalidOperationException("No starter classroom subjects were resolved.");
            }

            foreach (var subjectId in ensuredSubjectIds)
            {
                using var verify = connection.CreateCommand();
                verify.Transaction = transaction;
                verify.CommandText = "SELECT COUNT(*) FROM classrooms WHERE user_profile_id = $user AND subject_id = $subject AND is_archived = 0;";
                Add(verify, "$user", userId);
                Add(verify, "$subject", subjectId);
                if (Convert.ToInt32(verify.ExecuteScalar()) == 0)
                {
                    throw new InvalidOperationException("A requested starter classroom was not persisted.");
                }
            }
        }

        // The diagnostic records how many starter subjects were handled, or 0 when no classrooms
        // were requested.
        ApplicationLifecycleDiagnostics.Write("starter-classrooms-commit-begin", details: request.CreateStarterClassrooms ? (ensuredSubjectIds.Length).ToString() : "0");
        transaction.Commit();
        ApplicationLifecycleDiagnostics.Write("starter-classrooms-commit-end");
    }

    public void Skip()
    {
        using var connection = connections.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM user_profiles;";
        // An existing profile means setup already happened, so Skip leaves the database untouched.
        if (Convert.ToInt32(command.ExecuteScalar()) > 0)
        {
            return;
        }

        // Creates the profile with the placeholder name and no starter classrooms.
        Apply(new PersonalizationRequest
        {
            DisplayName = "Teacher",
            CreateStarterClassrooms = false
        });
    }

    private static string GetOrCreateUser(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string displayName,
        string countryCode,
        string regionCode,
        string now)
    {
        // The earliest-created profile is reused and updated, so once a profile exists this method
        // never inserts a second one.
        using (var existing = connection.CreateCommand())
        {
            existing.Transaction = transaction;
            existing.CommandText = "SELECT id FROM user_profiles ORDER BY created_at LIMIT 1;";
            var id = Convert.ToString(existing.ExecuteScalar());
            if (!string.IsNullOrWhiteSpace(id))
            {
                using var update = connection.CreateCommand();
                update.Transaction = transaction;
                update.CommandText = """
UPDATE user_profiles
SET display_name = $display_name,
    country_code = $country_code,
    region_code = $region_code,
    updated_at = $updated_at
WHERE id = $id;
""";
                // A blank name falls back to "Teacher"; blank country or region codes are written
                // as NULL, clearing any previous values.
                Add(update, "$display_name", string.IsNullOrWhiteSpace(displayName) ? "Teacher" : displayName.Trim());
                Add(update, "$country_code", BlankToNull(countryCode));
                Add(update, "$region_code", BlankToNull(regionCode));
                Add(update, "$updated_at", now);
                Add(update, "$id", id);
                update.ExecuteNonQuery();
                return id;
            }
        }

        // New profiles start with interface language 'en', the 'Free' license tier and no default
        // or last-used subject, classroom or sequence.
        var newId = Guid.NewGuid().ToString("N");
        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
INSERT INTO user_profiles (
    id, display_name, ui_language, country_code, region_code, license_tier,
    default_subject_id, last_subject_id, last_classroom_id, last_sequence_id,
    created_at, updated_at)
VALUES (
    $id, $display_name, 'en', $country_code, $region_code, 'Free',
    NULL, NULL, NULL, NULL, $created_at, $updated_at);
""";
        Add(insert, "$id", newId);
        Add(insert, "$display_name", string.IsNullOrWhiteSpace(displayName) ? "Teacher" : displayName.Trim());
        Add(insert, "$country_code", BlankToNull(countryCode));
        Add(insert, "$region_code", BlankToNull(regionCode));
        Add(insert, "$created_at", now);
        Add(insert, "$updated_at", now);
        insert.ExecuteNonQuery();
        return newId;
    }

    /// <summary>
    /// Maps inputs to display names, preferring localized_name, then display_name, then code, then
    /// id, with empty strings skipped. Each name is stored under the row's id and, when that
    /// differs, also under the input text, so callers can look up by either key.
    /// </summary>
    private static Dictionary<string, string> ResolveSubjects(SqliteConnection connection, IReadOnlyList<string> ids, SqliteTransaction? transaction = null)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in ids)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // A value matches id, code, display name or localized name case-insensitively; without
            // ORDER BY, LIMIT 1 takes whichever matching row SQLite returns first.
            command.CommandText = """
SELECT id, COALESCE(NULLIF(localized_name, ''), NULLIF(display_name, ''), code, id)
FROM subjects
WHERE id = $value COLLATE NOCASE OR code = $value COLLATE NOCASE OR display_name = $value COLLATE NOCASE OR localized_name = $value COLLATE NOCASE
LIMIT 1;
""";
            Add(command, "$value", id);
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                result[reader.GetString(0)] = reader.GetString(1);
                if (!string.Equals(reader.GetString(0), id, StringComparison.OrdinalIgnoreCase))
                {
                    result[id] = reader.GetString(1);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns one subject id per requested item, in order, either reusing a matching row or
    /// inserting a 'General' subject whose display and localized names are the input text.
    /// </summary>
    private static IReadOnlyList<string> EnsureSubjects(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<string> requested,
        string now)
    {
        var output = new List<string>();
        foreach (var item in requested)
        {
            using (var exact = connection.CreateCommand())
            {
                exact.Transaction = transaction;
                exact.CommandText = """
SELECT id
FROM subjects
WHERE id = $value COLLATE NOCASE OR code = $value COLLATE NOCASE OR display_name = $value COLLATE NOCASE OR localized_name = $value COLLATE NOCASE
LIMIT 1;
""";
                Add(exact, "$value", item);
                var existing = Convert.ToString(exact.ExecuteScalar());
                if (!string.IsNullOrWhiteSpace(existing))
                {
                    output.Add(existing);
                    continue;
                }
            }

            var id = "subject-" + Guid.NewGuid().ToString("N");
            // The id is random, so a uniqueness conflict on insert can only come from the code
            // derived from the text.
            var code = BuildSubjectCode(item);
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
INSERT INTO subjects (
    id, code, display_name, localized_name, subject_group, module_key,
    is_active, created_at, updated_at)
VALUES (
    $id, $code, $display_name, $localized_name, 'General', NULL,
    1, $created_at, $updated_at);
""";
            Add(insert, "$id", id);
            Add(insert, "$code", code);
            Add(insert, "$display_name", item);
            Add(insert, "$localized_name", item);
            Add(insert, "$created_at", now);
            Add(insert, "$updated_at", now);
            try
            {
                insert.ExecuteNonQuery();
                output.Add(id);
            }
            catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
            {
                using var lookup = connection.CreateCommand();
                lookup.Transaction = transaction;
                lookup.CommandText = "SELECT id FROM subjects WHERE code = $code LIMIT 1;";
                Add(lookup, "$code", code);
                var existing = Convert.ToString(lookup.ExecuteScalar());
                if (string.IsNullOrWhiteSpace(existing))
                {
                    throw;
                }
                output.Add(existing);
            }
        }

        return output;
    }

    /// <summary>
    /// Lower-cases the text, turns every non-letter-or-digit into a hyphen, collapses runs of
    /// hyphens and trims them, e.g. " Art &amp; Design " becomes "art-design"; text with no letters
    /// or digits gets a random "subject-" code.
    /// </summary>
    private static string BuildSubjectCode(string value)
    {
        var cleaned = new string(value.Trim().ToLowerInvariant().Select(character =>
            char.IsLetterOrDigit(character) ? character : '-').ToArray());
        while (cleaned.Contains("--", StringComparison.Ordinal))
        {
            cleaned = cleaned.Replace("--", "-", StringComparison.Ordinal);
        }

        cleaned = cleaned.Trim('-');
        return string.IsNullOrWhiteSpace(cleaned) ? "subject-" + Guid.NewGuid().ToString("N") : cleaned;
    }

    /// <summary>
    /// Drops blank entries and removes duplicates case-insensitively, keeping the first spelling;
    /// Take(4) lets Apply's count check see a selection longer than three.
    /// </summary>
    private static IReadOnlyList<string> NormalizeSubjects(IEnumerable<string> values)
        => values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(4).ToArray();

    /// <summary>
    /// Null or whitespace-only text becomes DBNull so the column is stored as NULL; other text is
    /// trimmed.
    /// </summary>
    private static object BlankToNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();

    /// <summary>
    /// Maps a null value to DBNull so the parameter binds as SQL NULL.
    /// </summary>
    private static void Add(SqliteCommand command, string name, object? value)
        => command.Parameters.AddWithValue(name, value ?? DBNull.Value);
}
