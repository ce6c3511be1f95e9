using System;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

/// <summary>
/// Carries the selection stage at which a failure happened.
/// </summary>
public sealed class RuntimeSelectionStageException : Exception
{
    public RuntimeSelectionFailureStage Stage { get; }
}
