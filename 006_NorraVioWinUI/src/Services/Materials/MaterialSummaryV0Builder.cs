/*
 * Builds a short, deterministic summary from a material's generated parts and stores it under the
 * "materialSummaryV0" key of the material's metadata JSON. TryAddSummaryMetadata reads the
 * StudentPage, Vocabulary, Solution and DidacticRemarks parts. It uses two regexes to pull
 * numbered question stems from the student page and shortens them. It then passes them, with the
 * request settings, to BuildSummaryText. The returned record carries either the updated JSON or
 * the caller's unchanged JSON with a failure reason, and caught exceptions are reported there
 * rather than thrown.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Materials;

public sealed record MaterialSummaryV0Result(
    bool Created,
    string MetadataJson,
    int SummaryLength,
    string Source,
    bool StoredInMetadata,
    string FailureReason)
{
    /// <summary>
    /// Returns the caller's metadata unchanged, with zero length, Source "deterministic" and
    /// StoredInMetadata false.
    /// </summary>
    public static MaterialSummaryV0Result NotCreated(string metadataJson, string failureReason)
        => new(
            false,
            metadataJson,
            0,
            "deterministic",
            false,
            failureReason);
}

/// <summary>
/// Builds a deterministic factual-material-summary-v0 block from existing generated material parts.
/// </summary>
public static class MaterialSummaryV0Builder
{
    /// <summary>
    /// Character cap for the summary text; BuildSummaryText cuts longer text to this length.
    /// </summary>
    private const int MaximumSummaryLength = 1200;

    /// <summary>
    /// Matches one or two digits followed by "." or ")": "3. Who wrote the letter?" yields stem
    /// "Who wrote the letter?". Three-digit numbers such as "123." do not match.
    /// </summary>
    private static readonly Regex QuestionLineRegex = new(
        @"^\s*\d{1,2}[\.\)]\s*(?<stem>.+?)\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches answer-option openings for letters A to F, optionally after a "-" or "*" bullet: "A.
    /// ", "b) ", "c: ", "(D) ". The letter must be followed by whitespace.
    /// </summary>
    private static readonly Regex OptionStartRegex = new(
        @"^\s*(?:[-*]\s*)?(?:[A-Fa-f][\.\):]|\([A-Fa-f]\))\s+",
        RegexOptions.Compiled);

    public static MaterialSummaryV0Result TryAddSummaryMetadata(
        string existingMetadataJson,
        string materialTitle,
        string taskType,
        string sourceBasis,
        int requestedItemCount,
        int? optionCount,
        string difficulty,
        IReadOnlyList<MaterialPart> parts,
        DateTime createdAtUtc)
    {
        try
        {
            // A student page with at least one question stem is required; otherwise nothing is
            // stored.
            var studentPage = FindPart(parts, "StudentPage");
            if (string.IsNullOrWhiteSpace(studentPage))
            {
                return MaterialSummaryV0Result.NotCreated(existingMetadataJson, "NoStudentPage");
            }

            var testedContent = ExtractQuestionStems(studentPage).Take(8).ToList();
            if (testedContent.Count == 0)
            {
                return MaterialSummaryV0Result.NotCreated(existingMetadataJson, "NoQuestionStems");
            }

            // Takes up to ten vocabulary lines as focus words; a missing Vocabulary part gives
            // none, which also leaves out "vocabulary consolidation".
            var focusWords = SplitFocusItems(FindPart(parts, "Vocabulary")).Take(10).ToList();
            var hasSolutions = !string.IsNullOrWhiteSpace(FindPart(parts, "Solution"));
            var hasDidacticRemarks = !string.IsNullOrWhiteSpace(FindPart(parts, "DidacticRemarks"));
            // Stems that shorten to blank are dropped, so this list can be shorter than
            // testedContent. It is these shortened names, not the raw stems, that reach both the
            // text and the JSON.
            var itemShortNames = testedContent.Select(ShortenSentence).Where(value => !string.IsNullOrWhiteSpace(value)).Take(8).ToList();

            var skillFocus = new List<string>
            {
                "multiple-choice reading comprehension",
                "detail recognition"
            };

            if (focusWords.Count > 0)
            {
                skillFocus.Add("vocabulary consolidation");
            }

            var avoidRepeating = itemShortNames
                .Take(5)
                .Select(item => $"same question focus: {item}")
                .ToList();

            // The pattern skips both null and non-positive counts; 4 yields "same 4-option answer
            // sets".
            if (optionCount is > 0)
            {
                avoidRepeating.Add($"same {optionCount}-option answer sets");
            }

            var suggestedNextUse = "Use next for chronology, cause-effect, source profile work, short justification, or deeper interpretation.";
            var summaryText = BuildSummaryText(
                taskType,
                materialTitle,
                sourceBasis,
                requestedItemCount,
                optionCount,
                itemShortNames,
                skillFocus,
                focusWords,
                difficulty,
                hasSolutions,
                hasDidacticRemarks,
                avoidRepeating,
                suggestedNextUse);

            // Existing keys are kept and any earlier summary entry is overwritten. Malformed JSON
            // throws, and the catch below turns that into a NotCreated result.
            var metadata = ParseMetadataObject(existingMetadataJson);
            // ToJsonArray removes blanks and case-insensitive duplicates, so these arrays can hold
            // fewer entries than the text lists.
            metadata["materialSummaryV0"] = new JsonObject
            {
                ["createdAt"] = createdAtUtc.ToString("O"),
                ["source"] = "ai-generated",
                ["summarySource"] = "deterministic",
                ["taskType"] = taskType,
                ["summaryText"] = summaryText,
                ["testedContent"] = ToJsonArray(itemShortNames),
                ["skillFocus"] = ToJsonArray(skillFocus),
                ["avoidRepeating"] = ToJsonArray(avoidRepeating),
                ["suggestedNextUse"] = suggestedNextUse
            };

            var metadataJson = metadata.ToJsonString();
            // SummaryLength measures the summary text only, not the whole JSON.
            return new MaterialSummaryV0Result(
                true,
                metadataJson,
                summaryText.Length,
                "deterministic",
                true,
                string.Empty);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            return MaterialSummaryV0Result.NotCreated(existingMetadataJson, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    private static string BuildSummaryText(
        string taskType,
        string materialTitle,
        string sourceBasis,
        int requestedItemCount,
        int? optionCount,
        IReadOnlyList<string> testedContent,
        IReadOnlyList<string> skillFocus,
        IReadOnlyList<string> focusWords,
        string difficulty,
        bool hasSolutions,
        bool hasDidacticRemarks,
        IReadOnlyList<string> avoidRepeating,
        string suggestedNextUse)
    {
        // Zero or negative counts fall back to generic wording instead of "0 questions".
        var questionCountText = requestedItemCount > 0
            ? $"{requestedItemCount} questions"
            : "numbered questions";
        var optionText = optionCount is > 0
            ? $"{optionCount} options each"
            : "lettered options";

        var parts = new[]
        {
            $"Task type: {taskType}.",
            $"Source basis: {FirstNonEmpty(sourceBasis, materialTitle, "Generated classroom material")}.",
            $"Student-facing task: {questionCountText} with {optionText}; solutions: {(hasSolutions ? "yes" : "no")}; didactic remarks: {(hasDidacticRemarks ? "yes" : "no")}.",
            $"Tested content/items: {JoinOrFallback(testedContent, "question-level source details")}.",
            $"Skill focus: {JoinOrFallback(skillFocus, "reading comprehension")}.",
            $"Language/focus words: {JoinOrFallback(focusWords, "not specified")}.",
            $"Difficulty: {FirstNonEmpty(difficulty, "standard")}.",
            $"Avoid repeating: {JoinOrFallback(avoidRepeating, "same question stems and answer-option sets")}.",
            $"Suggested next use: {suggestedNextUse}"
        };

        var combined = string.Join(" ", parts);
        if (combined.Length <= MaximumSummaryLength)
        {
            return combined;
        }

        // Cuts to 1200 characters and strips trailing spaces and punctuation, so the result is at
        // most 1201 characters. For example, a cut ending in "standard; " becomes "standard.".
        var trimmed = combined[..MaximumSummaryLength].TrimEnd(' ', '.', ';', ':');
        return $"{trimmed}.";
    }

    private static JsonObject ParseMetadataObject(string metadataJson)
    {
        if (string.IsNullOrWhiteSpace(metadataJson))
        {
            return new JsonObject();
        }

        // Valid JSON that is not an object, such as an array, is replaced by an empty object, and
        // its content is lost.
        return JsonNode.Parse(metadataJson) as JsonObject ?? new JsonObject();
    }

    private static JsonArray ToJsonArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            array.Add(value);
        }

        return array;
    }

    /// <summary>
    /// Takes the first part whose kind matches case-insensitively. A missing part or null content
    /// yields an empty string.
    /// </summary>
    private static string FindPart(IReadOnlyList<MaterialPart> parts, string partKind)
        => parts.FirstOrDefault(part => string.Equals(part.PartKind, partKind, StringComparison.OrdinalIgnoreCase))?.Content?.Trim() ?? string.Empty;

    private static IEnumerable<string> ExtractQuestionStems(string studentPage)
    {
        // Only CRLF is normalised; a lone "\r" does not split lines. The stems are yielded lazily,
        // so Take(8) stops reading early.
        foreach (var line in studentPage.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var trimmed = line.Trim();
            // Option lines are skipped before the stem test, so only numbered lines become stems.
            if (OptionStartRegex.IsMatch(trimmed))
            {
                continue;
            }

            var match = QuestionLineRegex.Match(trimmed);
            if (match.Success)
            {
                yield return match.Groups["stem"].Value.Trim();
            }
        }
    }

    private static IEnumerable<string> SplitFocusItems(string focusText)
    {
        if (string.IsNullOrWhiteSpace(focusText))
        {
            return Array.Empty<string>();
        }

        // Each non-empty line loses leading "-" and "*" bullets: "- harbour" becomes "harbour".
        return focusText
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.TrimStart('-', '*').Trim())
            .Where(line => !string.IsNullOrWhiteSpace(line));
    }

    private static string ShortenSentence(string value)
    {
        // Collapses whitespace runs to single spaces, then drops one trailing "?" or ".".
        value = Regex.Replace(value.Trim(), @"\s+", " ");
        if (value.EndsWith("?", StringComparison.Ordinal) || value.EndsWith(".", StringComparison.Ordinal))
        {
            value = value[..^1];
        }

        // A 120-character stem becomes its first 90 characters, with trailing space, "-", ":" and
        // ";" trimmed, followed by "...".
        return value.Length <= 90 ? value : $"{value[..90].TrimEnd(' ', '-', ':', ';')}...";
    }

    private static string JoinOrFallback(IReadOnlyList<string> values, string fallback)
        => values.Count == 0 ? fallback : string.Join(", ", values);

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string. BuildSummaryText always
    /// passes a non-blank literal last.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}
