/*
 * Declares small helpers for the material view model: command callbacks that re-run LoadAsync, a
 * text formatter for crossword entries, and immutable records for generation attempts, speaker
 * candidates and pipeline results.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Materials;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
    /// <summary>
    /// Each of the three pairs forwards to LoadAsync, and its guard returns false while IsLoading
    /// is true.
    /// </summary>
    private async void LoadAsync_1() => await LoadAsync();
    private bool CanLoadAsync_1() => !IsLoading;
    private async void LoadAsync_2() => await LoadAsync();
    private bool CanLoadAsync_2() => !IsLoading;
    private async void LoadAsync_3() => await LoadAsync();
    private bool CanLoadAsync_3() => !IsLoading;

    /// <summary>
    /// Pairs an attempt number with the token source that can cancel that attempt.
    /// </summary>
    private sealed record MaterialGenerationAttempt(long Id, CancellationTokenSource Cancellation);

    /// <summary>
    /// Converts zero-based grid coordinates to one-based; for example, entry 3 at row 0, column 4
    /// going across gives "3 (1,5 →)".
    /// </summary>
    internal static string CrosswordEntryDropdownDisplay(CrosswordEntry entry)
        => $"{entry.Number} ({entry.StartRow + 1},{entry.StartColumn + 1} {(entry.Direction == CrosswordDirection.Across ? "→" : "↓")})";

    /// <summary>
    /// Holds one speaker and utterance guess, with its source line, confidence and whether the
    /// speaker is generic or inferred.
    /// </summary>
    private sealed record WhoSaysWhatFallbackCandidate(
        int ItemNumber,
        string SpeakerLabel,
        string Utterance,
        int SourceLineIndex,
        double Confidence,
        bool IsGenericSpeaker,
        bool IsInferredSpeaker);

    /// <summary>
    /// Bundles the output, status and parse error with separate attempted and succeeded flags for
    /// content repair and JSON repair.
    /// </summary>
    private sealed record GapFillPlanPipelineResult(
        AiStructuredMaterialOutput Output,
        string StatusText,
        string? ParseError,
        AiOutputQualityGuardrailResult? ValidationForFallback,
        AiTaskResult? DebugResult,
        bool RepairAttempted,
        bool RepairSucceeded,
        bool JsonRepairAttempted,
        bool JsonRepairSucceeded,
        bool WarningOnlyFallback);

    private sealed partial record FillInTheGapStructuredDraftPipelineResult(
        AiStructuredMaterialOutput Output,
        string StatusText,
        string? ParseError,
        FillInTheGapStructuredDraftRenderResult? RenderResult,
        AiTaskResult? DebugResult,
        bool RepairAttempted,
        bool RepairSucceeded,
        bool JsonRepairAttempted,
        bool JsonRepairSucceeded);
}
