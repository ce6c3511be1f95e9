/*
 * Tests the coordinator that tracks one current operation. TryBeginOperation returns a disposable
 * scope, or null when it refuses. The current snapshot carries an id made of the category and a
 * number, Export-1 for the first export. Disposing the active scope clears the snapshot and
 * publishes a change with an empty display name. A second operation is refused unless queueing is
 * allowed, in which case the newer one takes over as current.
 */
using NorraVio.WinUI.Operations;
using Xunit;

namespace NorraVio.Tests.App.Models;

public sealed class OperationStatusCoordinatorTests
{
    [Fact]
    public void Operation_IsShownWhileRunningAndClearedWhenItsScopeEnds()
    {
        var coordinator = new OperationStatusCoordinator();
        var published = new List<string>();
        coordinator.OperationStatusChanged += (_, snapshot) => published.Add(snapshot.DisplayName);

        var scope = coordinator.TryBeginOperation("Export", "Exporting worksheet", allowQueueing: false, phaseText: "Writing");

        Assert.NotNull(scope);
        Assert.True(coordinator.CurrentOperation.IsActive);
        Assert.Equal(("Export-1", "Export", "Writing"), (coordinator.CurrentOperation.OperationId, coordinator.CurrentOperation.OperationCategory, coordinator.CurrentOperation.CurrentPhase));
        scope!.Dispose();
        Assert.False(coordinator.CurrentOperation.IsActive);
        // Two events are published: the display name when the operation starts, then an empty name
        // when its scope is disposed.
        Assert.Equal(["Exporting worksheet", ""], published);
    }

    [Fact]
    public void SecondOperation_IsRefusedUnlessQueueingReplacesTheFirst()
    {
        var coordinator = new OperationStatusCoordinator();
        var first = coordinator.TryBeginOperation("Import", "First", allowQueueing: false);

        Assert.Null(coordinator.TryBeginOperation("Import", "Refused", allowQueueing: false));
        var second = coordinator.TryBeginOperation("Import", "Second", allowQueueing: true);
        // Disposing the replaced first scope must not clear the second operation, which stays
        // current.
        first!.Dispose();

        Assert.Equal("Second", coordinator.CurrentOperation.DisplayName);
        second!.Dispose();
        // A second Dispose of the same scope must not throw, and afterwards nothing is active.
        second.Dispose();
        Assert.False(coordinator.CurrentOperation.IsActive);
    }
}
