using NorraVio.Domain.Context;
using Xunit;
using S = NorraVio.WinUI.Models.ContextProcessingState;

namespace NorraVio.Tests.App.Models;

/// <summary>
/// The app moves context items with its own state names; the domain's transition rules must accept
/// the moves the app makes, or an item stays stuck in its old state.
/// </summary>
public sealed class ContextProcessingStateNamesTests
{
    [Theory]
    [InlineData(S.Pending, S.InProgress, true)]
    [InlineData(S.Running, S.Ready, true)]
    [InlineData(S.Processing, S.NeedsRuntimeLicence, true)]
    [InlineData(S.NeedsRuntimeLicence, S.Ready, true)]
    [InlineData(S.Imported, S.NeedsRuntimeLicence, false)]
    [InlineData(S.Processing, S.ProcessedWithWarnings, false)]
    public void AppStateNames_FollowTheDomainTransitions(S source, S target, bool allowed) =>
        Assert.Equal(allowed, ContextProcessingStateRules.CanTransition(source, target));
}
