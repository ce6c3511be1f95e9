/*
 * Wraps a failure together with the selection stage where it occurred, keeping the original
 * exception as the inner exception.
 */
using System;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

public sealed class RuntimeSelectionStageException : Exception
{
    public RuntimeSelectionStageException(RuntimeSelectionFailureStage stage, Exception innerException)
        : base($"Runtime selection failed at stage {stage}.", innerException)
    {
        Stage = stage;
    }

    public RuntimeSelectionFailureStage Stage { get; }
}
