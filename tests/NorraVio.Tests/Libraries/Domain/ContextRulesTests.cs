/*
 * Table-driven checks of the context processing-state transitions, the prompt-readiness rules and
 * the transcript lifecycle transitions. The aliases R, S, T and K shorten the enum names in the
 * data rows. The readiness rows encode their input booleans as letter flags, which each test case
 * decodes before calling the resolver.
 */
using NorraVio.Domain.Context;
using NorraVio.WinUI.Services;
using Xunit;
using R = NorraVio.Domain.Context.PromptReadinessReason;
using S = NorraVio.WinUI.Models.ContextProcessingState;
using T = NorraVio.WinUI.Models.TranscriptLifecycleState;
using K = NorraVio.WinUI.Models.TranscriptTransitionKind;

namespace NorraVio.Tests.Libraries.Domain;

public sealed class ContextRulesTests
{
    /// <summary>
    /// Staying in Processed counts as allowed, and the cast value 99, outside the named states,
    /// must be rejected as a source.
    /// </summary>
    [Theory]
    [InlineData(S.Processed, S.Processed, true)]
    [InlineData(S.Unprocessed, S.Processing, true)]
    [InlineData(S.Processing, S.Failed, true)]
    [InlineData(S.Unprocessed, S.Failed, false)]
    [InlineData(S.Processed, S.Failed, false)]
    [InlineData(S.Failed, S.Processed, true)]
    [InlineData((S)99, S.Unprocessed, false)]
    public void ProcessingState_Transitions(S source, S target, bool allowed) =>
        Assert.Equal(allowed, ContextProcessingStateRules.CanTransition(source, target));

    /// <summary>
    /// Flags: P paused, X excluded, S student work, E extracted text, T transcript, R reviewed,
    /// J rejected, A AI transcript, V review required, M metadata only.
    /// </summary>
    [Theory]
    [InlineData("TR", S.Processed, R.ReadyReviewedTranscript, true, true, true)]
    [InlineData("PSE", S.Processed, R.Paused, false, false, true)]
    [InlineData("SE", S.Processed, R.StudentWorkBlocked, false, false, false)]
    [InlineData("EJ", S.Processed, R.ReadyExtractedText, true, true, true)]
    [InlineData("E", S.Failed, R.ReadyOlderUsableContentAfterFailure, true, true, true)]
    [InlineData("J", S.Processed, R.TranscriptRejected, true, false, true)]
    [InlineData("TA", S.Processed, R.TranscriptReviewRequired, true, false, true)]
    [InlineData("T", S.Processed, R.ReadyDeterministicTranscript, true, true, true)]
    [InlineData("M", S.Failed, R.ProcessingFailedNoUsableContent, true, false, true)]
    [InlineData("M", S.Processed, R.MetadataOnly, true, false, true)]
    [InlineData("", S.Unprocessed, R.UnprocessedNoUsableContent, true, false, true)]
    [InlineData("", S.Processed, R.NoUsableContent, true, false, true)]
    public void PromptReadiness_FirstMatchingRuleWins(string flags, S state, R reason, bool eligible, bool readable, bool metadata)
    {
        // A letter absent from the string reads as false, so "" turns every flag off.
        bool F(char c) => flags.Contains(c);
        // Arguments are positional: the nine flags P to V, then the state, then the metadata-only
        // flag M and the task kind, whose surrounding spaces must be trimmed to "quiz".
        var decision = ContextPromptReadinessRules.Resolve(new PromptReadinessInput(
            F('P'), F('X'), F('S'), F('E'), F('T'), F('R'), F('J'), F('A'), F('V'), state, F('M'), " quiz "));

        // Rule order matters: "PSE" has student work set yet yields Paused with metadata allowed,
        // while "SE" alone gives StudentWorkBlocked with no metadata.
        Assert.Equal((reason, eligible, readable, metadata, "quiz"),
            (decision.Reason, decision.IsCandidateEligible, decision.IsPromptReadable, decision.CanIncludeMetadata, decision.TaskKind));
    }

    /// <summary>
    /// Accepting after a teacher's rejection is allowed, but rejecting it again is not. Among these
    /// rows, CompleteGenerated is accepted only from ProcessingRequested.
    /// </summary>
    [Theory]
    [InlineData(T.Processing, K.StartProcessing, false)]
    [InlineData(T.Failed, K.RequestProcessing, true)]
    [InlineData(T.ProcessingRequested, K.CompleteGenerated, true)]
    [InlineData(T.GeneratedNeedsReview, K.CompleteGenerated, false)]
    [InlineData(T.RejectedByTeacher, K.Accept, true)]
    [InlineData(T.RejectedByTeacher, K.Reject, false)]
    [InlineData(T.GeneratedNeedsReview, K.Reject, true)]
    [InlineData(T.Unprocessed, K.ProcessingFailed, false)]
    public void Transcript_Transitions(T source, K transition, bool allowed) =>
        Assert.Equal(allowed, TranscriptLifecycleRules.CanTransition(source, transition));

    /// <summary>
    /// The test pins the number of entries Run returns at two.
    /// </summary>
    [Fact]
    public void AppStateMachineSmokeChecks_AgreeWithTheseRules() =>
        Assert.Equal(2, ContextStateMachineSmokeChecks.Run().Count);
}
