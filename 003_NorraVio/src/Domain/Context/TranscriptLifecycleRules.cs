/*
 * Checks whether a transcript in a given lifecycle state may take a given kind of transition.
 */
using NorraVio.WinUI.Models;
namespace NorraVio.Domain.Context;
/// <summary>
/// There is no same-state shortcut. Requesting or starting processing is refused only while already
/// Processing, and Reject works only from GeneratedNeedsReview. Both accept kinds also reopen a
/// RejectedByTeacher transcript, and ProcessingFailed needs Processing or Failed. Any other
/// transition kind returns false.
/// </summary>
public static class TranscriptLifecycleRules{public static bool CanTransition(TranscriptLifecycleState source,TranscriptTransitionKind transition)=>transition switch{TranscriptTransitionKind.RequestProcessing=>source!=TranscriptLifecycleState.Processing,TranscriptTransitionKind.StartProcessing=>source!=TranscriptLifecycleState.Processing,TranscriptTransitionKind.CompleteGenerated=>source is TranscriptLifecycleState.Unprocessed or TranscriptLifecycleState.Processing or TranscriptLifecycleState.Failed or TranscriptLifecycleState.ProcessingRequested,TranscriptTransitionKind.Accept or TranscriptTransitionKind.AcceptEdited=>source is TranscriptLifecycleState.GeneratedNeedsReview or TranscriptLifecycleState.EditedByTeacher or TranscriptLifecycleState.RejectedByTeacher,TranscriptTransitionKind.Reject=>source==TranscriptLifecycleState.GeneratedNeedsReview,TranscriptTransitionKind.ProcessingFailed=>source is TranscriptLifecycleState.Processing or TranscriptLifecycleState.Failed,_=>false};}
