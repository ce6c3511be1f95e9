/*
 * Parses raw AI text into typed structured outputs through one shared ingestion service and
 * converts the typed ingestion result into the older bool-plus-out-parameter shape. Each shorter
 * TryParse overload forwards to a longer one with discards, ending in a single Ingest call keyed
 * by the task kind for that output type, and ToLegacyResult derives the repair flags and error
 * text.
 */
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Compatibility facade over <see cref="IAiOutputIngestionService"/>. Canonical methods
/// are the Ingest&lt;T&gt; overloads; TryParse* wrappers delegate and retain legacy parameter signatures.
/// </summary>
public static class AiStructuredOutputParser
{
    /// <summary>
    /// Created once when the type initializes and shared by every call.
    /// </summary>
    private static readonly IAiOutputIngestionService DefaultIngestionService = new AiOutputIngestionService();

    public static bool TryParseMaterial(string rawText, out AiStructuredMaterialOutput output, out string error) =>
        TryParseMaterial(rawText, out output, out error, out _);

    public static bool TryParseMaterial(string rawText, out AiStructuredMaterialOutput output, out string error, out bool repaired) =>
        TryParseMaterial(rawText, out output, out error, out repaired, out _, out _);

    /// <summary>
    /// Only material parsing exposes separate repair-attempted and repair-succeeded flags; the
    /// other output types stop at the repaired flag.
    /// </summary>
    public static bool TryParseMaterial(
        string rawText,
        out AiStructuredMaterialOutput output,
        out string error,
        out bool repaired,
        out bool repairAttempted,
        out bool repairSucceeded) =>
        ToLegacyResult(Ingest<AiStructuredMaterialOutput>(rawText, AiTaskKind.MaterialDraft), out output, out error, out repaired, out repairAttempted, out repairSucceeded);

    public static bool TryParseWorksheet(string rawText, out AiStructuredWorksheetOutput output, out string error) =>
        TryParseWorksheet(rawText, out output, out error, out _);

    public static bool TryParseWorksheet(string rawText, out AiStructuredWorksheetOutput output, out string error, out bool repaired) =>
        ToLegacyResult(Ingest<AiStructuredWorksheetOutput>(rawText, AiTaskKind.WorksheetDraft), out output, out error, out repaired, out _, out _);

    public static bool TryParseLessonPlan(string rawText, out AiStructuredLessonPlanOutput output, out string error) =>
        TryParseLessonPlan(rawText, out output, out error, out _);

    public static bool TryParseLessonPlan(string rawText, out AiStructuredLessonPlanOutput output, out string error, out bool repaired) =>
        ToLegacyResult(Ingest<AiStructuredLessonPlanOutput>(rawText, AiTaskKind.LessonPlanDraft), out output, out error, out repaired, out _, out _);

    public static bool TryParseTeachingMaterialReview(
        string rawText,
        out AiStructuredTeachingMaterialReviewOutput output,
        out string error) =>
        TryParseTeachingMaterialReview(rawText, out output, out error, out _);

    public static bool TryParseTeachingMaterialReview(
        string rawText,
        out AiStructuredTeachingMaterialReviewOutput output,
        out string error,
        out bool repaired) =>
        ToLegacyResult(Ingest<AiStructuredTeachingMaterialReviewOutput>(rawText, AiTaskKind.TeachingMaterialReview), out output, out error, out repaired, out _, out _);

    public static bool TryParseStudentWorkFeedback(
        string rawText,
        out AiStructuredStudentWorkFeedbackOutput output,
        out string error) =>
        TryParseStudentWorkFeedback(rawText, out output, out error, out _);

    public static bool TryParseStudentWorkFeedback(
        string rawText,
        out AiStructuredStudentWorkFeedbackOutput output,
        out string error,
        out bool repaired) =>
        ToLegacyResult(Ingest<AiStructuredStudentWorkFeedbackOutput>(rawText, AiTaskKind.StudentWorkFeedbackDraft), out output, out error, out repaired, out _, out _);

    /// <summary>Canonical typed ingestion entry point (AI_OUTPUT_INGESTION_BUILDOUT_001).</summary>
    public static AiOutputIngestionResult<T> Ingest<T>(string rawText, AiTaskKind taskKind) =>
        DefaultIngestionService.Ingest<T>(rawText, taskKind);

    private static bool ToLegacyResult<T>(
        AiOutputIngestionResult<T> result,
        out T output,
        out string error,
        out bool repaired,
        out bool repairAttempted,
        out bool repairSucceeded)
    {
        // Output is assigned even on failure, so it may be null or default when the method returns
        // false.
        output = result.Value!;
        repaired = result.Success && result.RepairActions.Count > 0;
        // A repair counts as attempted when any repair action was applied or the first parse
        // failed, so a failed ingestion with an initial parse error reports attempted but not
        // succeeded.
        repairAttempted = result.RepairActions.Count > 0 || result.InitialParseError is not null;
        repairSucceeded = result.Success && repairAttempted;
        // On failure the technical error is preferred over the safe user message; on success the
        // error is a fixed note when repairs were applied and null otherwise. For example, success
        // with two repair actions sets repaired, attempted and succeeded all true and returns the
        // repair note.
        error = !result.Success
            ? result.TechnicalError ?? result.SafeUserMessage
            : repaired
                ? "Structured JSON required minor repair."
                : null;
        // A successful result whose value is null still returns false, with a null error when no
        // repair was applied.
        return result.Success && output is not null;
    }
}
