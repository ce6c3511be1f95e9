/*
 * Immutable view of an onboarding session's ordered steps and current position; completion comes
 * from the session status, not from the step index.
 */
namespace NorraVio.WinUI.Models.Startup;

public sealed record OnboardingFlowSnapshot
{
    public required OnboardingSession Session { get; init; }
    public IReadOnlyList<StartupStepKind> Steps { get; init; } = Array.Empty<StartupStepKind>();
    public int CurrentStepIndex { get; init; }

    /// <summary>
    /// Null when the index falls outside Steps, for example index 0 with the default empty list.
    /// </summary>
    public StartupStepKind? CurrentStep
        => CurrentStepIndex >= 0 && CurrentStepIndex < Steps.Count
            ? Steps[CurrentStepIndex]
            : null;

    public bool CanGoBack => CurrentStepIndex > 0;
    public bool IsComplete => Session.Status == OnboardingSessionStatus.Completed;
}
