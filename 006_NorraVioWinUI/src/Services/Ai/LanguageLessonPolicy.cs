/*
 * Decides how a teaching-material request should be pitched and which language each part of the
 * output should use, then packs that decision into a result object. Evaluate prefers the already
 * resolved language contract on the request. Where that contract is absent, it falls back to
 * keyword heuristics over a normalized blob of the request's text fields and parameters. The
 * private helpers share a single normalization, so every keyword check compares lowercase,
 * accent-free text. GenerationLevelPolicyResult carries the outcome and can render it as a
 * multi-line debug summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public static class GenerationLevelPolicy
{
    /// <summary>
    /// The resolved contract on the request wins for every language field it supplies, and
    /// heuristics fill only the gaps. The beginner decision is always heuristic: grade, age and
    /// keyword evidence are added up, and advanced signals can veto the result.
    /// </summary>
    public static GenerationLevelPolicyResult Evaluate(AiTaskRequest request, bool sourceContextPresent = false)
    {
        // A null contract switches every branch below to keyword detection.
        var resolved = request.FinalResolvedLanguageContract;
        // One normalized string gathers the request fields and the named parameters, skipping
        // blanks, so a single substring scan covers them all.
        var normalizedText = Normalize(Join(
            request.Subject,
            request.ClassroomName,
            request.GradeLevel,
            request.PerformanceLevel,
            request.ApproximateAgeRange,
            request.DifficultyLevel,
            request.TargetGroup,
            request.LearningObjective,
            request.UserInstructions,
            GetParameter(request, "LearningYear"),
            GetParameter(request, "WizardId"),
            GetParameter(request, "WizardTitle"),
            GetParameter(request, "WizardOutputExpectation"),
            GetParameter(request, "MaterialType"),
            GetParameter(request, "WorksheetType"),
            request.ItemsText));

        // Only the Subject, ClassroomName, TargetGroup and UserInstructions fields are scanned
        // here. With none of its language words present the result is empty, and the subject then
        // counts as non-foreign in the fallback below.
        var subjectLanguage = resolved?.SubjectLanguage ?? ResolveSubjectLanguage(
            request.Subject,
            request.ClassroomName,
            request.TargetGroup,
            request.UserInstructions);
        // With a contract, only the three foreign-language education modes count; without one, any
        // detected subject language counts.
        var isForeignLanguageSubject = resolved is not null
            ? resolved.LanguageEducationMode is LanguageEducationMode.EarlyForeignLanguage or LanguageEducationMode.BeginnerForeignLanguage or LanguageEducationMode.GeneralForeignLanguage
            : !string.IsNullOrWhiteSpace(subjectLanguage);
        // With a contract, this is true only when an all-output language override exists and the
        // catalog resolves it to the same name as the material content language.
        var explicitTargetLanguageOnlyOverride = resolved is not null
            ? resolved.ExplicitOverrides.AllOutputLanguage is not null
                && SameLanguage(resolved.ExplicitOverrides.AllOutputLanguage, resolved.MaterialContentLanguage)
            : DetectTargetLanguageOnlyOverride(normalizedText, subjectLanguage);
        var sameAsSubjectLanguageSetting = resolved is not null
            ? SameLanguage(resolved.StudentInstructionLanguage, resolved.MaterialContentLanguage)
            : IsSameAsSubjectLanguage(request.InstructionLanguage);
        // ExtractFirstNumber returns 0, not null, when the text has no digits, so a missing grade
        // fails both grade checks.
        var gradeNumber = ExtractFirstNumber(request.GradeLevel);
        var ageNumbers = ExtractNumbers(request.ApproximateAgeRange);
        // Beginner and advanced scores come from separate phrase lists, so the same text can raise
        // both.
        var beginnerSignalCount = CountBeginnerSignals(normalizedText);
        var advancedSignalCount = CountAdvancedSignals(normalizedText);
        var beginnerEvidence = 0;

        // Example: grade "7" gives 2, age "11-12" gives 2 more, "beginner" adds 3 and "vocabulary"
        // adds 1, for a total of 8.
        if (gradeNumber is >= 5 and <= 8)
        {
            beginnerEvidence += 2;
        }

        // Any single age in range is enough, so "9-11" qualifies because of 11.
        if (ageNumbers.Any(age => age is >= 10 and <= 14))
        {
            beginnerEvidence += 2;
        }

        beginnerEvidence += beginnerSignalCount;

        // Substring matching means "basics" also hits "basic", so this and the beginner-signal
        // list can both count the same word.
        if (ContainsAny(normalizedText, "basis", "basic", "vocabulary", "vokabel", "wortschatz", "grammar", "grammatik", "present tense", "prasens", "presens", "present simple", "verbformen", "simple verbs"))
        {
            beginnerEvidence += 1;
        }

        if (ContainsAny(normalizedText, "standard", "mixed", "support", "unterstutzung", "support level", "easier", "einfach", "leicht", "foundation"))
        {
            beginnerEvidence++;
        }

        // True for grade 10 or above when no beginner phrase matched, and it feeds
        // advancedContext, not the beginner test.
        var clearlyBeginner = gradeNumber >= 10 && beginnerSignalCount == 0;
        var advancedContext = advancedSignalCount >= 2 || clearlyBeginner;
        // A foreign-language subject needs at least 4 evidence points and no advanced context; one
        // advanced term alone scores 2 and blocks it.
        var isEarlyForeignLanguageLearner = isForeignLanguageSubject && beginnerEvidence >= 4 && !advancedContext;
        // Softening applies only when the setting asks for the subject language and no explicit
        // target-only request exists; it replaces the target language with classroom-language
        // wording for young learners.
        var sameAsSubjectLanguageSoftened = isEarlyForeignLanguageLearner
            && sameAsSubjectLanguageSetting
            && !explicitTargetLanguageOnlyOverride;
        // The classroom language feeds the student and teacher fallbacks below when the
        // instruction setting is blank.
        var classroomLanguage = resolved?.ClassroomBaseLanguage ?? ResolveClassroomLanguage(request.InstructionLanguage, request.UserInstructions);
        // If no subject language is known, the raw subject text is used, or a literal placeholder
        // when that is blank as well.
        var targetLanguage = resolved?.MaterialContentLanguage ?? (string.IsNullOrWhiteSpace(subjectLanguage)
            ? FirstNonEmpty(request.Subject, "subject language")
            : subjectLanguage);

        return new GenerationLevelPolicyResult
        {
            SubjectLanguage = targetLanguage,
            IsForeignLanguageSubject = isForeignLanguageSubject,
                IsEarlyForeignLanguageLearner = isEarlyForeignLanguageLearner,
            ExplicitTargetLanguageOnlyOverride = explicitTargetLanguageOnlyOverride,
            SameAsSubjectLanguageSetting = sameAsSubjectLanguageSetting,
            SameAsSubjectLanguageSoftened = sameAsSubjectLanguageSoftened,
            StudentInstructionLanguage = resolved?.StudentInstructionLanguage ?? (sameAsSubjectLanguageSoftened
                ? "Classroom/school language with simple target-language labels"
                : ResolveStudentInstructionLanguage(request.InstructionLanguage, classroomLanguage, targetLanguage)),
            TargetLanguageContent = targetLanguage,
            TeacherNotesLanguage = resolved?.TeacherFacingLanguage ?? (sameAsSubjectLanguageSoftened
                ? "Classroom/school language"
                : ResolveTeacherFacingLanguage(request.InstructionLanguage, classroomLanguage, targetLanguage)),
            SolutionExplanationLanguage = resolved?.SolutionLanguage ?? (sameAsSubjectLanguageSoftened
                ? "Classroom/school language with target-language answers where needed"
                : ResolveTeacherFacingLanguage(request.InstructionLanguage, classroomLanguage, targetLanguage)),
            DifficultyInterpretation = isEarlyForeignLanguageLearner
                ? ResolveBeginnerDifficultyInterpretation(request.DifficultyLevel, request.PerformanceLevel)
                : advancedContext
                    ? "General/advanced level according to teacher and grade signals"
                    : "General level according to grade, performance level, and difficulty",
            SourceContextPresent = sourceContextPresent,
            IsListeningComprehensionLike = IsListeningComprehensionLike(normalizedText),
            DetectionLevel = isEarlyForeignLanguageLearner ? "EarlyForeignLanguage / A1Beginner" : isForeignLanguageSubject ? "ForeignLanguage / General" : "General",
        };
    }

    /// <summary>
    /// Compares the names the catalog resolves for both sides, ignoring case, instead of the raw
    /// strings.
    /// </summary>
    private static bool SameLanguage(string left, string right)
    {
        return string.Equals(
            AiLanguageCatalog.ResolveDisplayName(left, string.Empty),
            AiLanguageCatalog.ResolveDisplayName(right, string.Empty),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The first matching language wins, so text mentioning both French and Spanish yields French.
    /// </summary>
    private static string ResolveSubjectLanguage(params string?[] values)
    {
        var text = Normalize(Join(values));
        if (ContainsAny(text, "french", "franzosisch", "francais", "francais", "fle"))
        {
            return "French";
        }

        if (ContainsAny(text, "spanish", "spanisch", "espanol"))
        {
            return "Spanish";
        }

        if (ContainsAny(text, "latin", "latein"))
        {
            return "Latin";
        }

        if (ContainsAny(text, "italian", "italienisch", "italiano"))
        {
            return "Italian";
        }

        if (ContainsAny(text, "english as foreign", "english foreign", "englisch", "esl", "efl", "english beginner", "english a1"))
        {
            return "English";
        }

        if (ContainsAny(text, "german as foreign", "german foreign", "deutsch als fremdsprache", "daf", "daz"))
        {
            return "German";
        }

        if (ContainsAny(text, "russian", "russisch"))
        {
            return "Russian";
        }

        if (ContainsAny(text, "chinese", "mandarin", "chinesisch"))
        {
            return "Chinese";
        }

        if (ContainsAny(text, "japanese", "japanisch"))
        {
            return "Japanese";
        }

        return string.Empty;
    }

    /// <summary>
    /// Scores add up: "first year" plus "a1" gives 6, which passes the beginner threshold of 4 even
    /// without grade or age.
    /// </summary>
    private static int CountBeginnerSignals(string text)
    {
        var score = 0;
        // The lookahead lets "year 1" match but keeps "year 12" or "year 10" from matching.
        if (ContainsAny(text, "1 lernjahr", "1. lernjahr", "erstes lernjahr", "first year") || Regex.IsMatch(text, @"year 1(?!\d)"))
        {
            score += 3;
        }

        if (ContainsAny(text, "beginner", "anfanger", "debutant", "a1", "introductory", "grundlagen", "basics"))
        {
            score += 3;
        }

        if (ContainsAny(text, "2 lernjahr", "2. lernjahr", "second year", "a2"))
        {
            score += 1;
        }

        return score;
    }

    /// <summary>
    /// An advanced term scores 2 and reaches the advanced threshold on its own. A target-only
    /// phrase scores 1 and reaches it only together with an advanced term.
    /// </summary>
    private static int CountAdvancedSignals(string text)
    {
        var score = 0;
        if (ContainsAny(text, "advanced", "fortgeschritten", "b2", "c1", "c2", "oberstufe", "abitur", "leistungskurs", "analysis", "interpretation"))
        {
            score += 2;
        }

        if (ContainsAny(text, "target language only", "only target language", "nur in der zielsprache", "ausschliesslich zielsprache"))
        {
            score++;
        }

        return score;
    }

    /// <summary>
    /// Generic target-only phrases are checked first; after that, phrases built from each alias of
    /// the subject language are tried, such as "nur auf franzosisch" for French.
    /// </summary>
    private static bool DetectTargetLanguageOnlyOverride(string normalizedText, string subjectLanguage)
    {
        if (ContainsAny(normalizedText,
            "target language only",
            "only target language",
            "all in the target language",
            "instructions in target language",
            "nur in der zielsprache",
            "ausschliesslich in der zielsprache",
            "nur zielsprache"))
        {
            return true;
        }

        // An unlisted language falls back to its own normalized name as the only alias, and an
        // empty language leaves nothing to check.
        var aliases = GetLanguageAliases(subjectLanguage);
        if (aliases.Length == 0)
        {
            return false;
        }

        return aliases.Any(language => ContainsAny(normalizedText,
            language + "-only",
            language + " only",
            "only in " + language,
            "instructions in " + language,
            "all in " + language,
            "nur auf " + language,
            "nur in " + language,
            "ausschliesslich auf " + language,
            "ausschliesslich in " + language));
    }

    /// <summary>
    /// Null or blank input normalizes to an empty string, which matches none of the phrases, so the
    /// result is false.
    /// </summary>
    private static bool IsSameAsSubjectLanguage(string? instructionLanguage)
    {
        var normalized = Normalize(instructionLanguage);
        return ContainsAny(normalized, "same as subject", "subject language", "target language", "same as target");
    }

    /// <summary>
    /// An explicit setting is returned trimmed unless it means same-as-subject, default or auto.
    /// German instruction words in the teacher text then select German, and otherwise a descriptive
    /// placeholder is returned.
    /// </summary>
    private static string ResolveClassroomLanguage(string? instructionLanguage, string? teacherInstructions)
    {
        var language = Normalize(instructionLanguage);
        if (!string.IsNullOrWhiteSpace(language) && !IsSameAsSubjectLanguage(instructionLanguage) && !ContainsAny(language, "default", "auto"))
        {
            return instructionLanguage!.Trim();
        }

        if (ContainsAny(Normalize(teacherInstructions), "erstelle", "klasse", "lernjahr", "losungen", "bitte", "aufgabe", "schwerpunkt"))
        {
            return "German";
        }

        return "classroom/school language or app/default UI language";
    }

    /// <summary>
    /// A same-as-subject setting maps to the target language; otherwise the trimmed setting is
    /// used, or the classroom language when the setting is blank.
    /// </summary>
    private static string ResolveStudentInstructionLanguage(string? instructionLanguage, string classroomLanguage, string targetLanguage)
    {
        if (IsSameAsSubjectLanguage(instructionLanguage))
        {
            return targetLanguage;
        }

        return string.IsNullOrWhiteSpace(instructionLanguage) ? classroomLanguage : instructionLanguage.Trim();
    }

    /// <summary>
    /// Uses the same rule as the student variant; it feeds both the teacher-notes and the
    /// solution-explanation fallbacks.
    /// </summary>
    private static string ResolveTeacherFacingLanguage(string? instructionLanguage, string classroomLanguage, string targetLanguage)
    {
        if (IsSameAsSubjectLanguage(instructionLanguage))
        {
            return targetLanguage;
        }

        return string.IsNullOrWhiteSpace(instructionLanguage) ? classroomLanguage : instructionLanguage.Trim();
    }

    /// <summary>
    /// Support words are checked before challenge words, so text containing both yields the support
    /// wording.
    /// </summary>
    private static string ResolveBeginnerDifficultyInterpretation(string? difficultyLevel, string? performanceLevel)
    {
        var value = Normalize(Join(difficultyLevel, performanceLevel));
        if (ContainsAny(value, "support", "easier", "einfach", "leicht", "forderung", "foundation"))
        {
            return "Beginner/A1 support level with extra scaffolding";
        }

        if (ContainsAny(value, "challenge", "more challenging", "enrichment", "advanced", "vertiefung"))
        {
            return "Beginner/A1 with only explicitly requested challenge";
        }

        return "Beginner/A1 standard level, not general grade-level standard";
    }

    /// <summary>
    /// Any hit marks the request as listening-like, and "listening" alone already covers the longer
    /// phrase.
    /// </summary>
    private static bool IsListeningComprehensionLike(string normalizedText)
    {
        return ContainsAny(
            normalizedText,
            "listening",
            "listening comprehension",
            "horverstehen",
            "hoerverstehen",
            "horte",
            "audio",
            "transcript",
            "dialogue transcript");
    }

    /// <summary>
    /// The input is normalized before matching, so "French" and " FRENCH " both select the first
    /// row.
    /// </summary>
    private static string[] GetLanguageAliases(string subjectLanguage)
    {
        return Normalize(subjectLanguage) switch
        {
            "french" => ["french", "franzosisch", "francais"],
            "spanish" => ["spanish", "spanisch", "espanol"],
            "english" => ["english", "englisch"],
            "german" => ["german", "deutsch"],
            "italian" => ["italian", "italienisch", "italiano"],
            "latin" => ["latin", "latein"],
            "russian" => ["russian", "russisch"],
            "chinese" => ["chinese", "chinesisch", "mandarin"],
            "japanese" => ["japanese", "japanisch"],
            _ when !string.IsNullOrWhiteSpace(subjectLanguage) => [Normalize(subjectLanguage)],
            _ => Array.Empty<string>()
        };
    }

    /// <summary>
    /// Missing or blank parameters become null, which Join then drops.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key)
    {
        return request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    private static int? ExtractFirstNumber(string? text)
    {
        return ExtractNumbers(text).FirstOrDefault();
    }

    /// <summary>
    /// Splits the text into runs of digits: "10-12" gives [10, 12] and "Klasse 6b" gives [6].
    /// </summary>
    private static int[] ExtractNumbers(string? text)
    {
        var normalized = Normalize(text);
        var values = new List<int>();
        var current = 0;
        var hasDigits = false;

        foreach (var character in normalized)
        {
            if (char.IsDigit(character))
            {
                // Shifts the running value one decimal place, so "1" then "2" builds 12.
                current = (current * 10) + (character - '0');
                hasDigits = true;
                continue;
            }

            if (hasDigits)
            {
                values.Add(current);
                current = 0;
                hasDigits = false;
            }
        }

        // Flushes a digit run that ends the string, such as the 14 in "age 14".
        if (hasDigits)
        {
            values.Add(current);
        }

        return values.ToArray();
    }

    /// <summary>
    /// This is a plain substring search, not a word match. Callers always pass Normalize output,
    /// which is never null, and each needle is normalized the same way so accented needles still
    /// match.
    /// </summary>
    private static bool ContainsAny(string? text, params string[] needles)
    {
        return needles.Any(needle => text.Contains(Normalize(needle), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Decomposes the text, drops combining marks, lowercases it and maps ß to ss, so "Französisch"
    /// becomes "franzosisch" and "ausschließlich" becomes "ausschliesslich".
    /// </summary>
    private static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var normalized = text.Trim().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(character);
            // After FormD decomposition an umlaut is a base letter plus a non-spacing mark, so
            // skipping the mark keeps only the bare letter.
            if (category != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(char.ToLowerInvariant(character));
            }
        }

        return builder
            .ToString()
            .Normalize(NormalizationForm.FormC)
            .Replace("ß", "ss", StringComparison.Ordinal);
    }

    /// <summary>
    /// Skips null and whitespace values so no double spaces or empty pieces enter the scanned text.
    /// </summary>
    private static string Join(params string?[] values)
    {
        return string.Join(" ", values.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or empty when every value is blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }
}

/// <summary>
/// Immutable carrier for a single Evaluate outcome; every property is set through an initializer.
/// </summary>
public sealed class GenerationLevelPolicyResult
{
    /// <summary>
    /// Stays "General" unless Evaluate sets a foreign-language or early-learner level.
    /// </summary>
    public string DetectionLevel { get; init; } = "General";

    public bool IsForeignLanguageSubject { get; init; }

    public bool IsEarlyForeignLanguageLearner { get; init; }

    public string SubjectLanguage { get; init; } = string.Empty;

    public string StudentInstructionLanguage { get; init; } = string.Empty;

    public string TargetLanguageContent { get; init; } = string.Empty;

    public string TeacherNotesLanguage { get; init; } = string.Empty;

    public string SolutionExplanationLanguage { get; init; } = string.Empty;

    public bool ExplicitTargetLanguageOnlyOverride { get; init; }

    public bool SameAsSubjectLanguageSetting { get; init; }

    public bool SameAsSubjectLanguageSoftened { get; init; }

    public bool SourceContextPresent { get; init; }

    public bool IsListeningComprehensionLike { get; init; }

    public string DifficultyInterpretation { get; init; } = string.Empty;

        /// <summary>
        /// Writes one labeled line per setting and trims the final newline so the summary can be
        /// embedded without a trailing blank line.
        /// </summary>
        public string ToDebugSummary()
        {
                var builder = new StringBuilder();
                builder.AppendLine("GenerationLevelPolicy:");
                builder.AppendLine($"- Detected level: {DetectionLevel}");
                builder.AppendLine($"- IsForeignLanguageSubject: {IsForeignLanguageSubject}");
        builder.AppendLine($"- SubjectLanguage: {SubjectLanguage}");
        // Shows the flag as a setting name instead of a boolean.
        builder.AppendLine($"- InstructionLanguageSetting: {(SameAsSubjectLanguageSetting ? "SameAsSubjectLanguage" : "Direct/Default")}");
        builder.AppendLine($"- StudentInstructionLanguage: {StudentInstructionLanguage}");
        builder.AppendLine($"- TargetLanguageContent: {TargetLanguageContent}");
        builder.AppendLine($"- TeacherNotesLanguage: {TeacherNotesLanguage}");
        builder.AppendLine($"- SolutionExplanationLanguage: {SolutionExplanationLanguage}");
        builder.AppendLine($"- SameAsSubjectLanguageSoftened: {SameAsSubjectLanguageSoftened}");
        builder.AppendLine($"- ExplicitTargetLanguageOnlyOverride: {ExplicitTargetLanguageOnlyOverride}");
        builder.AppendLine($"- SourceContextPresent: {SourceContextPresent}");
        builder.AppendLine($"- DifficultyInterpretation: {DifficultyInterpretation}");
        return builder.ToString().TrimEnd();
    }
}
