/*
 * Drives the transcript lifecycle and the prompt readiness resolver through fixed scenarios and
 * throws on the first outcome that differs from what the checks expect. Run executes the
 * transcript checks first and the readiness checks second. Each group adds one summary line to the
 * list only after all of its checks pass. Items are built in memory by NewItem and then changed
 * through the transition services or by setting fields directly.
 */
using NorraVio.WinUI.Models;
using NorraVio.Domain.Context;

namespace NorraVio.WinUI.Services;

/// <summary>
/// A lightweight in-solution state-machine verification helper. It provides
/// deterministic source-level verification that can be called by an automation
/// host. It performs no model calls or user-visible actions.
/// </summary>
public static class ContextStateMachineSmokeChecks
{
    /// Returns human-readable check names when all positive/negative transitions
    /// behave as specified. An exception identifies the first contract mismatch.
    public static IReadOnlyList<string> Run()
    {
        // Require throws on a failed check, so the run ends with an exception and no partial list
        // is returned. A full pass yields exactly two lines.
        var results = new List<string>();
        RunTranscriptTransitions(results);
        RunPromptReadiness(results);
        return results;
    }

    private static void RunTranscriptTransitions(List<string> results)
    {
        // A fixed timestamp instead of the clock gives every transition the same time on every
        // run.
        var now = new DateTimeOffset(2026, 7, 23, 12, 0, 0, TimeSpan.Zero);
        // This one item is carried through the whole chain below, so each check depends on the
        // state the earlier steps left. Reordering or removing a step changes which transitions
        // are legal.
        var item = NewItem();

        // A fresh item is in NotStarted, so this checks that the processing service refuses a jump
        // straight to Failed before any transcript step has run.
        Require(!ContextProcessingTransitionService.TryTransition(item, ContextProcessingState.Failed, "failure without processing").Success,
            "Unprocessed -> Failed must be rejected.");
        Require(ContextTranscriptTransitionService.ResolveState(item) == TranscriptLifecycleState.NotGenerated,
            "Empty item must start NotGenerated.");
        Require(ContextTranscriptTransitionService.StartProcessing(item).Success,
            "NotGenerated -> Processing must be allowed.");
        Require(ContextTranscriptTransitionService.ResolveState(item) == TranscriptLifecycleState.Processing,
            "Processing state must resolve.");
        Require(!ContextTranscriptTransitionService.StartProcessing(item).Success,
            "Processing -> Processing must be rejected.");
        Require(ContextTranscriptTransitionService.CompleteGenerated(item, "Generated text", now, "Image", "Auto", null).Success,
            "Processing -> GeneratedNeedsReview must be allowed.");
        Require(ContextTranscriptTransitionService.ResolveState(item) == TranscriptLifecycleState.GeneratedNeedsReview,
            "Generated transcript must require review.");
        // Accepting the same text that was generated moves the item to Accepted. The next request
        // then checks that accepted text can be sent back for reprocessing.
        Require(ContextTranscriptTransitionService.Accept(item, "Generated text", now, false, "ReviewedPlainText").Success,
            "GeneratedNeedsReview -> Accepted must be allowed.");
        Require(ContextTranscriptTransitionService.RequestProcessing(item, now).Success,
            "Accepted -> ReprocessRequested must be allowed.");
        Require(ContextTranscriptTransitionService.ResolveState(item) == TranscriptLifecycleState.ReprocessRequested,
            "Reprocess request must be explicit.");
        Require(ContextTranscriptTransitionService.StartProcessing(item).Success,
            "ReprocessRequested -> Processing must be allowed.");
        // Failing the second processing round is the key case here: the next check expects the
        // earlier accepted text to still be on the item.
        Require(ContextTranscriptTransitionService.MarkProcessingFailed(item, now).Success,
            "Processing -> ProcessingFailed must be allowed.");
        Require(item.TranscriptText == "Generated text", "Failed reprocess must preserve accepted transcript text.");

        // A separate item covers the rejection branch, so the accepted item above is left as it
        // is.
        var rejected = NewItem();
        ContextTranscriptTransitionService.StartProcessing(rejected);
        ContextTranscriptTransitionService.CompleteGenerated(rejected, "Reject me", now, "Image", "Auto", null);
        Require(ContextTranscriptTransitionService.Reject(rejected, now).Success,
            "GeneratedNeedsReview -> Rejected must be allowed.");
        // The teacher may still accept a rejected transcript without a new processing round.
        Require(ContextTranscriptTransitionService.Accept(rejected, "Reject me", now, false, "ReviewedPlainText").Success,
            "Rejected -> Accepted must be allowed.");
        // A new item with empty text checks that a generated transcript with no content is
        // refused.
        Require(!ContextTranscriptTransitionService.CompleteGenerated(NewItem(), "", now, "Image", "Auto", null).Success,
            "Empty generated transcript must be rejected.");
        results.Add("Transcript lifecycle allowed/disallowed transitions passed.");
    }

    private static void RunPromptReadiness(List<string> results)
    {
        // Extracted text alone, with processing Ready, needs no review and should be readable.
        // "MaterialDraft" is passed through unchanged as the task kind.
        var extracted = NewItem();
        extracted.ExtractedText = "Deterministic text";
        extracted.ProcessingState = ContextProcessingState.Ready;
        Require(ContextPromptReadinessResolver.Resolve(extracted, "MaterialDraft").IsPromptReadable,
            "Extracted text must be prompt-readable.");

        // The AI and review flags are set directly rather than through transitions, so the
        // resolver sees transcript text with no review metadata behind it.
        var unreviewed = NewItem();
        unreviewed.TranscriptText = "AI text";
        unreviewed.IsAiGeneratedTranscript = true;
        unreviewed.RequiresTeacherReview = true;
        unreviewed.ProcessingState = ContextProcessingState.Ready;
        var unreviewedResult = ContextPromptReadinessResolver.Resolve(unreviewed, "MaterialDraft");
        // AI text that has not been reviewed stays a candidate but is not readable until the teacher
        // accepts it, and the reason must say that review is required.
        Require(!unreviewedResult.IsPromptReadable && unreviewedResult.Reason == ContextPromptReadinessReason.TranscriptReviewRequired, "Unreviewed teacher-context AI transcript must wait for teacher review.");

        // This item goes through the real start, generate and accept transitions, so its metadata
        // carries the accepted review status that the resolver reads.
        var reviewed = NewItem();
        ContextTranscriptTransitionService.StartProcessing(reviewed);
        ContextTranscriptTransitionService.CompleteGenerated(reviewed, "Reviewed text", DateTimeOffset.UtcNow, "Image", "Auto", null);
        ContextTranscriptTransitionService.Accept(reviewed, "Reviewed text", DateTimeOffset.UtcNow, false, "ReviewedPlainText");
        Require(ContextPromptReadinessResolver.Resolve(reviewed, "MaterialDraft").IsPromptReadable,
            "Reviewed transcript must be prompt-readable.");

        // Setting Failed on the already accepted item imitates a failed reprocess. The older
        // reviewed text must stay readable and carry its own reason code.
        reviewed.ProcessingState = ContextProcessingState.Failed;
        var afterFailure = ContextPromptReadinessResolver.Resolve(reviewed, "MaterialDraft");
        Require(afterFailure.IsPromptReadable && afterFailure.Reason == ContextPromptReadinessReason.ReadyOlderUsableContentAfterFailure,
            "Failed reprocess must preserve prompt readiness of older reviewed text.");

        // This check is on IsCandidateEligible rather than readability, so a paused item must be
        // dropped entirely.
        var paused = NewItem();
        paused.ExtractedText = "Text";
        paused.AvailabilityState = ContextAvailabilityState.Paused;
        Require(!ContextPromptReadinessResolver.Resolve(paused, "MaterialDraft").IsCandidateEligible,
            "Paused item must be excluded.");

        // Student Work that has usable extracted text must still be blocked, and for the
        // StudentWorkBlocked reason specifically.
        var studentWork = NewItem();
        studentWork.SourceKind = ContextSourceKind.StudentWork;
        studentWork.ExtractedText = "Raw student text";
        var blocked = ContextPromptReadinessResolver.Resolve(studentWork, "MaterialDraft");
        Require(!blocked.IsPromptReadable && blocked.Reason == ContextPromptReadinessReason.StudentWorkBlocked,
            "Student Work must never enter ordinary prompt readiness.");
        results.Add("Prompt readiness reason-code checks passed.");
    }

    /// <summary>
    /// Each scenario starts from an active, auto-respect external document with no processing done
    /// and a new random Id, and changes only the fields it tests.
    /// </summary>
    private static ContextItem NewItem()
    {
        return new ContextItem
        {
            Id = Guid.NewGuid().ToString(),
            DisplayName = "Test",
            SourceKind = ContextSourceKind.ExternalDocument,
            AvailabilityState = ContextAvailabilityState.Active,
            ProcessingState = ContextProcessingState.NotStarted,
            UseMode = ContextUseMode.AutoRespect
        };
    }

    /// <summary>
    /// Throws InvalidOperationException carrying the check's message, which is how a failing check
    /// reaches the caller of Run.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
