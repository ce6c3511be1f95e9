/*
 * Tries every EntitlementStatus value on a free snapshot with only the status swapped, and expects
 * IsAcceptedActivation to accept Active alone.
 */
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Views.Windows;
using Xunit;

namespace NorraVio.Tests.App.Startup;

public sealed class OnboardingActivationTests
{
    [Fact]
    public void OnlyAnActiveEntitlementIsAccepted()
    {
        var accepted = Enum.GetValues<EntitlementStatus>()
            .Where(status => StartupOnboardingWindow.IsAcceptedActivation(EntitlementSnapshot.Free("Offline") with { Status = status }));

        Assert.Equal([EntitlementStatus.Active], accepted);
    }
}
