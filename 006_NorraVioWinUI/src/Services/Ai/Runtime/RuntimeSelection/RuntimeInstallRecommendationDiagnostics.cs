/*
 * Routes recommendation stages to an observer scoped to the current async flow; disposing the
 * scope from Capture restores the prior observer, so captures nest.
 */
using System;
using System.Threading;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

public static class RuntimeInstallRecommendationDiagnostics
{
    private static readonly AsyncLocal<Action<RuntimeInstallRecommendationStage>?> Observer = new();

    public static IDisposable Capture(Action<RuntimeInstallRecommendationStage> observer)
    {
        var previous = Observer.Value;
        Observer.Value = observer;
        return new Scope(previous);
    }

    /// <summary>
    /// Does nothing when no observer is captured in this flow.
    /// </summary>
    internal static void Record(RuntimeInstallRecommendationStage stage) => Observer.Value?.Invoke(stage);

    private sealed class Scope(Action<RuntimeInstallRecommendationStage>? previous) : IDisposable
    {
        public void Dispose() => Observer.Value = previous;
    }
}
