/*
 * Feeds StartupRoutePlanner.Plan a fixed fresh-install assessment and variants of it made with
 * 'with'. Each test checks which startup steps are required and whether the main shell is allowed.
 */
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Startup;
using Xunit;

namespace NorraVio.Tests.App.Startup;

public sealed class StartupRoutePlannerTests
{
    /// <summary>
    /// Direct installer, ready store and free entitlement, with no teaching data, AI, model or
    /// personalization set up. Each test overrides only the fields it varies.
    /// </summary>
    private static readonly StartupAssessment FreshInstall = new()
    {
        Distribution = DistributionState.DirectInstaller,
        Bootstrap = BootstrapState.Ready,
        Entitlement = EntitlementSnapshot.Free(PublicBetaPolicy.Provider),
        TeachingData = TeachingDataState.Missing,
        MachineAi = MachineAiState.NotConfigured,
        ModelSetup = ModelSetupState.NotConfigured,
        Personalization = PersonalizationState.Missing,
        ApplicationUpdate = ApplicationUpdateState.Idle,
        Recovery = StartupRecoveryState.None
    };

    [Fact]
    public void Plan_AsksForOnboardingOnAFreshInstall()
    {
        var plan = new StartupRoutePlanner().Plan(FreshInstall);

        Assert.Contains(StartupStepKind.TeachingDataCreateOrImport, plan.RequiredSteps);
        Assert.Contains(StartupStepKind.AiProfileSetup, plan.RequiredSteps);
        // Welcome and edition selection is not among the steps, even on a fresh install with a
        // free entitlement.
        Assert.DoesNotContain(StartupStepKind.WelcomeAndEditionSelection, plan.RequiredSteps);
        Assert.Equal(MainShellAccess.Blocked, plan.MainShellAccess);
    }

    [Fact]
    public void Plan_OpensTheMainWindowForAnEstablishedInstall()
    {
        // The main window needs teaching data, AI, model and personalization all ready, a locally
        // created data source and a recorded EldeNor setup decision. With all of these in place,
        // no step remains.
        var plan = new StartupRoutePlanner().Plan(FreshInstall with
        {
            TeachingData = TeachingDataState.Available,
            MachineAi = MachineAiState.Ready,
            ModelSetup = ModelSetupState.Ready,
            Personalization = PersonalizationState.Complete,
            ActiveTeachingDataSourceKind = DataProfileSourceKind.CreatedLocally,
            EldeNorSetupDecisionRecorded = true
        });

        Assert.Empty(plan.RequiredSteps);
        Assert.Equal(MainShellAccess.Allowed, plan.MainShellAccess);
    }

    [Theory]
    [InlineData(BootstrapState.Corrupt)]
    [InlineData(BootstrapState.RecoveryRequired)]
    public void Plan_StopsAtBootstrapRecoveryWhenTheStoreCannotBeUsed(BootstrapState state)
    {
        var plan = new StartupRoutePlanner().Plan(FreshInstall with { Bootstrap = state });

        // An unusable bootstrap store yields exactly one step, recovery, even though the rest of
        // the assessment would call for onboarding.
        Assert.Equal([StartupStepKind.BootstrapRecovery], plan.RequiredSteps);
        Assert.Equal(MainShellAccess.Blocked, plan.MainShellAccess);
    }
}
