/*
 * Works out which language each part of an AI-generated teaching material should use, from an
 * AiTaskRequest's typed fields and its string Parameters. ResolveProfile settles the subject, the
 * teacher-facing, student-instruction and target languages, an education mode and learner-level
 * flags. ResolveRoles then maps that profile onto per-role languages such as exercise, grammar
 * metalanguage and solution. A FinalResolvedLanguageContract on the request overrides all
 * inference. Free text passes through ResolveReadableLanguageName, and the mode tests and role
 * table compare against its canonical English names.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public static class LanguageSubjectProfileResolver
{
    /// <summary>
    /// Each language comes from the first non-blank source in a fixed priority list, which ends in
    /// "German". Teacher-facing must be resolved first, because both the student-instruction and
    /// the target language fall back to it. For example, with no contract and only
    /// InstructionLanguage "Englisch", teacherFacing and studentInstruction both become "English".
    /// </summary>
    public static LanguageSubjectProfile ResolveProfile(AiTaskRequest request)
    {
        var finalLanguageContract = request.FinalResolvedLanguageContract;
        var subject = FirstNonEmpty(GetParameter(request, "Subject"), request.Subject);
        var teacherFacing = finalLanguageContract?.TeacherFacingLanguage ?? ResolveReadableLanguageName(FirstNonEmpty(
            GetParameter(request, "ResolvedYourLanguage"),
            request.ResolvedYourLanguage,
            GetParameter(request, "ResolvedTeacherFacingLanguage"),
            GetParameter(request, "ResolvedTeacherLanguage"),
            GetParameter(request, "TeacherLanguage"),
            request.InstructionLanguage,
            GetParameter(request, "ProficiencyProfileClassroomLanguage"),
            "German"));
        var studentInstruction = finalLanguageContract?.StudentInstructionLanguage ?? ResolveReadableLanguageName(FirstNonEmpty(
            GetParameter(request, "ResolvedStudentInstructionLanguage"),
            request.ResolvedStudentInstructionLanguage,
            GetParameter(request, "ResolvedInstructionLanguage"),
            request.InstructionLanguage,
            teacherFacing));
        // The contract's TargetLanguage wins, then its MaterialContentLanguage, and only then
        // inference from parameters and subject.
        var targetLanguage = finalLanguageContract?.TargetLanguage
            ?? finalLanguageContract?.MaterialContentLanguage
            ?? ResolveTargetLanguage(subject, request, teacherFacing);
        // With a contract, its mode and source are taken as they are and nothing is written back;
        // otherwise ResolveMode infers them.
        var modeResolution = finalLanguageContract == null
            ? ResolveMode(subject, targetLanguage, request)
            : new ModeResolution(finalLanguageContract.LanguageEducationMode, finalLanguageContract.LanguageEducationModeSource);
        var mode = modeResolution.Mode;
        var cefrLevel = ResolveCefrLevel(request);
        var learningYear = FirstNonEmpty(GetParameter(request, "LearningYear"), GetParameter(request, "ApproximateLearningYear"));
        var isBeginner = IsBeginner(learningYear, cefrLevel, request);
        var isClassical = mode == LanguageEducationMode.ClassicalLanguage;
        var isForeign = mode == LanguageEducationMode.ForeignLanguage;
        var preferClassroomInstructions = TeacherPrefersClassroomLanguageInstructions(request);
        // ResolveMode honours a saved "LanguageEducationMode" parameter only when the recorded
        // source is blank or "ExplicitUserSelection". Storing an inferred source here therefore
        // stops that parameter from being read again on the same request. Parameters must be
        // writable.
        if (finalLanguageContract == null)
        {
            request.Parameters["LanguageEducationModeSource"] = modeResolution.Source;
            request.Parameters["LanguageEducationModeResolved"] = mode.ToString();
        }

        // SubjectDomain is "Language" only when the subject text itself canonicalizes to a known
        // language name, whatever the mode. IsLanguageSubjectName covers the four
        // language-teaching modes but not MotherTongue or None. The beginner flag also requires
        // ForeignLanguage or AdditionalLanguage, because the pattern binds before &&.
        return new LanguageSubjectProfile
        {
            SubjectName = subject,
            SubjectDomain = IsLanguageSubjectName(subject) ? "Language" : null,
            TargetLanguage = targetLanguage,
            InstructionLanguage = studentInstruction,
            TeacherFacingLanguage = teacherFacing,
            LanguageEducationMode = mode,
            LanguageEducationModeSource = modeResolution.Source,
            LearningYear = learningYear,
            CefrLevel = cefrLevel,
            IsLanguageLearningSubject = mode is LanguageEducationMode.ForeignLanguage or LanguageEducationMode.AdditionalLanguage or LanguageEducationMode.ClassicalLanguage or LanguageEducationMode.BilingualContent,
            IsModernForeignLanguage = isForeign,
            IsClassicalLanguage = isClassical,
            IsBeginnerLanguageLearner = isBeginner && mode is LanguageEducationMode.ForeignLanguage or LanguageEducationMode.AdditionalLanguage,
            PreferClassroomLanguageInstructions = preferClassroomInstructions
        };
    }

    /// <summary>
    /// A contract short-circuits inference. Exercises follow its material content language, grammar
    /// explanations follow its student instruction language, and the detailed contract is always
    /// requested. Without a contract, the profile is built, which may write mode parameters into
    /// the request, and is then mapped by the overload below.
    /// </summary>
    public static ResolvedLanguageRoles ResolveRoles(AiTaskRequest request)
    {
        var finalLanguageContract = request.FinalResolvedLanguageContract;
        if (finalLanguageContract != null)
        {
            return new ResolvedLanguageRoles
            {
                GeneralLanguage = finalLanguageContract.MaterialContentLanguage,
                StudentInstructionLanguage = finalLanguageContract.StudentInstructionLanguage,
                StudentExerciseLanguage = finalLanguageContract.MaterialContentLanguage,
                StudentGrammarMetaLanguage = finalLanguageContract.StudentInstructionLanguage,
                SolutionLanguage = finalLanguageContract.SolutionLanguage,
                TeacherFacingLanguage = finalLanguageContract.TeacherFacingLanguage,
                LanguageEducationMode = finalLanguageContract.LanguageEducationMode,
                NeedsDetailedLanguageContract = true,
                ResolutionReason = "FinalResolvedLanguageContract"
            };
        }

        var profile = ResolveProfile(request);
        return ResolveRoles(profile);
    }

    /// <summary>
    /// Blank profile values fall back toward "German", so every role gets a non-empty name.
    /// ForeignLanguage works in the target language unless the teacher asked for classroom-language
    /// instructions. AdditionalLanguage is fully immersive. ClassicalLanguage explains in the
    /// teacher's language, and BilingualContent explains in the student instruction language.
    /// Example: English with PreferClassroomLanguageInstructions and InstructionLanguage "German"
    /// gives German instructions and grammar notes, but English exercises and solutions.
    /// </summary>
    public static ResolvedLanguageRoles ResolveRoles(LanguageSubjectProfile profile)
    {
        var target = FirstNonEmpty(profile.TargetLanguage, profile.TeacherFacingLanguage, "German");
        var teacherFacing = FirstNonEmpty(profile.TeacherFacingLanguage, profile.InstructionLanguage, "German");
        var studentInstruction = FirstNonEmpty(profile.InstructionLanguage, teacherFacing);
        // Any other mode, None included, takes the lean arm. MotherTongue puts every role in the
        // target language, and any other mode puts every role in the teacher-facing language.
        return profile.LanguageEducationMode switch
        {
            LanguageEducationMode.ForeignLanguage => new ResolvedLanguageRoles
            {
                GeneralLanguage = target,
                StudentInstructionLanguage = profile.PreferClassroomLanguageInstructions ? studentInstruction : target,
                StudentExerciseLanguage = target,
                StudentGrammarMetaLanguage = profile.PreferClassroomLanguageInstructions ? studentInstruction : target,
                SolutionLanguage = target,
                TeacherFacingLanguage = teacherFacing,
                LanguageEducationMode = profile.LanguageEducationMode,
                NeedsDetailedLanguageContract = true,
                ResolutionReason = "ModernForeignLanguageSubject"
            },
            LanguageEducationMode.AdditionalLanguage => new ResolvedLanguageRoles
            {
                GeneralLanguage = target,
                StudentInstructionLanguage = target,
                StudentExerciseLanguage = target,
                StudentGrammarMetaLanguage = target,
                SolutionLanguage = target,
                TeacherFacingLanguage = teacherFacing,
                LanguageEducationMode = profile.LanguageEducationMode,
                NeedsDetailedLanguageContract = true,
                ResolutionReason = "AdditionalLanguageSubject"
            },
            LanguageEducationMode.ClassicalLanguage => new ResolvedLanguageRoles
            {
                GeneralLanguage = target,
                StudentInstructionLanguage = teacherFacing,
                StudentExerciseLanguage = target,
                StudentGrammarMetaLanguage = teacherFacing,
                SolutionLanguage = target,
                TeacherFacingLanguage = teacherFacing,
                LanguageEducationMode = profile.LanguageEducationMode,
                NeedsDetailedLanguageContract = true,
                ResolutionReason = "ClassicalLanguageSubject"
            },
            LanguageEducationMode.BilingualContent => new ResolvedLanguageRoles
            {
                GeneralLanguage = target,
                StudentInstructionLanguage = studentInstruction,
                StudentExerciseLanguage = target,
                StudentGrammarMetaLanguage = studentInstruction,
                SolutionLanguage = target,
                TeacherFacingLanguage = teacherFacing,
                LanguageEducationMode = profile.LanguageEducationMode,
                NeedsDetailedLanguageContract = true,
                ResolutionReason = "BilingualContentSubject"
            },
            _ => new ResolvedLanguageRoles
            {
                GeneralLanguage = profile.LanguageEducationMode == LanguageEducationMode.MotherTongue ? target : teacherFacing,
                StudentInstructionLanguage = profile.LanguageEducationMode == LanguageEducationMode.MotherTongue ? target : teacherFacing,
                StudentExerciseLanguage = profile.LanguageEducationMode == LanguageEducationMode.MotherTongue ? target : teacherFacing,
                StudentGrammarMetaLanguage = profile.LanguageEducationMode == LanguageEducationMode.MotherTongue ? target : teacherFacing,
                SolutionLanguage = profile.LanguageEducationMode == LanguageEducationMode.MotherTongue ? target : teacherFacing,
                TeacherFacingLanguage = profile.LanguageEducationMode == LanguageEducationMode.MotherTongue ? target : teacherFacing,
                LanguageEducationMode = profile.LanguageEducationMode,
                NeedsDetailedLanguageContract = false,
                ResolutionReason = profile.LanguageEducationMode == LanguageEducationMode.MotherTongue
                    ? "MotherTongueLeanContract"
                    : "OrdinaryContentSubjectLeanContract"
            }
        };
    }

    /// <summary>
    /// Pairs the chosen mode with a label for how it was found, and ResolveProfile stores that
    /// label in the request.
    /// </summary>
    private sealed record ModeResolution(LanguageEducationMode Mode, string Source);

    /// <summary>
    /// Sources are tried from most to least explicit, and the first hit returns, so the order
    /// settles conflicts. CLIL cues beat DaZ-style cues, which beat language-name defaults. For
    /// example, subject "Deutsch als Zweitsprache" returns AdditionalLanguage before the German
    /// check could make it MotherTongue.
    /// </summary>
    private static ModeResolution ResolveMode(string subject, string targetLanguage, AiTaskRequest request)
    {
        var savedSource = GetParameter(request, "LanguageEducationModeSource");
        // A saved mode parameter counts as the user's choice only if no source was recorded or the
        // recorded source was an explicit selection.
        var savedManualMode = string.IsNullOrWhiteSpace(savedSource) || string.Equals(savedSource, "ExplicitUserSelection", StringComparison.OrdinalIgnoreCase)
            ? GetParameter(request, "LanguageEducationMode")
            : null;
        // Spaces, slashes and hyphens are stripped first, so "Foreign Language" or
        // "bilingual-content" parse case-insensitively. An all-blank chain gives an empty string,
        // which fails to parse and drops through to inference.
        if (Enum.TryParse<LanguageEducationMode>(NormalizeModeName(FirstNonEmpty(
            savedManualMode,
            GetParameter(request, "LanguageSubjectType"),
            GetParameter(request, "LanguageSubjectMode"))), ignoreCase: true, out var explicitMode))
        {
            return new ModeResolution(explicitMode, "ExplicitUserSelection");
        }

        // The cues may appear in any of the joined fields, and a null field joins as empty text.
        var modeText = string.Join(" ", subject, targetLanguage, request.UserInstructions, request.LearningObjective, GetParameter(request, "Topic"));
        if (ContainsAny(modeText, "bilingual content", "CLIL", "bilingualer Sachfachunterricht"))
        {
            return new ModeResolution(LanguageEducationMode.BilingualContent, "InferredFallback");
        }

        // Short tokens like "ESL" or "DaF" must stand as whole words. The longer phrases use a
        // case-insensitive substring test.
        if (Regex.IsMatch(modeText, @"\b(?:ESL|EAL|DaZ|DaF)\b", RegexOptions.IgnoreCase)
            || ContainsAny(modeText, "additional language", "Deutsch als Zweitsprache", "Deutsch als Fremdsprache", "German A1"))
        {
            return new ModeResolution(LanguageEducationMode.AdditionalLanguage, "InferredFallback");
        }

        // Classical names match as substrings of either the resolved target or the raw subject
        // text.
        if (IsClassicalLanguageName(targetLanguage) || IsClassicalLanguageName(subject))
        {
            return new ModeResolution(LanguageEducationMode.ClassicalLanguage, "DefaultFromSubject");
        }

        // German is not a foreign-language default; the next test treats it as the mother tongue.
        if (IsModernForeignLanguageDefault(targetLanguage))
        {
            return new ModeResolution(LanguageEducationMode.ForeignLanguage, "DefaultFromSubject");
        }

        if (IsGermanLanguageName(targetLanguage))
        {
            return new ModeResolution(LanguageEducationMode.MotherTongue, "DefaultFromSubject");
        }

        return new ModeResolution(LanguageEducationMode.None, "DefaultFromSubject");
    }

    /// <summary>
    /// Lets free-form labels match enum member names; null becomes an empty string.
    /// </summary>
    private static string NormalizeModeName(string? value)
        => value?.Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("/", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            ?? string.Empty;

    /// <summary>
    /// Explicit target-language entries win and are canonicalized. Otherwise the subject is used,
    /// but only if it canonicalizes to one of the seven known language names. Example:
    /// "Französisch" becomes "French", while "Mathematik" is unrecognized and returns the fallback.
    /// </summary>
    private static string ResolveTargetLanguage(string subject, AiTaskRequest request, string fallback)
    {
        var explicitLanguage = FirstNonEmpty(
            GetParameter(request, "ResolvedTargetLanguage"),
            request.ResolvedTargetLanguage,
            GetParameter(request, "ResolvedStudentTaskLanguage"),
            GetParameter(request, "TargetLanguage"),
            GetParameter(request, "SubjectLanguage"));
        if (!string.IsNullOrWhiteSpace(explicitLanguage))
        {
            return ResolveReadableLanguageName(explicitLanguage);
        }

        var normalized = ResolveReadableLanguageName(subject);
        return normalized switch
        {
            "History" => fallback, // History is an ordinary content subject, never a target language.
            var language when IsKnownLanguageName(language) => language,
            _ => fallback
        };
    }

    /// <summary>
    /// Blank input and placeholders naming the classroom or teacher language become "German".
    /// Substring arms run first, so text containing for example "deutsch" or "franz" maps whatever
    /// surrounds it. Exact-code arms such as "en-gb" or "la" only see input that no substring arm
    /// claimed. Unrecognized text comes back trimmed, in its original case: " Physik " gives
    /// "Physik".
    /// </summary>
    public static string ResolveReadableLanguageName(string? value)
    {
        var raw = value?.Trim();
        if (string.IsNullOrWhiteSpace(raw)
            || raw.Contains("classroom/school", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("classroom language", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("teacher language", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("app/default", StringComparison.OrdinalIgnoreCase))
        {
            return "German";
        }

        return raw.ToLowerInvariant() switch
        {
            var value2 when value2.Contains("german", StringComparison.OrdinalIgnoreCase) || value2.Contains("deutsch", StringComparison.OrdinalIgnoreCase) => "German",
            var value2 when value2.Contains("english", StringComparison.OrdinalIgnoreCase) || value2.Contains("englisch", StringComparison.OrdinalIgnoreCase) => "English",
            var value2 when value2.Contains("french", StringComparison.OrdinalIgnoreCase) || value2.Contains("franz", StringComparison.OrdinalIgnoreCase) => "French",
            var value2 when value2.Contains("spanish", StringComparison.OrdinalIgnoreCase) || value2.Contains("spanisch", StringComparison.OrdinalIgnoreCase) => "Spanish",
            var value2 when value2.Contains("italian", StringComparison.OrdinalIgnoreCase) || value2.Contains("italien", StringComparison.OrdinalIgnoreCase) => "Italian",
            var value2 when value2.Contains("latin", StringComparison.OrdinalIgnoreCase) || value2.Contains("latein", StringComparison.OrdinalIgnoreCase) => "Latin",
            var value2 when value2.Contains("ancient greek", StringComparison.OrdinalIgnoreCase) || value2.Contains("altgriechisch", StringComparison.OrdinalIgnoreCase) => "Ancient Greek",
            "de" or "de-de" or "german" or "deutsch" => "German",
            "en" or "en-us" or "en-gb" or "english" or "englisch" => "English",
            "fr" or "fr-fr" or "french" or "franzoesisch" or "franzÃ¶sisch" or "französisch" => "French",
            "es" or "spanish" or "spanisch" => "Spanish",
            "it" or "italian" or "italienisch" => "Italian",
            "la" or "latin" or "latein" => "Latin",
            "ancient greek" or "altgriechisch" or "greek ancient" => "Ancient Greek",
            "history" or "geschichte" => "History",
            _ => raw
        };
    }

    /// <summary>
    /// Takes the first CEFR token from the joined fields, with PerformanceLevel searched first, and
    /// upper-cases it. For example, "niveau b1+" gives "B1" and "pre-a1" gives "PRE-A1"; with no
    /// token the result is an empty string.
    /// </summary>
    private static string ResolveCefrLevel(AiTaskRequest request)
    {
        var rawPerformance = string.Join(" ", request.PerformanceLevel, request.DifficultyLevel, GetParameter(request, "CefrLevel"), GetParameter(request, "CEFR"), GetParameter(request, "ResolvedProficiencyProfileLabel"), request.UserInstructions);
        var match = Regex.Match(rawPerformance, @"\b(?:pre-)?[ABC][12]\b", RegexOptions.IgnoreCase);
        return match.Success ? match.Value.ToUpperInvariant() : string.Empty;
    }

    /// <summary>
    /// A learner counts as a beginner for a first-year token, an exact A1 level, or a beginner cue
    /// anywhere in the joined text. The CEFR level is part of that text, so "PRE-A1" fails the
    /// equality test but still matches through the "A1" substring.
    /// </summary>
    private static bool IsBeginner(string learningYear, string cefrLevel, AiTaskRequest request)
    {
        var text = string.Join(" ", learningYear, cefrLevel, request.GradeLevel, request.TargetGroup, request.PerformanceLevel, request.DifficultyLevel, GetParameter(request, "ResolvedProficiencyProfileLabel"), request.UserInstructions, request.LearningObjective);
        return Regex.IsMatch(learningYear, @"\b(?:1|1st|first|erstes?|erste)\b", RegexOptions.IgnoreCase)
               || cefrLevel.Equals("A1", StringComparison.OrdinalIgnoreCase)
               || ContainsAny(text, "A1", "beginner", "Anfaenger", "Anfänger", "AnfÃ¤nger", "first-year learner", "first year learner", "first learning year");
    }

    private static bool IsLanguageSubjectName(string? value)
        => IsKnownLanguageName(ResolveReadableLanguageName(value));

    /// <summary>
    /// This is true for a classroom or teacher-language placeholder, or for a request in the
    /// teacher's own text for German instructions. In ResolveRoles, only the ForeignLanguage arm
    /// reads the resulting flag.
    /// </summary>
    private static bool TeacherPrefersClassroomLanguageInstructions(AiTaskRequest request)
    {
        var instructionLanguage = request.InstructionLanguage ?? string.Empty;
        var instructionText = string.Join(" ", request.UserInstructions, request.MustHave, request.ItemsText);
        return ContainsAny(instructionLanguage, "Classroom language", "teacher language")
               || ContainsAny(instructionText, "instructions in German", "instruction in German", "questions in German", "auf Deutsch", "deutsche Aufgabenstellung", "deutsche Anweisung", "Anweisungen auf Deutsch");
    }

    /// <summary>
    /// The comparison is exact and case-sensitive, so input must already be canonicalized.
    /// </summary>
    private static bool IsKnownLanguageName(string? value)
        => value is "German" or "French" or "English" or "Spanish" or "Italian" or "Latin" or "Ancient Greek";

    private static bool IsModernForeignLanguageDefault(string language)
        => language is "English" or "French" or "Spanish" or "Italian";

    private static bool IsClassicalLanguageName(string? value)
        => ContainsAny(value, "Latin", "Latein", "Ancient Greek", "Altgriechisch");

    private static bool IsGermanLanguageName(string? value)
        => ContainsAny(value, "German", "Deutsch");

    /// <summary>
    /// Case-insensitive substring test; null or whitespace input never matches.
    /// </summary>
    private static bool ContainsAny(string? value, params string[] needles)
        => !string.IsNullOrWhiteSpace(value) && needles.Any(needle => value.Contains(needle, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string, so callers never get null.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// A blank value counts as missing, so FirstNonEmpty chains fall through to their next source.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key)
        => request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
}
