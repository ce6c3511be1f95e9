/*
 * Maps a context item's processing state and stored review status to one transcript lifecycle
 * state, and performs each transcript transition on that item. Every public operation follows the
 * same order: it resolves the current state, asks TranscriptLifecycleRules whether the transition
 * is allowed from it, then mutates the item's transcript fields, metadata JSON and processing
 * state. Invalid transitions return a failed TranscriptTransitionResult instead of throwing, and
 * leave the item unchanged. Null items are the only case that throws.
 */
using System;
using NorraVio.Domain.Context;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public static class ContextTranscriptTransitionService
{
    /// <summary>
    /// Reason code placed in results when the lifecycle rules reject a transition from the resolved
    /// state.
    /// </summary>
    public const string InvalidSourceState = "Transcript.InvalidSourceState";
    /// <summary>
    /// Reason code placed in results when generation or acceptance is given blank transcript text.
    /// </summary>
    public const string TranscriptRequired = "Transcript.ContentRequired";

    /// <summary>
    /// Processing takes precedence over any review status, so a reprocessed item shows
    /// GenerationPending while it runs. A Failed item counts as GenerationFailed only if
    /// reprocessing was requested or it has no transcript text. A Failed item whose review status
    /// is "Accepted" and whose text is present falls through to Accepted. Any review string the
    /// switch does not list, including empty, resolves to Absent.
    /// </summary>
    public static TranscriptLifecycleState ResolveState(ContextItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        string review = ContextTranscriptReviewMetadata.GetReviewStatus(item.MetadataJson, item.TranscriptText);
        if (item.ProcessingState == ContextProcessingState.Processing)
        {
            return TranscriptLifecycleState.GenerationPending;
        }

        if (item.ProcessingState == ContextProcessingState.Failed
            && (string.Equals(review, "ReprocessRequested", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(item.TranscriptText)))
        {
            return TranscriptLifecycleState.GenerationFailed;
        }

        return review switch
        {
            "GeneratedNeedsReview" => TranscriptLifecycleState.GeneratedNeedsReview,
            "Accepted" => TranscriptLifecycleState.Accepted,
            "EditedAccepted" => TranscriptLifecycleState.EditedAccepted,
            "Rejected" => TranscriptLifecycleState.Rejected,
            "ReprocessRequested" => TranscriptLifecycleState.ReprocessRequested,
            _ => TranscriptLifecycleState.Absent
        };
    }

    public static TranscriptTransitionResult RequestProcessing(ContextItem item, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(item);
        TranscriptLifecycleState before = ResolveState(item);
        if (!TranscriptLifecycleRules.CanTransition(before, TranscriptTransitionKind.RequestProcessing))
        {
            return Fail(before, TranscriptTransitionKind.RequestProcessing);
        }

        // From Absent there is no earlier transcript to mark, so the metadata is left untouched
        // and the state resolved afterwards stays Absent.
        if (before != TranscriptLifecycleState.Absent)
        {
            item.MetadataJson = ContextTranscriptReviewMetadata.MarkReprocessRequested(item.MetadataJson, now);
        }
        // The target is resolved again from the item rather than assumed, so it reflects whatever
        // status MarkReprocessRequested wrote.
        return Success(before, ResolveState(item), TranscriptTransitionKind.RequestProcessing);
    }

    public static TranscriptTransitionResult StartProcessing(ContextItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        TranscriptLifecycleState before = ResolveState(item);
        if (!TranscriptLifecycleRules.CanTransition(before, TranscriptTransitionKind.StartGeneration))
        {
            return Fail(before, TranscriptTransitionKind.StartGeneration);
        }

        // The lifecycle check alone does not move the item into Processing. The processing-state
        // service must also accept the change. If it refuses, its own reason code and message are
        // passed through, with the target left at the source state.
        ContextProcessingTransitionResult result = ContextProcessingTransitionService.TryTransition(
            item,
            ContextProcessingState.Processing,
            "StartProcessing");
        return result.Success
            ? Success(before, TranscriptLifecycleState.GenerationPending, TranscriptTransitionKind.StartGeneration)
            : new TranscriptTransitionResult(false, before, before, TranscriptTransitionKind.StartGeneration, result.ReasonCode, result.Message);
    }

    public static TranscriptTransitionResult CompleteGenerated(
        ContextItem item,
        string transcript,
        DateTimeOffset now,
        string sourceType,
        string mode,
        string? previousReviewStatus = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        TranscriptLifecycleState before = ResolveState(item);
        if (!TranscriptLifecycleRules.CanTransition(before, TranscriptTransitionKind.CompleteGeneration))
        {
            return Fail(before, TranscriptTransitionKind.CompleteGeneration);
        }
        if (string.IsNullOrWhiteSpace(transcript))
        {
            return new TranscriptTransitionResult(false, before, before, TranscriptTransitionKind.CompleteGeneration, TranscriptRequired, "A generated transcript transition requires non-empty transcript content.");
        }

        // The prior review status is read before MarkGenerated rewrites the metadata, because
        // after that call the earlier status could no longer be recovered from the item.
        previousReviewStatus = string.IsNullOrWhiteSpace(previousReviewStatus)
            ? ContextTranscriptReviewMetadata.GetReviewStatus(item.MetadataJson, item.TranscriptText)
            : previousReviewStatus;
        item.TranscriptText = transcript;
        item.IsAiGeneratedTranscript = true;
        // Generated text always starts out flagged for teacher review, and the reported target is
        // fixed at GeneratedNeedsReview.
        item.RequiresTeacherReview = true;
        item.MetadataJson = ContextTranscriptReviewMetadata.MarkGenerated(
            item.MetadataJson,
            now,
            transcript,
            sourceType,
            mode,
            previousReviewStatus);
        // ProcessedAt and UpdatedAt take the same instant, converted to UTC.
        ContextProcessingTransitionService.TryTransition(item, ContextProcessingState.Ready, "CompleteGenerated");
        item.ProcessedAt = now.UtcDateTime;
        item.UpdatedAt = now.UtcDateTime;
        return Success(before, TranscriptLifecycleState.GeneratedNeedsReview, TranscriptTransitionKind.CompleteGeneration);
    }

    public static TranscriptTransitionResult Accept(
        ContextItem item,
        string transcript,
        DateTimeOffset now,
        bool edited,
        string displayMode)
    {
        ArgumentNullException.ThrowIfNull(item);
        TranscriptLifecycleState before = ResolveState(item);
        // An edited acceptance is checked against the rules as an Edit transition and ends in
        // EditedAccepted. A plain one is checked as Accept and ends in Accepted.
        TranscriptTransitionKind kind = edited ? TranscriptTransitionKind.Edit : TranscriptTransitionKind.Accept;
        if (!TranscriptLifecycleRules.CanTransition(before, kind))
        {
            return Fail(before, kind);
        }
        if (string.IsNullOrWhiteSpace(transcript))
        {
            return new TranscriptTransitionResult(false, before, before, kind, TranscriptRequired, "An accepted transcript must contain text.");
        }
        item.TranscriptText = transcript;
        item.IsAiGeneratedTranscript = true;
        // The transcript keeps its AI-generated flag, but acceptance clears the review
        // requirement.
        item.RequiresTeacherReview = false;
        item.MetadataJson = ContextTranscriptReviewMetadata.MarkAccepted(item.MetadataJson, now, transcript, edited, displayMode);
        ContextProcessingTransitionService.TryTransition(item, ContextProcessingState.Ready, "Accept");
        item.UpdatedAt = now.UtcDateTime;
        return Success(before, edited ? TranscriptLifecycleState.EditedAccepted : TranscriptLifecycleState.Accepted, kind);
    }

    /// <summary>
    /// The existing transcript text is kept and passed to MarkRejected, and the processing state is
    /// not touched. Only the review flag, the metadata and UpdatedAt change.
    /// </summary>
    public static TranscriptTransitionResult Reject(ContextItem item, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(item);
        TranscriptLifecycleState before = ResolveState(item);
        if (!TranscriptLifecycleRules.CanTransition(before, TranscriptTransitionKind.Reject))
        {
            return Fail(before, TranscriptTransitionKind.Reject);
        }
        item.RequiresTeacherReview = false;
        item.MetadataJson = ContextTranscriptReviewMetadata.MarkRejected(item.MetadataJson, now, item.TranscriptText);
        item.UpdatedAt = now.UtcDateTime;
        return Success(before, TranscriptLifecycleState.Rejected, TranscriptTransitionKind.Reject);
    }

    public static TranscriptTransitionResult MarkProcessingFailed(ContextItem item, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(item);
        TranscriptLifecycleState before = ResolveState(item);
        if (!TranscriptLifecycleRules.CanTransition(before, TranscriptTransitionKind.MarkProcessingFailed))
        {
            return Fail(before, TranscriptTransitionKind.MarkProcessingFailed);
        }
        ContextProcessingTransitionResult result = ContextProcessingTransitionService.TryTransition(
            item,
            ContextProcessingState.Failed,
            "ProcessingFailed");
        if (!result.Success)
        {
            return new TranscriptTransitionResult(false, before, before, TranscriptTransitionKind.MarkProcessingFailed, result.ReasonCode, result.Message);
        }
        // UpdatedAt changes only after the processing-state service has accepted Failed. When it
        // refuses, the item is unchanged.
        item.UpdatedAt = now.UtcDateTime;
        return Success(before, TranscriptLifecycleState.GenerationFailed, TranscriptTransitionKind.MarkProcessingFailed);
    }

    private static TranscriptTransitionResult Success(
        TranscriptLifecycleState source,
        TranscriptLifecycleState target,
        TranscriptTransitionKind kind) =>
        new(true, source, target, kind, string.Empty, string.Empty);

    private static TranscriptTransitionResult Fail(
        TranscriptLifecycleState source,
        TranscriptTransitionKind kind) =>
        new(false, source, source, kind, InvalidSourceState, $"Transition {kind} is not valid from transcript state {source}.");
}

/// <summary>
/// Outcome of one transition attempt. On failure, TargetState equals SourceState and ReasonCode
/// identifies the cause. On success, both strings are empty.
/// </summary>
public sealed record TranscriptTransitionResult(
    bool Success,
    TranscriptLifecycleState SourceState,
    TranscriptLifecycleState TargetState,
    TranscriptTransitionKind Transition,
    string ReasonCode,
    string Message);
