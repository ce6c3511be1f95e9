/*
 * Holds the outcome of a context item's prompt readiness check: eligibility, readability, metadata
 * permission, reason and message.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public sealed record ContextPromptReadinessResult(
    bool IsCandidateEligible,
    bool IsPromptReadable,
    bool CanIncludeMetadata,
    ContextPromptReadinessReason Reason,
    string Message,
    string TaskKind);
