/*
 * Declares the onboarding flow operations. StartOrResume builds a flow snapshot from a route plan.
 * Every other method takes the current snapshot and returns the next one, whether moving forward
 * or back, suspending with an optional error category, abandoning, or updating selections.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public interface IOnboardingCoordinator
{
    OnboardingFlowSnapshot StartOrResume(StartupRoutePlan routePlan);
    OnboardingFlowSnapshot CompleteCurrentStep(OnboardingFlowSnapshot flow);
    OnboardingFlowSnapshot GoBack(OnboardingFlowSnapshot flow);
    OnboardingFlowSnapshot Suspend(OnboardingFlowSnapshot flow, string? safeErrorCategory = null);
    OnboardingFlowSnapshot Abandon(OnboardingFlowSnapshot flow);
    OnboardingFlowSnapshot UpdateSelection(
        OnboardingFlowSnapshot flow,
        EntitlementEdition? edition = null,
        string? modelFolder = null,
        string? setupMode = null);
}
