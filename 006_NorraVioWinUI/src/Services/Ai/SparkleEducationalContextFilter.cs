/*
 * Chooses up to three context items to send with an AI field assist and reports counts about the
 * choice. Select drops student work, items whose source kind does not suit the field type, and
 * items that look like application code or developer text. It then ranks the rest by overlap with
 * stemmed query anchors and by a source-kind score. The returned record holds the picks, their
 * estimated character total, and counts of internal exclusions, eligible candidates and topical
 * matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public sealed record SparkleContextSelection(
    IReadOnlyList<ContextItem> IncludedItems,
    int EducationalContextChars,
    int ExcludedInternalItems,
    int EligibleCandidates,
    int TopicalMatches);

public static class SparkleEducationalContextFilter
{
    public static SparkleContextSelection Select(
        IEnumerable<ContextItem> candidates,
        AiAssistFieldType fieldType,
        string? subject,
        IEnumerable<string>? queryAnchors = null)
    {
        var originalCandidates = candidates.ToList();
        // Anchors are stemmed before the length filter, so only stems of four or more characters
        // survive, and duplicates collapse.
        var queryAnchorSet = (queryAnchors ?? Array.Empty<string>())
            .Select(SparkleTopicAnchorExtractor.Stem)
            .Where(anchor => anchor.Length >= 4)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var relevant = originalCandidates.Where(item => item.SourceKind != ContextSourceKind.StudentWork)
            .Where(item => IsRelevant(item, fieldType))
            .Where(item => !LooksLikeInternalApplicationContext(item, subject))
            .ToList();
        // If no item matches an anchor, every item scores 0 on the first key and ordering falls
        // through to Relevance. Ties keep input order because LINQ ordering is stable.
        var hasTopicalPreferences = queryAnchorSet.Length > 0 &&
                                    relevant.Any(item => QueryRelevance(item, queryAnchorSet) > 0);
        var educational = relevant
            .OrderByDescending(item => hasTopicalPreferences ? QueryRelevance(item, queryAnchorSet) : 0)
            .ThenByDescending(item => Relevance(item, fieldType))
            .Take(3).ToList();
        // This count covers all candidates, including student work and kinds that do not suit the
        // field, not only eligible ones.
        var excludedInternal = originalCandidates.Count(item => LooksLikeInternalApplicationContext(item, subject));
        return new SparkleContextSelection(
            educational,
            educational.Sum(EstimateCharacters),
            excludedInternal,
            relevant.Count,
            queryAnchorSet.Length == 0
                ? 0
                : relevant.Count(item => QueryRelevance(item, queryAnchorSet) > 0));
    }

    /// <summary>
    /// Any item whose path matches is excluded. Otherwise the joined name, preview, summary and
    /// first 3000 extracted characters go through the text check.
    /// </summary>
    public static bool LooksLikeInternalApplicationContext(ContextItem item, string? subject)
    {
        var path = item.FilePath ?? string.Empty;
        var text = string.Join("\n", item.DisplayName, item.ExtractedPreview, item.Summary,
            item.ExtractedText?[..Math.Min(3000, item.ExtractedText.Length)]);
        // Application source files under a NorraVio path are excluded by extension alone,
        // without reading their text.
        if (path.Contains("NorraVio", StringComparison.OrdinalIgnoreCase) &&
            new[] { ".cs", ".xaml", ".csproj", ".sln" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            return true;
        return LooksLikeInternalApplicationText(text, subject);
    }

    /// <summary>
    /// Any primary signal returns true at once. Otherwise secondary phrases are counted, and
    /// subjects containing Informat or Computer need two of them instead of one. For example, a
    /// computing text mentioning only "JSON schema" stays, while the same text under History is
    /// excluded.
    /// </summary>
    public static bool LooksLikeInternalApplicationText(string? text, string? subject)
    {
        text ??= string.Empty;
        if (new[] { "namespace NorraVio", "using Microsoft.UI.Xaml", "x:Class=\"NorraVio",
            "NorraVio.WinUI", "public sealed partial class", "Codex prompt", "developer instructions",
            "ViewModel.cs" }.Any(signal => text.Contains(signal, StringComparison.OrdinalIgnoreCase)))
            return true;
        var secondaryNeeded = (subject ?? string.Empty).Contains("Informat", StringComparison.OrdinalIgnoreCase) ||
                              (subject ?? string.Empty).Contains("Computer", StringComparison.OrdinalIgnoreCase);
        var secondary = new[] { "JSON schema", "parser implementation", "application architecture", "debug log" }
            .Count(signal => text.Contains(signal, StringComparison.OrdinalIgnoreCase));
        return secondary >= (secondaryNeeded ? 2 : 1);
    }

    /// <summary>
    /// FeedbackNote admits no source kind, and the brief, ideas and criterion group accepts any
    /// kind except Unknown.
    /// </summary>
    private static bool IsRelevant(ContextItem item, AiAssistFieldType fieldType) => fieldType switch
    {
        AiAssistFieldType.LearningObjective or AiAssistFieldType.LessonObjective =>
            item.SourceKind is ContextSourceKind.ExternalDocument or ContextSourceKind.TeacherMaterial or
                ContextSourceKind.Sequence or ContextSourceKind.Lesson or ContextSourceKind.LearningObjective or
                ContextSourceKind.Note,
        AiAssistFieldType.Title => item.SourceKind is ContextSourceKind.TeacherMaterial or ContextSourceKind.Worksheet or
            ContextSourceKind.Lesson or ContextSourceKind.Sequence or ContextSourceKind.LearningObjective,
        AiAssistFieldType.GenerationBrief or AiAssistFieldType.MaterialIdeas or AiAssistFieldType.AssessmentCriterion =>
            item.SourceKind != ContextSourceKind.Unknown,
        AiAssistFieldType.FeedbackNote => false,
        _ => item.SourceKind is ContextSourceKind.TeacherMaterial or ContextSourceKind.Sequence or
            ContextSourceKind.Lesson or ContextSourceKind.LearningObjective or ContextSourceKind.Note
    };

    /// <summary>
    /// The score adds every matching rule: a selected learning objective scores 55, a selected
    /// lesson 45, and an unselected external document 10 for GenerationBrief and 0 for other
    /// fields.
    /// </summary>
    private static int Relevance(ContextItem item, AiAssistFieldType fieldType)
        => (item.SourceKind == ContextSourceKind.LearningObjective ? 40 : 0)
           + (item.SourceKind is ContextSourceKind.Sequence or ContextSourceKind.Lesson ? 30 : 0)
           + (item.SourceKind is ContextSourceKind.TeacherMaterial or ContextSourceKind.Worksheet ? 20 : 0)
           + (item.IsSelected ? 15 : 0)
           + (fieldType == AiAssistFieldType.GenerationBrief && item.SourceKind == ContextSourceKind.ExternalDocument ? 10 : 0);

    /// <summary>
    /// Stems each normalized word of the name, summary, preview and first 5000 extracted characters
    /// into a set. Each anchor found in that set adds 12, and each anchor that is a substring of
    /// the normalized name adds 20 more, so an anchor matching both scores 32.
    /// </summary>
    private static int QueryRelevance(ContextItem item, IReadOnlyList<string> anchors)
    {
        if (anchors.Count == 0) return 0;
        var text = AiLanguageCatalog.Normalize(string.Join(" ", item.DisplayName, item.Summary,
                item.ExtractedPreview, item.ExtractedText?[..Math.Min(5000, item.ExtractedText.Length)]))
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(SparkleTopicAnchorExtractor.Stem)
            .ToHashSet(StringComparer.Ordinal);
        var title = AiLanguageCatalog.Normalize(item.DisplayName);
        var textMatches = anchors.Count(text.Contains);
        var titleMatches = anchors.Count(anchor => title.Contains(anchor, StringComparison.Ordinal));
        return textMatches * 12 + titleMatches * 20;
    }

    /// <summary>
    /// Uses only the length of the first non-blank of extracted text, transcript, summary and
    /// preview, or 0 when all are blank.
    /// </summary>
    private static int EstimateCharacters(ContextItem item)
        => (FirstNonEmpty(item.ExtractedText, item.TranscriptText, item.Summary, item.ExtractedPreview))
           ?.Length ?? 0;

    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
}
