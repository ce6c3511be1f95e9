/*
 * Data carriers passed between report generation steps: the per-entry input with privacy-filtered
 * texts, the privacy check outcome, output validation, progress counters and the overall run
 * result.
 */
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Reports;

public sealed class ReportGenerationContext
{
    public required ReportProject Project { get; init; }
    public required ReportStudentEntry Entry { get; init; }
    public required ReportEvidenceSnapshot Snapshot { get; init; }
    public string SafeEvidenceText { get; init; } = string.Empty;
    public string SafeGlobalInstructions { get; init; } = string.Empty;
    public string SafeIndividualInstructions { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to German when no output language is set.
    /// </summary>
    public string OutputLanguage { get; init; } = "German";
}

public sealed record ReportPrivacyDecision(
    bool Allowed,
    string SafeEvidenceText,
    string SafeGlobalInstructions,
    string SafeIndividualInstructions,
    string SafeMessage);

public sealed record ReportOutputValidationResult(
    bool IsUsable,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Completed counts entries processed out of Total; Ready, Warnings and Failed split those
/// outcomes.
/// </summary>
public sealed record ReportGenerationProgress(
    int Completed,
    int Total,
    string CurrentStudentId,
    int Ready,
    int Warnings,
    int Failed,
    bool IsCanceled);

public sealed class ReportGenerationRunResult
{
    public bool Success { get; init; }
    public bool IsCanceled { get; init; }
    public string SafeMessage { get; init; } = string.Empty;
    /// <summary>
    /// Never null; it defaults to an empty project.
    /// </summary>
    public ReportProject Project { get; init; } = new();
}
