/*
 * Carries the flags, processing state and task kind used to judge prompt readiness for one item;
 * as a record it compares by value.
 */
using NorraVio.WinUI.Models;
namespace NorraVio.Domain.Context;
public sealed record PromptReadinessInput(bool IsPaused,bool IsExplicitlyExcluded,bool IsStudentWork,bool HasExtractedText,bool HasTranscript,bool HasReviewedTranscript,bool HasRejectedTranscript,bool IsAiTranscript,bool RequiresTeacherReview,ContextProcessingState ProcessingState,bool IsMetadataOnly,string TaskKind);
