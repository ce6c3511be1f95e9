/*
 * Measures how long a report is, in words or characters, against an optional target. It also sizes
 * the model's output-token budget from that target and builds a single follow-up prompt that asks
 * the model to lengthen a draft that came up short. Measure returns a ReportLengthMeasurement, and
 * its RequiresExpansion flag tells the caller when that prompt is warranted. BuildExpansionPrompt
 * reuses the original prompt's user text and gets its token budget from ResolveMaxOutputTokens. No
 * instance state is shared; the word regex is static and compiled once.
 */
using System.Text.RegularExpressions;
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Reports;

public sealed record ReportLengthMeasurement(
    int Actual,
    int Target,
    int MinimumAcceptable,
    ReportLengthUnit Unit)
{
    /// <summary>
    /// A target of zero means there is no constraint. MeetsMinimum is then true and
    /// RequiresExpansion is false, whatever the actual length.
    /// </summary>
    public bool HasTarget => Target > 0;
    public bool MeetsMinimum => !HasTarget || Actual >= MinimumAcceptable;
    public bool RequiresExpansion => HasTarget && !MeetsMinimum;
}

public sealed class ReportLengthPolicy : IReportLengthPolicy
{
    public const string ContractVersion = "1";
    /// <summary>
    /// Matches runs of letters, digits, straight or curly apostrophes, minus signs or hyphens.
    /// "well-being" therefore counts as one word.
    /// </summary>
    private static readonly Regex WordPattern = new(@"\b[\p{L}\p{N}'’−-]+\b", RegexOptions.Compiled);

    public ReportLengthMeasurement Measure(string text, ReportLengthConstraint? constraint)
    {
        // A missing, zero or negative constraint value becomes 0, which means no target. The unit
        // falls back to words.
        var target = Math.Max(0, constraint?.Value ?? 0);
        var unit = constraint?.Unit ?? ReportLengthUnit.Words;
        var normalized = text ?? string.Empty;
        // Character mode counts string Length, which is UTF-16 code units, not visible glyphs.
        var actual = unit == ReportLengthUnit.Words ? WordPattern.Matches(normalized).Count : normalized.Length;
        // The minimum is 80% of the target, rounded up. A target of 250 words gives 200, and a
        // target of 7 gives ceil(5.6) = 6.
        var minimum = target == 0 ? 0 : (int)Math.Ceiling(target * 0.8);
        return new ReportLengthMeasurement(actual, target, minimum, unit);
    }

    public int ResolveMaxOutputTokens(ReportLengthConstraint? constraint)
    {
        // A missing, zero or negative value returns the 1,024-token floor.
        if (constraint?.Value is not > 0)
            return 1_024;
        // Words cost 2 tokens each and characters half a token each, plus 256. The sum is computed
        // in long and capped at int.MaxValue before the checked cast. For example, 2,000 words
        // gives 4,256 tokens, and so does 8,000 characters.
        var tokenEstimate = constraint.Unit == ReportLengthUnit.Words
            ? checked((int)Math.Min(int.MaxValue, constraint.Value.Value * 2L + 256L))
            : checked((int)Math.Min(int.MaxValue, constraint.Value.Value / 2L + 256L));
        // Keeps the result between 1,024 and 8,192. A 300-word target estimates 856, which is
        // raised to 1,024.
        return Math.Clamp(tokenEstimate, 1_024, 8_192);
    }

    public PromptPackage BuildExpansionPrompt(
        PromptPackage initialPrompt,
        ReportGenerationContext context,
        string pseudonymousDraft,
        ReportLengthMeasurement measurement)
    {
        ArgumentNullException.ThrowIfNull(initialPrompt);
        ArgumentNullException.ThrowIfNull(context);
        var unit = measurement.Unit == ReportLengthUnit.Words ? "words" : "characters";
        // States the target, minimum and actual counts, then appends the original user prompt and
        // the draft. This way the revision sees the same evidence as the first generation.
        var user = new System.Text.StringBuilder()
            .AppendLine($"Required output language: {context.OutputLanguage}.")
            .AppendLine($"Requested final length: {measurement.Target} {unit}; minimum acceptable length: {measurement.MinimumAcceptable} {unit}.")
            .AppendLine($"The current draft has {measurement.Actual} {unit}. Expand it toward the requested length in exactly one revision.")
            .AppendLine("Use only the supplied evidence and teacher instructions. Do not add, infer, or strengthen any student fact, grade, diagnosis, behavior, motivation, family circumstance, event, quotation, or chronology.")
            .AppendLine("Length may be added only through cautious synthesis, clearer explanation of already supported observations, balanced transitions, and non-factual pedagogical phrasing.")
            .AppendLine("Preserve the required report structure and complete output language. Return only the complete revised report.")
            .AppendLine("Keep the exact token [[TA_STUDENT_NAME]] unchanged wherever the student's name is required. Never insert a real name.")
            .AppendLine("Original privacy-filtered report contract and evidence:")
            .AppendLine(initialPrompt.UserPrompt)
            .AppendLine("Current pseudonymous draft to expand:")
            .AppendLine(pseudonymousDraft)
            .ToString();
        return new PromptPackage
        {
            ContainsStudentData = true,
            SystemPrompt = $"You perform one grounded length expansion of a teacher report. Write exclusively in {context.OutputLanguage}. Never invent student facts and never reveal or guess a student identity.",
            DeveloperPrompt = "Report grounded length expansion contract v1. This is the only permitted repair attempt.",
            UserPrompt = user,
            EstimatedInputTokens = Math.Max(1, (user.Length + initialPrompt.SystemPrompt.Length + initialPrompt.DeveloperPrompt.Length) / 4),
            MaxOutputTokens = ResolveMaxOutputTokens(context.Snapshot.LengthConstraintSnapshot)
        };
    }
}
