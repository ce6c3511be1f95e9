/*
 * Holds init-only check results: warnings, mentioned aids and two detection flags.
 */
namespace NorraVio.WinUI.Services.Ai;

public sealed class ClassroomSoldeRendsValidationResult
{
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> MentionedAids { get; init; } = Array.Empty<string>();

    public bool ExcludedMentionDetected { get; init; }

    public bool UnlistedAdvancedAidDetected { get; init; }

    /// <summary>
    /// Recomputed from Warnings on every read and never stored separately.
    /// </summary>
    public int WarningCount => Warnings.Count;
}
