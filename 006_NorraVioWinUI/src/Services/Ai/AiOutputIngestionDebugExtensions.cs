/*
 * Copies diagnostics from lesson-plan phase mapping and from output ingestion onto an
 * AiDebugSnapshot, and estimates whether a structured lesson plan is too wordy for its requested
 * detail level. Every public method returns without changing anything when the snapshot or its
 * source is null. The ingestion copy takes most flags from typed result fields. It also accepts
 * them as "Name=true" markers or "Name=value" entries inside RepairActions, so either source sets
 * the snapshot value. The verbosity check counts whitespace-separated words across top-level and
 * per-phase text and compares them with thresholds picked by the detail level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;

namespace NorraVio.WinUI.Services.Ai;

public static class AiOutputIngestionDebugExtensions
{
    public static void ApplyLessonPlanPhaseMappingDiagnostics(this AiDebugSnapshot? snapshot, LessonPlanPhaseMappingDiagnostics? diagnostics)
    {
        if (snapshot is null || diagnostics is null) return;
        snapshot.ParsedLessonPlanPhaseCount = diagnostics.ParsedPhaseCount;
        snapshot.MappedLessonPlanItemCount = diagnostics.MappedItemCount;
        snapshot.LessonPlanExpectedDurationMinutes = diagnostics.ExpectedDurationMinutes;
        snapshot.LessonPlanMappedDurationSum = diagnostics.MappedDurationSum;
        // Coverage minutes is filled from the same MappedDurationSum as the line above, so the two
        // fields always match.
        snapshot.LessonPlanDurationCoverageMinutes = diagnostics.MappedDurationSum;
        snapshot.LessonPlanDurationCoverageRatio = diagnostics.DurationCoverageRatio;
        snapshot.LessonPlanIncompleteWarning = diagnostics.IncompleteWarning;
        snapshot.LessonPlanPhaseMappingWarning = diagnostics.PhaseMappingWarning;
    }


    /// <summary>
    /// Returns the warning text it stores. The text is empty when the plan is within limits or when
    /// nothing was evaluated.
    /// </summary>
    public static string ApplyLessonPlanVerbosityDiagnostics(this AiDebugSnapshot? snapshot, AiStructuredLessonPlanOutput? output)
    {
        if (snapshot is null || output is null) return string.Empty;

        // Phase text joins the non-blank phase fields with spaces. Phases whose text is entirely
        // blank are dropped here, so they do not lower the per-phase average.
        var phaseTexts = output.Phases
            .Select(CollectPhaseText)
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .ToList();
        // Missing top-level fields become empty strings, which CountWords scores as zero.
        var allTexts = new List<string>
        {
            output.Title ?? string.Empty,
            output.LessonGoal ?? string.Empty,
            output.Homework ?? string.Empty,
            output.TeacherNotes ?? string.Empty
        };
        allTexts.AddRange(phaseTexts);
        if (output.Warnings is not null) allTexts.AddRange(output.Warnings);

        var wordCount = allTexts.Sum(CountWords);
        // The average is taken over non-blank phases only, as a double, and zero phases give 0
        // instead of a division by zero. Example: phases of 90, 60 and 120 words average 90.
        var averagePhaseWords = phaseTexts.Count == 0 ? 0 : phaseTexts.Sum(CountWords) / (double)phaseTexts.Count;
        // The effective detail level is checked first, and the plain one is the fallback.
        var requested = ResolveLessonPlanDetailLevel(snapshot.LessonPlanDetailLevelEffective, snapshot.LessonPlanDetailLevel);
        // StructureOnly is flagged when total words exceed 600 or the average phase exceeds 80, so
        // 500 words spread over 5 phases of 100 words each is still flagged. Short is flagged only
        // above 900 words. Detailed is never flagged.
        var likelyTooLong = requested switch
        {
            Models.LessonPlanDetailLevel.StructureOnly => wordCount > 600 || averagePhaseWords > 80,
            Models.LessonPlanDetailLevel.Short => wordCount > 900,
            _ => false
        };

        // HasPhaseContent checks fewer fields than CollectPhaseText, so a phase holding only Notes
        // or Material adds words but does not count as a generated phase.
        snapshot.LessonPlanGeneratedPhaseCount = output.Phases.Count(HasPhaseContent);
        snapshot.LessonPlanApproxOutputWordCount = wordCount;
        snapshot.LessonPlanVerbosityLikelyTooLong = likelyTooLong;
        snapshot.LessonPlanVerbosityWarning = likelyTooLong ? "The lesson plan is longer than expected for the selected detail level." : string.Empty;
        return snapshot.LessonPlanVerbosityWarning;
    }

    /// <summary>
    /// rawFallbackCreated lets the caller turn the raw-fallback flag on even when the result did
    /// not set it.
    /// </summary>
    public static void ApplyOutputIngestion<T>(this AiDebugSnapshot? snapshot, AiOutputIngestionResult<T>? result, bool rawFallbackCreated = false)
    {
        if (snapshot is null || result is null) return;
        snapshot.OutputIngestionUsed = result.OutputIngestionUsed;
        snapshot.OutputIngestionSuccess = result.Success;
        snapshot.OutputIngestionFailureKind = result.OutputIngestionFailureKind ?? "";
        snapshot.OriginalOutputLength = result.OriginalOutputLength;
        snapshot.ExtractedJsonLength = result.ExtractedJsonLength;
        snapshot.RepairedJsonLength = result.RepairedJsonLength;
        // All repair actions are flattened into one "; "-separated string, while the list itself
        // is still scanned below for markers.
        snapshot.RepairActions = string.Join("; ", result.RepairActions);
        snapshot.InitialParseError = result.InitialParseError ?? "";
        snapshot.FinalParseError = result.FinalParseError ?? "";
        snapshot.RawFallbackCreated = rawFallbackCreated || result.RawFallbackCreated;
        snapshot.ParsedType = result.ParsedType;
        snapshot.ProviderTaskKind = result.ProviderTaskKind;
        snapshot.RepairAttemptOutputIngestionSuccess = result.RepairAttemptOutputIngestionSuccess;
        snapshot.JsonRepairCount = result.JsonRepairCount;
        // When either path created a raw fallback, the count is pinned to 1 instead of being taken
        // from the result.
        snapshot.RawFallbackCount = snapshot.RawFallbackCreated ? 1 : result.RawFallbackCount;
        snapshot.ParseFailureCount = result.ParseFailureCount;
        snapshot.OutputIngestionNoThrowBoundaryHit = result.OutputIngestionNoThrowBoundaryHit;
        snapshot.OutputIngestionExceptionCaughtType = result.OutputIngestionExceptionCaughtType;
        // Each flag from here on is true if its typed result field is set or if any repair action
        // contains the matching marker, ignoring case. This flag reuses the
        // MaterialDraftSchemaNormalizationFailed=true marker.
        snapshot.IngestionNormalizationFailed = result.IngestionNormalizationFailed || result.RepairActions.Any(action => action.Contains("MaterialDraftSchemaNormalizationFailed=true", StringComparison.OrdinalIgnoreCase));
        snapshot.MaterialDraftSchemaNormalizationFailed = result.MaterialDraftSchemaNormalizationFailed || result.RepairActions.Any(action => action.Contains("MaterialDraftSchemaNormalizationFailed=true", StringComparison.OrdinalIgnoreCase));
        snapshot.MaterialDraftSchemaNormalizationAttempted = result.MaterialDraftSchemaNormalizationAttempted || result.RepairActions.Any(action => action.Contains("MaterialDraftSchemaNormalizationAttempted=true", StringComparison.OrdinalIgnoreCase));
        snapshot.MaterialDraftSchemaNormalizationSucceeded = result.MaterialDraftSchemaNormalizationSucceeded || result.RepairActions.Any(action => action.Contains("MaterialDraftSchemaNormalizationSucceeded=true", StringComparison.OrdinalIgnoreCase));
        // The typed value wins when it is not blank. Otherwise the text after the "Name=" prefix
        // of the first matching repair action is used, or empty if no action matches.
        snapshot.MaterialDraftSchemaNormalizationExceptionType = string.IsNullOrWhiteSpace(result.MaterialDraftSchemaNormalizationExceptionType) ? ExtractActionValue(result, "MaterialDraftSchemaNormalizationExceptionType=") : result.MaterialDraftSchemaNormalizationExceptionType;
        snapshot.MaterialDraftSchemaNormalizationError = string.IsNullOrWhiteSpace(result.MaterialDraftSchemaNormalizationError) ? ExtractActionValue(result, "MaterialDraftSchemaNormalizationError=") : result.MaterialDraftSchemaNormalizationError;
        snapshot.MaterialDraftSchemaNormalizationReturnedOriginal = result.MaterialDraftSchemaNormalizationReturnedOriginal || result.RepairActions.Any(action => action.Contains("MaterialDraftSchemaNormalizationReturnedOriginal=true", StringComparison.OrdinalIgnoreCase));
        // A typed length of 0 is treated as unset, so the marker is parsed instead, and an absent
        // or non-numeric marker yields 0. Example:
        // "MaterialDraftSchemaNormalizationInputLength=1840" gives 1840.
        snapshot.MaterialDraftSchemaNormalizationInputLength = result.MaterialDraftSchemaNormalizationInputLength != 0 ? result.MaterialDraftSchemaNormalizationInputLength : ExtractActionIntValue(result, "MaterialDraftSchemaNormalizationInputLength=");
        snapshot.MaterialDraftSchemaNormalizationOutputLength = result.MaterialDraftSchemaNormalizationOutputLength != 0 ? result.MaterialDraftSchemaNormalizationOutputLength : ExtractActionIntValue(result, "MaterialDraftSchemaNormalizationOutputLength=");
        // These two markers are matched by name alone, without "=true", so any action that
        // mentions the name sets the flag.
        snapshot.RawNewlineInJsonStringDetected = result.RawNewlineInJsonStringDetected || result.RepairActions.Any(action => action.Contains("RawNewlineInJsonStringDetected", StringComparison.OrdinalIgnoreCase));
        snapshot.RawNewlineInJsonStringRepaired = result.RawNewlineInJsonStringRepaired || result.RepairActions.Any(action => action.Contains("RawNewlineInJsonStringRepaired", StringComparison.OrdinalIgnoreCase));
        // Reads the same ReturnedOriginal marker as
        // MaterialDraftSchemaNormalizationReturnedOriginal above, under another snapshot name.
        snapshot.NormalizeMaterialDraftSchemaReturnedOriginal = result.NormalizeMaterialDraftSchemaReturnedOriginal || result.RepairActions.Any(action => action.Contains("MaterialDraftSchemaNormalizationReturnedOriginal=true", StringComparison.OrdinalIgnoreCase));
        snapshot.RawControlCharactersInsideJsonStringDetected = result.RawControlCharactersInsideJsonStringDetected || result.RepairActions.Any(action => action.Contains("RawControlCharactersInsideJsonStringDetected=true", StringComparison.OrdinalIgnoreCase));
        snapshot.RawControlCharactersInsideJsonStringEscaped = result.RawControlCharactersInsideJsonStringEscaped || result.RepairActions.Any(action => action.Contains("RawControlCharactersInsideJsonStringEscaped=true", StringComparison.OrdinalIgnoreCase));
        snapshot.TrailingTextAfterJsonDetected = result.TrailingTextAfterJsonDetected || result.RepairActions.Any(action => action.Contains("TrailingTextAfterJsonDetected=true", StringComparison.OrdinalIgnoreCase));
        snapshot.TrailingTextAfterJsonTrimmed = result.TrailingTextAfterJsonTrimmed || result.RepairActions.Any(action => action.Contains("TrailingTextAfterJsonTrimmed=true", StringComparison.OrdinalIgnoreCase));
        snapshot.InvalidTextAfterJsonValueDetected = result.InvalidTextAfterJsonValueDetected || result.RepairActions.Any(action => action.Contains("InvalidTextAfterJsonValueDetected=true", StringComparison.OrdinalIgnoreCase));
        snapshot.InvalidTextAfterJsonValueRepaired = result.InvalidTextAfterJsonValueRepaired || result.RepairActions.Any(action => action.Contains("InvalidTextAfterJsonValueRepaired=true", StringComparison.OrdinalIgnoreCase));
        snapshot.InvalidTextAfterJsonValueUnrepairable = result.InvalidTextAfterJsonValueUnrepairable || result.RepairActions.Any(action => action.Contains("InvalidTextAfterJsonValueUnrepairable=true", StringComparison.OrdinalIgnoreCase));
        snapshot.OutputIngestionOpenContainerDetected = result.OutputIngestionOpenContainerDetected;
        snapshot.OutputIngestionBalancedContainers = result.OutputIngestionBalancedContainers;
        // A repair counts as attempted when any action was logged or an initial parse error
        // exists. It counts as succeeded only if ingestion also succeeded, so a clean first-try
        // parse reports neither.
        snapshot.StructuredJsonRepairAttempted = result.RepairActions.Count > 0 || result.InitialParseError is not null;
        snapshot.StructuredJsonRepairSucceeded = result.Success && snapshot.StructuredJsonRepairAttempted;
    }

    /// <summary>
    /// Uses the first action that starts with the prefix, ignoring case, and returns everything
    /// after the prefix. No match gives an empty string. Example: prefix "Err=" on "Err=Timeout"
    /// returns "Timeout".
    /// </summary>
    private static string ExtractActionValue<T>(AiOutputIngestionResult<T> result, string prefix)
    {
        var action = result.RepairActions.FirstOrDefault(existing => existing.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return string.IsNullOrWhiteSpace(action) ? string.Empty : action[prefix.Length..];
    }

    private static int ExtractActionIntValue<T>(AiOutputIngestionResult<T> result, string prefix) =>
        int.TryParse(ExtractActionValue(result, prefix), out var value) ? value : 0;

    /// <summary>
    /// Scans the values in order and returns the first one that names a known level, ignoring case.
    /// Null or unknown values are skipped, and if nothing matches the result is Short. "Standard"
    /// and "Standard lesson plan" also map to Short.
    /// </summary>
    private static NorraVio.WinUI.Models.LessonPlanDetailLevel ResolveLessonPlanDetailLevel(params string?[] values)
    {
        foreach (var value in values)
        {
            if (string.Equals(value, "StructureOnly", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "Structure only", StringComparison.OrdinalIgnoreCase))
            {
                return NorraVio.WinUI.Models.LessonPlanDetailLevel.StructureOnly;
            }

            if (string.Equals(value, "Detailed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "Detailed Lesson Plan", StringComparison.OrdinalIgnoreCase))
            {
                return NorraVio.WinUI.Models.LessonPlanDetailLevel.Detailed;
            }

            if (string.Equals(value, "Short", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "Short Lesson Plan", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "Standard lesson plan", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "Standard", StringComparison.OrdinalIgnoreCase))
            {
                return NorraVio.WinUI.Models.LessonPlanDetailLevel.Short;
            }
        }

        return NorraVio.WinUI.Models.LessonPlanDetailLevel.Short;
    }

    /// <summary>
    /// Null or whitespace fields are left out so the joined text has no empty gaps, and an
    /// all-blank phase yields an empty string.
    /// </summary>
    private static string CollectPhaseText(AiStructuredLessonPhase phase) =>
        string.Join(" ", new[]
        {
            phase.PhaseType,
            phase.Title,
            phase.TeacherActivity,
            phase.StudentActivity,
            phase.Activity,
            phase.Material,
            phase.SocialForm,
            phase.SoldeRends,
            phase.Notes
        }.Where(value => !string.IsNullOrWhiteSpace(value)));

    private static bool HasPhaseContent(AiStructuredLessonPhase phase) =>
        !string.IsNullOrWhiteSpace(phase.PhaseType)
        || !string.IsNullOrWhiteSpace(phase.Title)
        || !string.IsNullOrWhiteSpace(phase.Activity)
        || !string.IsNullOrWhiteSpace(phase.TeacherActivity)
        || !string.IsNullOrWhiteSpace(phase.StudentActivity);

    /// <summary>
    /// A null separator array splits on whitespace and empty entries are removed, so "Warm  up now"
    /// counts as 3 words.
    /// </summary>
    private static int CountWords(string? value) =>
        string.IsNullOrWhiteSpace(value) ? 0 : value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
}
