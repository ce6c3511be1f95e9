/*
 * Reports the outcome of a V2 repository reset as init-only flags, per-category counts and lists
 * of warning and error messages. The counts cover removed caches and temporary files, invalidated
 * receipts, bindings, evidence and downloads, preserved manual bindings and skipped files.
 */
using System;
using System.Collections.Generic;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed record AiRepositoryV2ResetResult
{
    public bool Success { get; init; }

    public bool WasAlreadyCompleted { get; init; }

    public int LegacyCachesRemoved { get; init; }

    public int LegacyReceiptsInvalidated { get; init; }
    public int LegacyTemporaryFilesRemoved { get; init; }
    public int FilesSkippedForSafety { get; init; }
    public int ManualBindingsPreserved { get; init; }
    public int ManagedBindingsInvalidated { get; init; }
    public int VerificationEvidenceInvalidated { get; init; }
    public int DownloadOperationsInvalidated { get; init; }
    /// <summary>
    /// Both lists default to an empty array, so they are non-null unless an initializer sets null.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
}
