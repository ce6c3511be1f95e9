/*
 * Checks, before generation, whether the selected context items can support the requested
 * activity, and returns a user-facing message when they cannot or null to proceed. Check builds a
 * topic string from wizard parameters and a combined text from the usable items, then runs its
 * structural tests in a fixed order, so the first failing test decides the message. The public
 * detectors are regex heuristics over plain or Markdown-like text.
 */
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Preflight gate run before generation. Blocks sources whose structure makes the
/// requested task a conceptual mismatch or silent guess: dialogue without
/// distinguishable speakers, a listening table without a transcript, a sequencing
/// task over an unordered source, a timeline over a source without chronology,
/// a solution without a task. Inline assist bypasses the gate.
/// </summary>
public static class MaterialSourcePreflight
{
    public static string? Check(AiTaskRequest request, ContextBundle bundle)
    {
        // Only the exact string "True" skips the gate; a value such as "true" does not.
        if (request.Parameters.GetValueOrDefault("InlineAssist") == bool.TrueString) return null;
        string topic = string.Join(" ", Value(request, "WizardId"), Value(request, "IntendedSkeletonId"), Value(request, "SourceRegistryMicroWizardId"));
        // Items excluded by the user or by budget are dropped, full text is preferred over the
        // preview, and texts under 30 characters are ignored, so a short snippet cannot satisfy
        // any check.
        var included = bundle.Items.Where(i => i.InclusionDecision is not (ContextInclusionDecision.ExcludedByUser or ContextInclusionDecision.ExcludedByBudget))
            .Select(i => (Item: i, Text: string.IsNullOrWhiteSpace(i.FullSourceText) ? i.Preview ?? "" : i.FullSourceText))
            .Where(i => i.Text.Length >= 30).ToList();
        // The sequencing and timeline checks look at all usable texts joined together, while the
        // speaker checks need a single item to qualify on its own.
        string text = string.Join("\n", included.Select(i => i.Text));

        if (topic.Contains("who-says-what", StringComparison.OrdinalIgnoreCase)
            && !included.Any(i => HasDistinguishableSpeakers(i.Text)))
            return "This material needs a dialogue, transcript, story, or other source with distinguishable speakers.";

        if (topic.Contains("note-taking-table", StringComparison.OrdinalIgnoreCase)
            && !included.Any(i => Regex.IsMatch(
                string.Join(" ", i.Item.SourceType, i.Item.SourceTextKind, i.Item.RoleHint, i.Item.DisplayName),
                "(?i)transcript|dialogue|dialog|audio.?script|listening|hör|hoer")
                || HasDistinguishableSpeakers(i.Text)))
            return "This listening activity needs a transcript, dialogue, or listening script. Select a listening source to create a note-taking table.";

        if ((topic.Contains("sequencing", StringComparison.OrdinalIgnoreCase) || topic.Contains("sequence-put-in-order", StringComparison.OrdinalIgnoreCase))
            && !SupportsOrder(text))
            return "The selected source does not support a meaningful sequencing task. Select chronology, procedural steps, causal progression, or a narrative with an explicit order.";

        if (topic.Contains("timeline", StringComparison.OrdinalIgnoreCase) && !HasChronology(text))
            return "The selected source contains no meaningful chronology. Select a source with ordered dates, periods, or events to create a timeline.";

        // WizardId is compared exactly and case-sensitively here, unlike the substring topic
        // checks. Candidates are items whose metadata names a task-like type, or the request's own
        // material. The looser rule, where any '?' counts, applies only to that material or to
        // items whose SourceType or RoleHint, not DisplayName, look like tasks.
        if (Value(request, "WizardId") == "create-solution"
            && !included.Where(i => Regex.IsMatch(string.Join(" ", i.Item.SourceType, i.Item.RoleHint, i.Item.DisplayName), "(?i)worksheet|activity|task|exercise|material|aufgabe|arbeitsblatt") || i.Item.ContextItemId == request.MaterialId)
                .Any(i => HasSolvableTask(i.Text, i.Item.ContextItemId == request.MaterialId || Regex.IsMatch(string.Join(" ", i.Item.SourceType, i.Item.RoleHint), "(?i)worksheet|activity|task|exercise|aufgabe|arbeitsblatt"))))
            return "Select or provide a task to create a solution for.";
        return null;
    }

    /// <summary>
    /// Example: "1) What is 5 + 3?" passes as a numbered question, and "Berechne den Umfang."
    /// passes through its leading verb.
    /// </summary>
    public static bool HasSolvableTask(string text, bool explicitTaskSource)
        => Regex.IsMatch(text, "(?im)^\\s*(?:[-*]|\\d+[.)])?\\s*(?:\\*\\*)?(?:solve|calculate|explain|compare|complete|answer|describe|justify|berechne|erkläre|löse|beantworte|beschreibe|begründe|vergleiche|ergänze)\\b")
            || Regex.IsMatch(text, "(?m)^\\s*\\d+[.)]\\s+[^\\r\\n]*\\?")
            || (explicitTaskSource && text.Contains('?'));

    // Dates, BCE/BC eras, slashed dates, period labels — at least two distinct ones anchor a chronology.
    public static bool HasChronology(string text)
        => Regex.Matches(text, "(?i)\\b(?:[12]\\d{3}(?!\\s*(?:€|EUR|USD|dollars|Euro))|\\d{1,4}\\s*(?:BCE|BC|AD|CE|v\\.?\\s*Chr|n\\.?\\s*Chr)|\\d{1,2}[./-]\\d{1,2}(?:[./-]\\d{2,4})?|(?:day|year|month|century|jour|année|jahr|tag)\\s+\\d+)\\b")
            .Select(m => m.Value.ToUpperInvariant()).Distinct(StringComparer.Ordinal).Count() >= 2;
    /// <summary>
    /// Connective matches are not de-duplicated, unlike in HasChronology, so "First mix, then bake"
    /// counts two and passes, and so does "then … then".
    /// </summary>
    public static bool SupportsOrder(string text)
        => HasChronology(text) || Regex.Matches(text, "(?i)\\b(?:first|then|next|finally|before|after|because|therefore|leads to|step\\s+\\d+|zuerst|danach|anschließend|schließlich|bevor|nachdem|weil|deshalb|führt zu|d'abord|ensuite|puis|avant|après|primero|después|luego)\\b").Count >= 2;
    // A transcript/dialogue has at least two speakers, and either two of them
    // speak at least twice or speaker turns make up most of the lines.
    // Definition/note subheadings are not speakers.
    public static bool HasDistinguishableSpeakers(string text)
    {
        // Lines are trimmed and blank ones removed, so the 60% share below counts only non-empty
        // lines.
        string[] lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Bold markers are removed first, so "**Anna:** Hello there" still counts as a turn. A
        // speaker label starts with a letter and has at most 25 characters, and an utterance has
        // at least four.
        var turns = lines.Select(line => Regex.Match(line.Replace("**", ""), "^\\s*(?:[-*]\\s*)?(?<speaker>[\\p{L}][\\p{L}\\d'\\-. ]{0,24})\\s*:\\s*(?<utterance>\\S.{3,})$"))
            .Where(match => match.Success)
            .Select(match => match.Groups["speaker"].Value.Trim())
            .Where(label => !Regex.IsMatch(label, "(?i)^(?:title|topic|summary|definition|example|note|warning|solution|cause|effect|evidence|thesis|explanation|supply|demand|merkmale|voraussetzungen|definition|beispiel|hinweis|lösung|rechtsfähigkeit|willensfreiheit|willensübereinstimmung|vertragsschluss|vertragsabschluss|berechtigtes interesse)$"))
            .ToList();
        var speakers = turns.GroupBy(label => label, StringComparer.OrdinalIgnoreCase).ToList();
        // Example: the lines "Anna: Hello there", "Ben: Hi Anna, how are you?" and "The end." give
        // two speakers with one turn each, and 2 turns ≥ max(2, ceil(1.8)=2), so the result is
        // true. Two more narrative lines raise the threshold to ceil(3.0)=3 and make it false.
        return speakers.Count >= 2 && (speakers.Count(group => group.Count() >= 2) >= 2 || turns.Count >= Math.Max(2, (int)Math.Ceiling(lines.Length * .6)));
    }
    /// <summary>
    /// Missing keys become empty strings, so the topic matching and the WizardId comparison never
    /// see null.
    /// </summary>
    private static string Value(AiTaskRequest request, string key) => request.Parameters.GetValueOrDefault(key) ?? "";
}
