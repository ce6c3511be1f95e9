
/*
 * Immutable record of one onboarding session: its identifier and times, current and completed
 * steps, chosen edition, folder and mode, status and error category.
 */
namespace NorraVio.WinUI.Models.Startup;

public sealed record OnboardingSession
{
    public required string SessionId { get; init; }
    public required DateTimeOffset StartedUtc { get; init; }
    public required DateTimeOffset LastUpdatedUtc { get; init; }
    public StartupStepKind? CurrentStep { get; init; }
    /// <summary>
    /// Starts as an empty array, not null; record equality compares this list by reference.
    /// </summary>
    public IReadOnlyList<StartupStepKind> CompletedSteps { get; init; } = Array.Empty<StartupStepKind>();
    public EntitlementEdition? SelectedEdition { get; init; }
    public string? SelectedModelFolder { get; init; }
    public string? SelectedSetupMode { get; init; }
    public OnboardingSessionStatus Status { get; init; }
    public string? SafeErrorCategory { get; init; }
}
