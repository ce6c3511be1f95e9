/*
 * Turns a Fill-in-the-Gap request, taken from an AI task request or a validation context, into a
 * target contract that separates what students must supply from what the sentences are about. Both
 * public Build overloads gather the same fields and pass them to the private Build. That Build
 * parses list fields into deduplicated items, picks the primary target and the context theme by
 * fallback order, and maps free-text hint modes to the enum. Keyword matching runs on a normalized
 * lowercase form with umlauts and some accents spelled out, so English and German phrasings reach
 * the same checks.
 */
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Validation;

namespace NorraVio.WinUI.Services.Ai;

public static class FillInTheGapTargetContractResolver
{
    /// <summary>
    /// The hint mode prefers the "FillInTheGapHintMode" parameter and falls back to "HintMode";
    /// missing or blank parameters arrive as null.
    /// </summary>
    public static FillInTheGapTargetContract Build(AiTaskRequest request)
    {
        return Build(
            request.Subject,
            request.LearningObjective,
            request.UserInstructions,
            request.ItemsText,
            request.MustHave,
            request.MustNotHave,
            GetParameter(request, "MaterialType"),
            GetParameter(request, "WizardId"),
            GetParameter(request, "GapFillGrammarFocus"),
            FirstNonEmpty(GetParameter(request, "FillInTheGapHintMode"), GetParameter(request, "HintMode")));
    }

    /// <summary>
    /// The validation context has no grammar-focus field, so null is passed and target resolution
    /// starts at the user instructions.
    /// </summary>
    public static FillInTheGapTargetContract Build(FillInTheGapValidationContext context)
    {
        return Build(
            context.Subject,
            context.LearningObjective,
            context.UserInstructions,
            context.ItemsText,
            context.MustHave,
            context.MustNotHave,
            context.MaterialType,
            context.WizardId,
            null,
            context.HintMode);
    }

    /// <summary>
    /// Maps a raw hint-mode string to the enum, first by exact enum name and then by keyword, and
    /// returns NoHints when nothing matches.
    /// </summary>
    public static FillInTheGapHintMode ResolveHintMode(string? raw)
    {
        // Exact enum names match without regard to case after trimming, e.g.
        // "wordbankbeforeexercise".
        if (Enum.TryParse<FillInTheGapHintMode>(raw?.Trim(), ignoreCase: true, out var parsed))
        {
            return parsed;
        }

        var normalized = Normalize(raw);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return FillInTheGapHintMode.NoHints;
        }

        // Keyword checks run in this order and the first hit wins, so "mixed hints with word bank"
        // yields WordBankBeforeExercise rather than MixedScaffold.
        if (ContainsAny(normalized, "word bank", "wordbank", "wortbank", "woerterbank"))
        {
            return FillInTheGapHintMode.WordBankBeforeExercise;
        }

        // This check comes before the parenthetical group, so "parenthetical hint after sentence"
        // resolves to the after-sentence mode and not the after-blank one.
        if (ContainsAny(normalized, "after sentence", "satzende"))
        {
            return FillInTheGapHintMode.ParentheticalHintAfterSentence;
        }

        if (ContainsAny(normalized, "parenthetical", "hint after blank", "klammer"))
        {
            return FillInTheGapHintMode.ParentheticalHintAfterBlank;
        }

        if (ContainsAny(normalized, "translation", "uebersetz", "ubersetz"))
        {
            return FillInTheGapHintMode.TranslationHint;
        }

        if (ContainsAny(normalized, "part of speech", "word class", "wortart"))
        {
            return FillInTheGapHintMode.PartOfSpeechHint;
        }

        if (ContainsAny(normalized, "initial letter", "anfangsbuchstabe"))
        {
            return FillInTheGapHintMode.InitialLetterHint;
        }

        if (ContainsAny(normalized, "inflected form bank", "inflected forms"))
        {
            return FillInTheGapHintMode.InflectedFormBank;
        }

        if (ContainsAny(normalized, "base form bank", "infinitive bank", "grundform"))
        {
            return FillInTheGapHintMode.BaseFormBank;
        }

        if (ContainsAny(normalized, "mixed scaffold", "mixed hints"))
        {
            return FillInTheGapHintMode.MixedScaffold;
        }

        // Text with no recognized keyword gets the same result as empty input.
        return FillInTheGapHintMode.NoHints;
    }

    private static FillInTheGapTargetContract Build(
        string subject,
        string learningObjective,
        string userInstructions,
        string itemsText,
        string mustHave,
        string mustNotHave,
        string? materialType,
        string? wizardId,
        string? grammarFocus,
        string? hintMode)
    {
        var resolvedHintMode = ResolveHintMode(hintMode);
        var focusItems = ParseItems(itemsText);
        var mustHaves = ParseItems(mustHave).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var mustNotHaves = ParseItems(mustNotHave).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Argument order sets priority: grammar focus, then instructions, items, must-haves,
        // material type, wizard id, learning objective and subject.
        var primaryTestTarget = ResolveRequestedTarget(
            grammarFocus,
            userInstructions,
            itemsText,
            mustHave,
            materialType,
            wizardId,
            learningObjective,
            subject);
        var contextTheme = ResolveContextTheme(learningObjective, userInstructions, subject);
        var learningObjectiveBackground = string.IsNullOrWhiteSpace(learningObjective)
            ? "No separate learning objective provided."
            : learningObjective.Trim();
        var sourceVocabularyOrContent =
            "Use selected source/context material for sentence meaning, vocabulary, content, level, and plausible answer targets. Do not turn incidental source/context words into answer targets unless they match the teacher's requested target, Focus items, must-haves, important learning-objective concepts, or explicit constraints.";
        var validAnswerTypes = "Answer forms should match the primary test target, Focus items, must-haves, selected source/context, and blank context.";
        // Forbidden items are named only when the must-not-haves parse to at least one entry;
        // otherwise a generic description is used.
        var invalidAnswerTypes = mustNotHaves.Count == 0
            ? "Only explicitly forbidden targets from must-not-haves, hint/output mode violations, or teacher-provided constraints."
            : "Explicitly forbidden targets from teacher-provided must-not-haves: " + string.Join(", ", mustNotHaves);

        return new FillInTheGapTargetContract(
            primaryTestTarget,
            contextTheme,
            learningObjectiveBackground,
            sourceVocabularyOrContent,
            focusItems,
            mustHaves,
            mustNotHaves,
            validAnswerTypes,
            invalidAnswerTypes,
            resolvedHintMode);
    }

    /// <summary>
    /// Returns the first non-blank value whose trimmed length is at most 160; longer values are
    /// skipped, not truncated, so a 300-character instruction lets the items text win. If no value
    /// qualifies, a generic phrase is returned.
    /// </summary>
    private static string ResolveRequestedTarget(params string?[] values)
    {
        return values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .Where(value => value.Length <= 160)
            .FirstOrDefault()
            ?? "the target described by the teacher request and selected Fill-in-the-Gap task";
    }

    /// <summary>
    /// Splits free text into distinct list items; null or whitespace input gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> ParseItems(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return [];
        }

        // Example: "- Verbs; verbs, a" splits into "- Verbs", " verbs" and " a"; trimming bullets
        // and punctuation gives "Verbs", "verbs" and "a". The 2–80 length check drops "a", and the
        // case-insensitive Distinct keeps only the first "Verbs".
        return System.Text.RegularExpressions.Regex.Split(value.Trim(), @"[\r\n;,]+", System.Text.RegularExpressions.RegexOptions.CultureInvariant)
            .Select(item => item.Trim().Trim('-', '*', ' ', '\t', '.', ':'))
            .Where(item => item.Length is >= 2 and <= 80)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string ResolveContextTheme(string learningObjective, string userInstructions, string subject)
    {
        // Up to four objective items that do not read as target descriptors become the theme,
        // keeping the sentence topic apart from the tested form.
        var learningObjectiveTerms = ParseItems(learningObjective)
            .Where(item => !LooksLikeExplicitTargetDescriptor(item))
            .Take(4)
            .ToList();
        if (learningObjectiveTerms.Count > 0)
        {
            return string.Join(", ", learningObjectiveTerms);
        }

        // If every objective item was filtered out, this still returns the whole trimmed
        // objective, e.g. "Present tense verbs" is rejected as an item but comes back here.
        var fallback = FirstNonEmpty(learningObjective, subject, userInstructions);
        return string.IsNullOrWhiteSpace(fallback)
            ? "No separate context/theme provided."
            : fallback;
    }

    /// <summary>
    /// This is a substring match on the normalized value, so any item containing a listed word such
    /// as "verb" or "focus" counts as a descriptor.
    /// </summary>
    private static bool LooksLikeExplicitTargetDescriptor(string value)
    {
        var normalized = Normalize(value);
        return ContainsAny(
            normalized,
            "grammar",
            "grammatik",
            "verb",
            "verben",
            "tense",
            "present",
            "praesens",
            "prasens",
            "vocabulary",
            "vokabel",
            "wortschatz",
            "target",
            "focus");
    }

    /// <summary>
    /// Missing keys and blank values both yield null, so callers can chain fallbacks; non-blank
    /// values are returned untrimmed.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key)
    {
        return request.Parameters.TryGetValue(key, out var value)
            && !string.IsNullOrWhiteSpace(value)
                ? value
                : null;
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when all values are null or
    /// blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    private static bool ContainsAny(string value, params string[] fragments)
    {
        // Fragments are normalized as well, so a fragment written with an umlaut still matches
        // normalized input.
        return fragments.Any(fragment => value.Contains(Normalize(fragment), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lowercasing with the invariant culture comes before the replacements, so uppercase umlauts
    /// also become digraphs, e.g. "Übersetzung" becomes "uebersetzung" and matches "uebersetz".
    /// Backticks are removed, and blank input gives an empty string.
    /// </summary>
    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value
            .ToLower(System.Globalization.CultureInfo.InvariantCulture)
            .Replace("ä", "ae", StringComparison.Ordinal)
            .Replace("ö", "oe", StringComparison.Ordinal)
            .Replace("ü", "ue", StringComparison.Ordinal)
            .Replace("ß", "ss", StringComparison.Ordinal)
            .Replace("é", "e", StringComparison.Ordinal)
            .Replace("è", "e", StringComparison.Ordinal)
            .Replace("à", "a", StringComparison.Ordinal)
            .Replace("ç", "c", StringComparison.Ordinal)
            .Replace("`", string.Empty, StringComparison.Ordinal);
    }
}
