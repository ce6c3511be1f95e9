/*
 * Pulls topic keywords ('anchors') out of the teaching context and counts how many of them
 * reappear in a generated text. The request overload picks which context fields to scan based on
 * the surface and passes them to the value overload, which tokenizes, stems and filters them into
 * at most 16 anchors. CountHits stems an output the same way and counts the matching anchors, so
 * singular and plural forms can meet.
 */
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public static class SparkleTopicAnchorExtractor
{
    /// <summary>
    /// Entries are compared ordinally against stemmed tokens, so a word is dropped only when its
    /// stem exactly equals an entry; for example 'students' stems to 'student' and is dropped.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "about","actual","activity","aktuellen","current","description","grade","klasse","learning","lesson","material",
        "objective","objectives","sequence","student","students","subject","task","text","thema","topic","unterricht",
        "worksheet","image","picture","document","content","title","notes","instructions","identify","describe","analyze",
        "analyse","evaluate","explain","main","purpose","details","structure","visual","information","vocabulary","biology",
        "history","english","german","mathematics","science","biologie","geschichte","englisch","deutsch","mathematik"
    };

    /// <summary>
    /// Worksheet is tested before Sequence, and every other surface, Lesson included, uses the
    /// default list. Source order matters because only the first 16 anchors are kept, so the fields
    /// listed first dominate.
    /// </summary>
    public static IReadOnlyList<string> Extract(AiInlineAssistRequest request, string? additionalText = null)
    {
        var context = request.TeachingContext;
        IEnumerable<string?> values = request.Surface switch
        {
            var surface when surface.Contains("Worksheet", StringComparison.OrdinalIgnoreCase) =>
                [context?.OtherRelevantMaterialSettings, context?.MaterialTitle, context?.MaterialType, context?.LessonTitle,
                 context?.LessonDescription, context?.LessonLearningObjectives, context?.SequenceTitle,
                 context?.SequenceDescription, context?.SequenceLearningObjectives, request.CurrentText,
                 request.SurroundingContext, additionalText],
            var surface when surface.Contains("Sequence", StringComparison.OrdinalIgnoreCase) =>
                [context?.SequenceTitle, context?.SequenceDescription, context?.OtherRelevantMaterialSettings,
                 context?.SequenceLearningObjectives, request.CurrentText, request.SurroundingContext, additionalText],
            _ => [context?.MaterialTitle, context?.ItemsTested, context?.Ideas, context?.LessonTitle,
                  context?.LessonDescription, context?.LessonLearningObjectives, context?.SequenceTitle,
                  context?.SequenceDescription, context?.SequenceLearningObjectives,
                  context?.OtherRelevantMaterialSettings, request.CurrentText, request.SurroundingContext, additionalText]
        };
        return Extract(values);
    }

    public static IReadOnlyList<string> Extract(IEnumerable<string?> values)
    {
        var anchors = new List<string>();
        foreach (var value in values.Where(value => !string.IsNullOrWhiteSpace(value)))
        {
            // Tokens begin with a letter or digit and may contain hyphens, so hyphenated terms
            // stay as one token.
            foreach (Match match in Regex.Matches(AiLanguageCatalog.Normalize(value!), @"[\p{L}\p{Nd}][\p{L}\p{Nd}-]*", RegexOptions.CultureInvariant))
            {
                var stem = Stem(match.Value);
                // A stem is kept only when it has at least four characters, is not a stop word,
                // does not parse as an integer and was not already collected. The list keeps
                // first-seen order.
                if (stem.Length >= 4 && !StopWords.Contains(stem) && !int.TryParse(stem, out _) &&
                    !anchors.Contains(stem, StringComparer.Ordinal))
                    anchors.Add(stem);
            }
        }
        return anchors.Take(16).ToArray();
    }

    /// <summary>
    /// Counts the distinct stemmed anchors found among the output's stems. Duplicate anchors count
    /// once, and an empty anchor list gives 0.
    /// </summary>
    public static int CountHits(string output, IEnumerable<string> anchors)
    {
        var outputStems = Regex.Matches(AiLanguageCatalog.Normalize(output), @"[\p{L}\p{Nd}][\p{L}\p{Nd}-]*", RegexOptions.CultureInvariant)
            .Select(match => Stem(match.Value))
            .ToHashSet(StringComparer.Ordinal);
        return anchors.Select(Stem).Distinct(StringComparer.Ordinal).Count(outputStems.Contains);
    }

    /// <summary>
    /// Strips simple English plural endings from the normalized word. For words longer than five
    /// characters, 'ies' becomes 'y' and 'es' is dropped; otherwise a trailing 's' is dropped from
    /// words longer than four. If normalization leaves them as written, 'plants' gives 'plant' and
    /// 'bus' stays unchanged.
    /// </summary>
    public static string Stem(string value)
    {
        var normalized = AiLanguageCatalog.Normalize(value);
        if (normalized.Length > 5 && normalized.EndsWith("ies", StringComparison.Ordinal)) return normalized[..^3] + "y";
        if (normalized.Length > 5 && normalized.EndsWith("es", StringComparison.Ordinal)) return normalized[..^2];
        if (normalized.Length > 4 && normalized.EndsWith('s')) return normalized[..^1];
        return normalized;
    }
}
