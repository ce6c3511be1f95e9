/*
 * Immutable plan that says which startup steps are required or optional, what blocks startup, how
 * the main shell may be reached, and which fallbacks are allowed.
 */
using System;
using System.Collections.Generic;

namespace NorraVio.WinUI.Models.Startup;

public sealed record StartupRoutePlan
{
    /// <summary>
    /// Any list left unset is a shared empty array rather than null.
    /// </summary>
    public IReadOnlyList<StartupStepKind> RequiredSteps { get; init; } = Array.Empty<StartupStepKind>();
    public IReadOnlyList<StartupStepKind> OptionalSteps { get; init; } = Array.Empty<StartupStepKind>();
    public IReadOnlyList<StartupBlockingReason> BlockingReasons { get; init; } = Array.Empty<StartupBlockingReason>();
    public MainShellAccess MainShellAccess { get; init; }
    public IReadOnlyList<StartupFallback> AllowedFallbacks { get; init; } = Array.Empty<StartupFallback>();
}
