/*
 * Works out three language codes for a classroom and then for one piece of material: the
 * teacher-facing "your" language, the student instruction language and the target language.
 * ResolveClassroom lays stored classroom values over defaults taken from the classroom's
 * instruction language, the subject, the country and finally English, and records where each value
 * came from. ResolveNewClassroom feeds it a classroom built from preferences. ResolveMaterial then
 * lays per-material overrides over a classroom result, and ApplyToRequest copies both results onto
 * an AiTaskRequest. Labels, locale tags, country names and free text all pass through
 * NormalizeCode into short lower-case codes, and ToDisplayName turns those codes back into labels.
 */
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Every member is static and the only shared data are the static label arrays, so calls can be
/// made in any order.
/// </summary>
public static class ClassroomLanguageSettingsResolver
{
    /// <summary>
    /// Selector label meaning "no override". NormalizeOverrideCode treats it like a blank value,
    /// matching case-insensitively after trimming, and ApplyToRequest writes it back out for an
    /// absent material override.
    /// </summary>
    public const string InheritFromClassroom = "Inherit from Classroom";

    /// <summary>
    /// The ten names ToDisplayName returns for known codes. ResolveCountryLanguageCode also uses
    /// this list as a filter, so only these languages are accepted from a country name.
    /// </summary>
    public static readonly string[] LanguageLabels =
    [
        "German",
        "English",
        "French",
        "Spanish",
        "Italian",
        "Latin",
        "Ancient Greek",
        "Polish",
        "Urdu",
        "Punjabi"
    ];

    /// <summary>
    /// The same labels with the inherit choice first, for selectors where keeping the classroom
    /// value is an option.
    /// </summary>
    public static readonly string[] LanguageLabelsWithInherit =
    [
        InheritFromClassroom,
        .. LanguageLabels
    ];

    /// <summary>
    /// Steers the defaults in ResolveClassroom. Only Modern lets the instruction language default
    /// to the subject's language, while any kind except None makes the target language default to
    /// it.
    /// </summary>
    private enum LanguageSubjectKind
    {
        None,
        Modern,
        Classical,
        MotherTongue
    }

    public static ResolvedClassroomLanguageSettings ResolveClassroom(
        Classroom? classroom,
        string subjectDisplayName,
        string? appLanguageCode = null,
        AppPreferences? schoolPreferences = null)
    {
        // The display name beats SubjectId. If both are blank this is the empty string, and
        // ResolveSubjectLanguage then falls back to the education mode.
        var subject = FirstNonEmpty(subjectDisplayName, classroom?.SubjectId);
        // Each step yields null for a blank or unrecognised value, so the chain moves on:
        // classroom country, then the school's default country, then the app language.
        var countryLanguage = ResolveCountryLanguageCode(classroom?.Country, classroom?.CountryCode)
            ?? ResolveCountryLanguageCode(null, schoolPreferences?.DefaultCountryCode)
            ?? NormalizeOverrideCode(appLanguageCode);
        var classroomInstruction = NormalizeOverrideCode(classroom?.InstructionLanguage);
        // Without this reset the phrase would reach NormalizeCode as an unknown word and come back
        // as the two-letter code "sa". The check ignores case but not surrounding spaces.
        if (string.Equals(classroom?.InstructionLanguage, "Same as subject language", StringComparison.OrdinalIgnoreCase))
            classroomInstruction = null;

        var subjectLanguage = ResolveSubjectLanguage(subject, classroom?.LanguageEducationMode);
        var subjectKind = ResolveSubjectKind(subject, classroom?.LanguageEducationMode, subjectLanguage);
        // Values already saved on the classroom. Each non-blank one beats every default for its
        // field.
        var storedYour = NormalizeCode(classroom?.YourLanguageCode);
        var storedInstruction = NormalizeCode(classroom?.StudentInstructionLanguageCode);
        var storedTarget = NormalizeCode(classroom?.TargetLanguageCode);

        // The classroom's instruction language is tried before the stored student instruction
        // code. If nothing is known, English is used.
        var yourCode = storedYour
            ?? classroomInstruction
            ?? storedInstruction
            ?? countryLanguage
            ?? "en";
        // Both classroom-level instruction values share the label "DefaultedFromClassroom". The
        // labels are compared literally later, so they must stay in step with
        // ResolveAggregateClassroomSource and ResolveMaterial.
        var yourSource = storedYour != null
            ? "Stored"
            : classroomInstruction != null || storedInstruction != null
                ? "DefaultedFromClassroom"
                : countryLanguage != null
                    ? "DefaultedFromSchoolCountry"
                    : "ProductFallback";

        string instructionCode, instructionSource;
        // Example: CountryCode "DE", subject "English", nothing stored. The subject kind is
        // Modern, so this gives "en" with source DefaultedFromSubject, while the your language is
        // "de" from the country.
        if (storedInstruction != null)
        {
            instructionCode = storedInstruction;
            instructionSource = "Stored";
        }
        else if (classroomInstruction != null)
        {
            instructionCode = classroomInstruction;
            instructionSource = "ClassroomInstructionLanguage";
        }
        else if (subjectKind == LanguageSubjectKind.Modern)
        {
            instructionCode = subjectLanguage ?? countryLanguage ?? "en";
            instructionSource = "DefaultedFromSubject";
        }
        else if (countryLanguage != null)
        {
            instructionCode = countryLanguage;
            instructionSource = "DefaultedFromSchoolCountry";
        }
        else
        {
            instructionCode = "en";
            instructionSource = "ProductFallback";
        }

        string targetCode, targetSource;
        if (storedTarget != null)
        {
            targetCode = storedTarget;
            targetSource = "Stored";
        }
        else if (subjectKind is LanguageSubjectKind.Modern or LanguageSubjectKind.Classical or LanguageSubjectKind.MotherTongue)
        {
            // Classical kind can come from the mode alone. In that case the subject language may
            // be null, and the target then takes the instruction code.
            targetCode = subjectLanguage ?? instructionCode;
            targetSource = "DefaultedFromSubject";
        }
        else
        {
            // A subject with no language of its own is taught in the instruction language. The
            // target therefore copies both that code and its source label.
            targetCode = instructionCode;
            targetSource = instructionSource;
        }

        // Example: sources DefaultedFromSchoolCountry, DefaultedFromSubject, DefaultedFromSubject
        // give "Mixed". Three DefaultedFromSchoolCountry, as for "Maths" in Germany, give
        // DefaultedFromSchoolCountry.
        var aggregate = ResolveAggregateClassroomSource(yourSource, instructionSource, targetSource);
        return new ResolvedClassroomLanguageSettings(
            yourCode,
            instructionCode,
            targetCode,
            ToDisplayName(yourCode),
            ToDisplayName(instructionCode),
            ToDisplayName(targetCode),
            yourSource,
            instructionSource,
            targetSource,
            aggregate);
    }

    /// <summary>
    /// Builds a transient classroom that carries only the preference defaults. Nothing is stored on
    /// it, so no field is "Stored" and the aggregate never is. The preferred language goes in as
    /// the app-language fallback and the school preferences argument is null.
    /// </summary>
    public static ResolvedClassroomLanguageSettings ResolveNewClassroom(AppPreferences? preferences, string subjectDisplayName)
    {
        var appLanguage = preferences?.PreferredLanguage;
        // "System" is dropped here because NormalizeCode would otherwise turn it into "sy".
        // Dropping it lets the chain end at English when no country is set.
        var schoolPreferences = string.Equals(appLanguage, "System", StringComparison.OrdinalIgnoreCase) ? null : appLanguage;
        return ResolveClassroom(
            new Classroom
            {
                Country = preferences?.DefaultCountryCode,
                CountryCode = preferences?.DefaultCountryCode,
                InstitutionType = preferences?.DefaultInstitutionType
            },
            subjectDisplayName,
            schoolPreferences,
            null);
    }

    /// <summary>
    /// A blank or inherit override becomes null and keeps the classroom value. The override codes
    /// are also returned so ApplyToRequest can tell which fields were set on the material.
    /// </summary>
    public static ResolvedMaterialLanguageSettings ResolveMaterial(
        ResolvedClassroomLanguageSettings classroomSettings,
        string? yourOverride,
        string? studentInstructionOverride,
        string? targetOverride)
    {
        var yourCode = NormalizeOverrideCode(yourOverride);
        var instructionCode = NormalizeOverrideCode(studentInstructionOverride);
        var targetCode = NormalizeOverrideCode(targetOverride);
        var resolvedYour = yourCode ?? classroomSettings.YourLanguageCode;
        var resolvedInstruction = instructionCode ?? classroomSettings.StudentInstructionLanguageCode;
        var resolvedTarget = targetCode ?? classroomSettings.TargetLanguageCode;
        // Any single override marks the whole result "MaterialOverride". With no override, only a
        // fully stored classroom gives "ClassroomStored". Single-default and "Mixed" classrooms
        // both give "DefaultFallback".
        var source = yourCode != null || instructionCode != null || targetCode != null
            ? "MaterialOverride"
            : classroomSettings.AggregateSource == "Stored"
                ? "ClassroomStored"
                : "DefaultFallback";

        return new ResolvedMaterialLanguageSettings(
            resolvedYour,
            resolvedInstruction,
            resolvedTarget,
            ToDisplayName(resolvedYour),
            ToDisplayName(resolvedInstruction),
            ToDisplayName(resolvedTarget),
            yourCode,
            instructionCode,
            targetCode,
            source);
    }

    /// <summary>
    /// Override properties receive codes or null, while the Resolved properties and most Parameters
    /// receive display names. Classroom code and source values are also copied into Parameters.
    /// </summary>
    public static void ApplyToRequest(
        AiTaskRequest request,
        ResolvedClassroomLanguageSettings classroomSettings,
        ResolvedMaterialLanguageSettings materialSettings)
    {
        request.YourLanguageCodeOverride = materialSettings.YourLanguageCodeOverride;
        request.StudentInstructionLanguageCodeOverride = materialSettings.StudentInstructionLanguageCodeOverride;
        request.TargetLanguageCodeOverride = materialSettings.TargetLanguageCodeOverride;
        request.ResolvedYourLanguage = materialSettings.YourLanguage;
        request.ResolvedStudentInstructionLanguage = materialSettings.StudentInstructionLanguage;
        request.ResolvedTargetLanguage = materialSettings.TargetLanguage;

        request.Parameters["ClassroomYourLanguage"] = classroomSettings.YourLanguage;
        request.Parameters["ClassroomStudentInstructionLanguage"] = classroomSettings.StudentInstructionLanguage;
        request.Parameters["ClassroomTargetLanguage"] = classroomSettings.TargetLanguage;
        request.Parameters["ClassroomYourLanguageCode"] = classroomSettings.YourLanguageCode;
        request.Parameters["ClassroomStudentInstructionLanguageCode"] = classroomSettings.StudentInstructionLanguageCode;
        request.Parameters["ClassroomTargetLanguageCode"] = classroomSettings.TargetLanguageCode;
        request.Parameters["ClassroomYourLanguageSource"] = classroomSettings.YourLanguageSource;
        request.Parameters["ClassroomStudentInstructionLanguageSource"] = classroomSettings.StudentInstructionLanguageSource;
        request.Parameters["ClassroomTargetLanguageSource"] = classroomSettings.TargetLanguageSource;
        request.Parameters["ClassroomLanguageSettingsSource"] = classroomSettings.AggregateSource;
        // A field with no material override is written as the inherit label rather than left out.
        request.Parameters["MaterialYourLanguageOverride"] = materialSettings.YourLanguageCodeOverride ?? InheritFromClassroom;
        request.Parameters["MaterialStudentInstructionLanguageOverride"] = materialSettings.StudentInstructionLanguageCodeOverride ?? InheritFromClassroom;
        request.Parameters["MaterialTargetLanguageOverride"] = materialSettings.TargetLanguageCodeOverride ?? InheritFromClassroom;
        request.Parameters["ResolvedYourLanguage"] = materialSettings.YourLanguage;
        request.Parameters["ResolvedStudentInstructionLanguage"] = materialSettings.StudentInstructionLanguage;
        request.Parameters["ResolvedTargetLanguage"] = materialSettings.TargetLanguage;
        request.Parameters["LanguageSettingResolutionSource"] = materialSettings.ResolutionSource;

        // The same three material display names repeated under alias keys: the your language as
        // teacher-facing, the instruction language, and the target as task, exercise and solution
        // language.
        request.Parameters["ResolvedTeacherLanguage"] = materialSettings.YourLanguage;
        request.Parameters["ResolvedTeacherFacingLanguage"] = materialSettings.YourLanguage;
        request.Parameters["TeacherFacingLanguage"] = materialSettings.YourLanguage;
        request.Parameters["ResolvedInstructionLanguage"] = materialSettings.StudentInstructionLanguage;
        request.Parameters["StudentInstructionLanguage"] = materialSettings.StudentInstructionLanguage;
        request.Parameters["ResolvedStudentTaskLanguage"] = materialSettings.TargetLanguage;
        request.Parameters["ResolvedStudentExerciseLanguage"] = materialSettings.TargetLanguage;
        request.Parameters["StudentTaskLanguage"] = materialSettings.TargetLanguage;
        request.Parameters["StudentExerciseLanguage"] = materialSettings.TargetLanguage;
        request.Parameters["TargetLanguage"] = materialSettings.TargetLanguage;
        request.Parameters["SolutionLanguage"] = materialSettings.TargetLanguage;
        request.Parameters["ResolvedSolutionLanguage"] = materialSettings.TargetLanguage;
        request.Parameters["LanguageContractIncluded"] = bool.TrueString;
        request.Parameters["LanguageContractOverrideReason"] = "Explicit classroom/material language settings resolved before prompt construction.";
    }

    /// <summary>
    /// Accepts codes or labels: "de", "Deutsch" and "german" all give "German". An unknown value
    /// such as "Dutch" normalises to "du", matches nothing and comes back trimmed as "Dutch". A
    /// blank or null value gives "English".
    /// </summary>
    public static string ToDisplayName(string? codeOrLabel)
    {
        return NormalizeCode(codeOrLabel) switch
        {
            "de" => "German",
            "en" => "English",
            "fr" => "French",
            "es" => "Spanish",
            "it" => "Italian",
            "la" => "Latin",
            "grc" => "Ancient Greek",
            "pl" => "Polish",
            "ur" => "Urdu",
            "pa" => "Punjabi",
            _ => string.IsNullOrWhiteSpace(codeOrLabel) ? "English" : codeOrLabel.Trim()
        };
    }

    /// <summary>
    /// Unknown input is cut to its first two lower-case letters, so "nl-NL" gives "nl". A single
    /// character gives null.
    /// </summary>
    public static string? ToCode(string? labelOrCode) => NormalizeCode(labelOrCode);

    /// <summary>
    /// An explicit language beats the classroom. A null subject is allowed, because FirstNonEmpty
    /// skips it and uses the classroom's SubjectId. The classroom path passes no app language, so
    /// the result can still end at "en".
    /// </summary>
    public static string? ResolveEffectiveContentLanguageCode(
        Classroom? classroom,
        string? subject = null,
        AppPreferences? schoolPreferences = null,
        string? explicitLanguage = null)
    {
        return NormalizeOverrideCode(explicitLanguage)
            ?? ResolveClassroom(classroom, subject!, null, schoolPreferences).StudentInstructionLanguageCode;
    }

    /// <summary>
    /// Like NormalizeCode, except that the inherit label also counts as "no value".
    /// </summary>
    private static string? NormalizeOverrideCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), InheritFromClassroom, StringComparison.OrdinalIgnoreCase))
            return null;
        return NormalizeCode(value);
    }

    /// <summary>
    /// Trims and lower-cases, then maps language names, locale tags, country names and German
    /// spellings to one code. Anything else of two or more characters keeps its first two letters,
    /// and blank or one-character input gives null.
    /// </summary>
    private static string? NormalizeCode(string? value)
    {
        var compact = value?.Trim();
        if (string.IsNullOrWhiteSpace(compact))
            return null;

        return compact.ToLowerInvariant() switch
        {
            "de" or "de-de" or "german" or "deutsch" or "germany" or "deutschland" => "de",
            "en" or "en-us" or "en-gb" or "english" or "england" or "englisch" or "usa" or "united states" or "united kingdom" => "en",
            "fr" or "fr-fr" or "french" or "france" or "französisch" or "franzoesisch" => "fr",
            "es" or "es-es" or "spain" or "spanish" or "spanisch" => "es",
            "it" or "it-it" or "italy" or "italian" or "italienisch" => "it",
            "la" or "latin" or "latein" => "la",
            "grc" or "ancient greek" or "altgriechisch" or "greek ancient" => "grc",
            "pl" or "pl-pl" or "polish" or "poland" or "polnisch" => "pl",
            "ur" or "ur-pk" or "urdu" => "ur",
            "pa" or "pa-in" or "pa-pk" or "punjabi" or "panjabi" => "pa",
            var other => other.Length >= 2 ? other[..2] : null
        };
    }

    private static string? ResolveCountryLanguageCode(string? country, string? countryCode)
    {
        // The country code wins over the country name. An unlisted value falls back to
        // NormalizeCode on the name only, keeping only a known language, so "Netherlands" gives
        // null, as does an unlisted code with no name.
        var normalized = FirstNonEmpty(countryCode, country).Trim().ToUpperInvariant();
        // Matching runs after trimming and upper-casing. Example: a country of "Italia" with no
        // code is not listed, but NormalizeCode gives "it", which maps to Italian in
        // LanguageLabels, so the result is "it".
        return normalized switch
        {
            "US" or "UK" or "GB" or "AU" or "CA" or "IE" or "NZ" or "USA" or "UNITED STATES" or "UNITED STATES OF AMERICA" or "UNITED KINGDOM" => "en",
            "AT" or "DE" or "DEU" or "AUT" or "GERMANY" or "DEUTSCHLAND" => "de",
            "FR" or "FRA" or "FRANCE" => "fr",
            "ES" or "ESP" or "SPAIN" => "es",
            "IT" or "ITA" or "ITALY" => "it",
            "PL" or "POL" or "POLAND" => "pl",
            "" => null,
            _ => NormalizeCode(country) is { } code && LanguageLabels.Contains(ToDisplayName(code)) ? code : null
        };
    }

    /// <summary>
    /// The mode is read only when the subject is blank. The checks are case-insensitive substring
    /// tests in a fixed order, so "English and German" gives "en". Urdu and Punjabi are never
    /// detected and give null.
    /// </summary>
    private static string? ResolveSubjectLanguage(string subject, string? mode)
    {
        var source = FirstNonEmpty(subject, mode);
        if (string.IsNullOrWhiteSpace(source))
            return null;
        if (ContainsAny(source, "english", "englisch")) return "en";
        if (ContainsAny(source, "french", "franz", "franzoesisch", "französisch")) return "fr";
        if (ContainsAny(source, "spanish", "spanisch")) return "es";
        if (ContainsAny(source, "italian", "italien")) return "it";
        if (ContainsAny(source, "latin", "latein")) return "la";
        if (ContainsAny(source, "ancient greek", "altgriechisch")) return "grc";
        if (ContainsAny(source, "polish", "polnisch")) return "pl";
        if (ContainsAny(source, "german", "deutsch")) return "de";
        return null;
    }

    /// <summary>
    /// Classical is tested first, then Modern, then German as MotherTongue. So subject "Deutsch"
    /// with mode "ForeignLanguage" is Modern, and its instruction language then defaults to "de".
    /// </summary>
    private static LanguageSubjectKind ResolveSubjectKind(string subject, string? mode, string? subjectLanguage)
    {
        if (ContainsAny(mode, "ClassicalLanguage") || ContainsAny(subject, "latin", "latein", "ancient greek", "altgriechisch"))
            return LanguageSubjectKind.Classical;

        var isModern = ContainsAny(mode, "ForeignLanguage", "AdditionalLanguage") ||
                       subjectLanguage is "en" or "fr" or "es" or "it" or "pl";
        if (isModern)
            return LanguageSubjectKind.Modern;

        if (subjectLanguage == "de")
            return LanguageSubjectKind.MotherTongue;

        return LanguageSubjectKind.None;
    }

    /// <summary>
    /// Returns "Stored" when every field is stored. It returns the one shared non-stored label when
    /// exactly one such label occurs, even alongside stored fields, and "Mixed" otherwise.
    /// </summary>
    private static string ResolveAggregateClassroomSource(params string[] sources)
    {
        if (sources.All(source => source == "Stored"))
            return "Stored";
        var nonStored = sources
            .Where(source => source != "Stored")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (nonStored.Count == 1 && sources.All(source => source == "Stored" || source == nonStored[0]))
            return nonStored[0];
        return "Mixed";
    }

    /// <summary>
    /// Blank or null input never matches. The matching is ordinal and ignores case.
    /// </summary>
    private static bool ContainsAny(string? value, params string[] needles) =>
        !string.IsNullOrWhiteSpace(value) &&
        needles.Any(needle => value.Contains(needle, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The result is trimmed and never null: empty when every value is blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}

/// <summary>
/// Classroom-level result holding a code, a display name and a source label for each of the three
/// languages, plus the aggregate source that ResolveMaterial checks for "Stored".
/// </summary>
public sealed record ResolvedClassroomLanguageSettings(
    string YourLanguageCode,
    string StudentInstructionLanguageCode,
    string TargetLanguageCode,
    string YourLanguage,
    string StudentInstructionLanguage,
    string TargetLanguage,
    string YourLanguageSource,
    string StudentInstructionLanguageSource,
    string TargetLanguageSource,
    string AggregateSource);
