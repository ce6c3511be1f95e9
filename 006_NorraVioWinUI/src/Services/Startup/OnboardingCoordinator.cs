/*
 * Steps a user through an ordered list of startup steps and persists progress through the
 * bootstrap store. StartOrResume builds the step list from the route plan, with Completion forced
 * last. It then either resumes a stored resumable session or starts a fresh one that inherits
 * selections from the latest completed session. Every later call copies the session with a new
 * timestamp, saves it, and returns a new snapshot. Snapshots are immutable, so each call must be
 * passed the snapshot returned by the previous one.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed class OnboardingCoordinator : IOnboardingCoordinator
{
    private readonly IApplicationBootstrapStore _store;

    public OnboardingCoordinator(IApplicationBootstrapStore store)
    {
        _store = store;
    }

    public OnboardingFlowSnapshot StartOrResume(StartupRoutePlan routePlan)
    {
        ArgumentNullException.ThrowIfNull(routePlan);
        // Completion is moved to the end, and duplicates keep their first position. For example,
        // [X, Completion, Y, X] becomes [X, Y, Completion], and an empty plan becomes
        // [Completion].
        var steps = routePlan.RequiredSteps.Where(step => step != StartupStepKind.Completion).Append(StartupStepKind.Completion).Distinct().ToArray();
        var resumable = _store.GetResumableOnboardingSession();
        if (resumable is not null)
        {
            var completed = resumable.CompletedSteps.ToHashSet();
            // A stored current step takes priority. Without one, the first step not yet completed
            // is used.
            var index = resumable.CurrentStep is { } current
                ? Array.IndexOf(steps, current)
                : Array.FindIndex(steps, step => !completed.Contains(step));
            // If the stored step is not in this plan, or every step is completed, the index is -1
            // and falls back to the last index. For three steps that is 2, which is Completion.
            if (index < 0) index = Math.Max(0, steps.Length - 1);
            var session = resumable with
            {
                LastUpdatedUtc = DateTimeOffset.UtcNow,
                CurrentStep = steps.ElementAtOrDefault(index),
                Status = OnboardingSessionStatus.InProgress
            };
            _store.SaveOnboardingSession(session);
            return Build(session, steps, index);
        }

        var now = DateTimeOffset.UtcNow;
        var latest = _store.GetLatestOnboardingSession();
        // Edition, model folder and setup mode carry over only when the latest session finished as
        // Completed. Suspended or abandoned sessions contribute nothing.
        var newSession = new OnboardingSession
        {
            SessionId = Guid.NewGuid().ToString("N"),
            StartedUtc = now,
            LastUpdatedUtc = now,
            CurrentStep = steps.FirstOrDefault(),
            CompletedSteps = Array.Empty<StartupStepKind>(),
            SelectedEdition = latest?.Status == OnboardingSessionStatus.Completed ? latest.SelectedEdition : null,
            SelectedModelFolder = latest?.Status == OnboardingSessionStatus.Completed ? latest.SelectedModelFolder : null,
            SelectedSetupMode = latest?.Status == OnboardingSessionStatus.Completed ? latest.SelectedSetupMode : null,
            Status = OnboardingSessionStatus.InProgress
        };
        _store.SaveOnboardingSession(newSession);
        return Build(newSession, steps, 0);
    }

    public OnboardingFlowSnapshot CompleteCurrentStep(OnboardingFlowSnapshot flow)
    {
        ArgumentNullException.ThrowIfNull(flow);
        // After Completion, CurrentStep is null, so further calls return the same snapshot and
        // save nothing.
        if (flow.CurrentStep is null) return flow;
        var completed = flow.Session.CompletedSteps.Append(flow.CurrentStep.Value).Distinct().ToArray();
        // The next index is clamped to the last index. For 3 steps at index 2, next stays 2.
        var next = Math.Min(flow.Steps.Count - 1, flow.CurrentStepIndex + 1);
        var complete = flow.CurrentStep == StartupStepKind.Completion;
        var session = flow.Session with
        {
            LastUpdatedUtc = DateTimeOffset.UtcNow,
            CurrentStep = complete ? null : flow.Steps[next],
            CompletedSteps = completed,
            Status = complete ? OnboardingSessionStatus.Completed : OnboardingSessionStatus.InProgress,
            SafeErrorCategory = null
        };
        _store.SaveOnboardingSession(session);
        // Finishing Completion sets the index to Steps.Count, one past the last step, with
        // CurrentStep null.
        return Build(session, flow.Steps, complete ? flow.Steps.Count : next);
    }

    public OnboardingFlowSnapshot GoBack(OnboardingFlowSnapshot flow)
    {
        ArgumentNullException.ThrowIfNull(flow);
        if (!flow.CanGoBack) return flow;
        var previous = flow.CurrentStepIndex - 1;
        var target = flow.Steps[previous];
        // Only the target step is removed from the completed set, so it must be completed again.
        // Steps after it stay marked completed.
        var completed = flow.Session.CompletedSteps.Where(step => step != target).ToArray();
        var session = flow.Session with
        {
            LastUpdatedUtc = DateTimeOffset.UtcNow,
            CurrentStep = target,
            CompletedSteps = completed,
            Status = OnboardingSessionStatus.InProgress
        };
        _store.SaveOnboardingSession(session);
        return Build(session, flow.Steps, previous);
    }

    public OnboardingFlowSnapshot Suspend(OnboardingFlowSnapshot flow, string? safeErrorCategory = null)
    {
        ArgumentNullException.ThrowIfNull(flow);
        // Only status, timestamp and error category change here. CurrentStep and the completed
        // steps are kept.
        var session = flow.Session with
        {
            LastUpdatedUtc = DateTimeOffset.UtcNow,
            Status = OnboardingSessionStatus.Suspended,
            SafeErrorCategory = safeErrorCategory
        };
        _store.SaveOnboardingSession(session);
        return flow with { Session = session };
    }

    public OnboardingFlowSnapshot Abandon(OnboardingFlowSnapshot flow)
    {
        ArgumentNullException.ThrowIfNull(flow);
        var session = flow.Session with { LastUpdatedUtc = DateTimeOffset.UtcNow, Status = OnboardingSessionStatus.Abandoned };
        _store.SaveOnboardingSession(session);
        return flow with { Session = session };
    }

    public OnboardingFlowSnapshot UpdateSelection(
        OnboardingFlowSnapshot flow,
        EntitlementEdition? edition = null,
        string? modelFolder = null,
        string? setupMode = null)
    {
        ArgumentNullException.ThrowIfNull(flow);
        // A null or blank argument keeps the earlier value, so a selection cannot be cleared
        // through this method. A folder is stored as a full path, and a setup mode is trimmed.
        var session = flow.Session with
        {
            LastUpdatedUtc = DateTimeOffset.UtcNow,
            SelectedEdition = edition ?? flow.Session.SelectedEdition,
            SelectedModelFolder = string.IsNullOrWhiteSpace(modelFolder) ? flow.Session.SelectedModelFolder : Path.GetFullPath(modelFolder),
            SelectedSetupMode = string.IsNullOrWhiteSpace(setupMode) ? flow.Session.SelectedSetupMode : setupMode.Trim()
        };
        _store.SaveOnboardingSession(session);
        return flow with { Session = session };
    }

    private static OnboardingFlowSnapshot Build(OnboardingSession session, IReadOnlyList<StartupStepKind> steps, int currentIndex) => new()
    {
        Session = session,
        Steps = steps,
        CurrentStepIndex = currentIndex
    };
}
