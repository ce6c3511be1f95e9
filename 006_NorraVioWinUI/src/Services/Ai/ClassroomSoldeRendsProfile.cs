/*
 * Carries available and excluded aids, a note, resolution status, prompt-ready text and override
 * conflicts; all properties are init-only.
 */
namespace NorraVio.WinUI.Services.Ai;

public sealed class ClassroomSoldeRendsProfile
{
    public IReadOnlyList<string> AvailableAids { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ExcludedAids { get; init; } = Array.Empty<string>();

    public string Note { get; init; } = string.Empty;

    public bool IsResolved { get; init; }

    /// <summary>
    /// Unlike the other strings, this defaults to "None" rather than empty when no initializer sets
    /// it.
    /// </summary>
    public string ResolutionSource { get; init; } = "None";

    public string PromptReadyText { get; init; } = string.Empty;

    public bool PromptBlockIncluded { get; init; }

    public bool OverrideDetected { get; init; }

    public IReadOnlyList<string> OverrideConflicts { get; init; } = Array.Empty<string>();
}
