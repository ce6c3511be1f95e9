using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Reports;

/// <summary>
/// Style rules for verbal assessments: the report states observations directly ("Mia reads
/// fluently"), not as hearsay ("According to the notes, ..."), claims a frequency only when the
/// evidence does, and avoids blanket or informal judgments. A draft that breaks a rule gets one
/// rewrite.
/// </summary>
public static class VerbalAssessmentWritingContract
{
    private static readonly Regex MetaLanguage = new(
        @"\b(according to (the )?(notes|evidence|teacher|observations)|the (notes|evidence|teacher notes) (say|says|show|shows|indicate|indicates|mention|mentions)|it is (noted|reported|mentioned) that|laut (den )?(Notizen|Beobachtungen|Lehrkraft)|den Notizen zufolge|es wird berichtet)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex Frequency = new(
        @"\b(always|never|constantly|regularly|frequently|often|rarely|every (lesson|day|time)|immer|nie|niemals|ständig|regelmäßig|häufig|oft|selten|jedes Mal)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex UnprofessionalJudgment = new(
        @"\b(lazy|stupid|hopeless|annoying|bad student|no talent|useless|faul|dumm|hoffnungslos|nervig|unbegabt|schlechter Schüler|schlechte Schülerin)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static bool HasMetaLanguage(string output) => MetaLanguage.IsMatch(output ?? string.Empty);

    /// <summary>A frequency word counts as supported only when the evidence uses the same word.</summary>
    public static bool HasUnsupportedFrequency(string output, string? evidence)
    {
        var supported = Frequency.Matches(evidence ?? string.Empty).Select(match => match.Value.ToLowerInvariant()).ToHashSet();
        return Frequency.Matches(output ?? string.Empty).Any(match => !supported.Contains(match.Value.ToLowerInvariant()));
    }

    public static bool HasUnprofessionalJudgment(string output) => UnprofessionalJudgment.IsMatch(output ?? string.Empty);

    public static bool NeedsRewrite(string output, string? evidence) =>
        HasMetaLanguage(output) || HasUnsupportedFrequency(output, evidence) || HasUnprofessionalJudgment(output);

    public static PromptPackage BuildRepairPrompt(PromptPackage prompt, string output)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        var user = new System.Text.StringBuilder()
            .AppendLine("Rewrite the draft verbal assessment below once, keeping every supported fact and the requested language and structure.")
            .AppendLine("State observations directly; do not attribute them to notes, evidence or the teacher.")
            .AppendLine("Use a frequency word only where the supplied evidence states that frequency.")
            .AppendLine("Replace informal or blanket judgments with professional, specific wording.")
            .AppendLine($"Keep the exact token {StudentReferenceTokens.StudentName} unchanged. Never insert a real name.")
            .AppendLine("Original report contract and evidence:")
            .AppendLine(prompt.UserPrompt)
            .AppendLine("Draft to rewrite:")
            .AppendLine(output)
            .ToString();
        return new PromptPackage
        {
            ContainsStudentData = true,
            SystemPrompt = prompt.SystemPrompt,
            DeveloperPrompt = "Verbal assessment writing contract v1. This is the only permitted style repair.",
            UserPrompt = user,
            EstimatedInputTokens = Math.Max(1, (user.Length + prompt.SystemPrompt.Length) / 4),
            MaxOutputTokens = prompt.MaxOutputTokens
        };
    }
}
