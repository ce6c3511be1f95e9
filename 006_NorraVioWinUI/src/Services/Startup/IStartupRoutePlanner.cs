/*
 * Declares the step that turns a StartupAssessment into the StartupRoutePlan consumed by
 * onboarding's StartOrResume.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public interface IStartupRoutePlanner
{
    StartupRoutePlan Plan(StartupAssessment assessment);
}
