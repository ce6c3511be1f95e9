/*
 * Splits context items into those allowed into a prompt and those left out, and records the counts
 * as debug parameters. FilterContextItems walks the items once and tests for paused before
 * ignored, so an item that is both is counted only as paused. IsPromptEligible applies the same
 * two checks to a single item. WriteDebugParameters copies a filter result into a string
 * dictionary and overwrites any existing keys.
 */
using System.Globalization;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public static class ContextPromptCandidateFilter
{
    public static ContextPromptCandidateFilterResult FilterContextItems(
        IEnumerable<ContextItem> items,
        string taskKind)
    {
        var beforeCount = 0;
        var ignoredCount = 0;
        var pausedCount = 0;
        var excludedTitles = new List<string>();
        var included = new List<ContextItem>();

        // The sequence is enumerated only once, and a null sequence throws here.
        foreach (var item in items)
        {
            beforeCount++;

            if (IsPaused(item))
            {
                pausedCount++;
                excludedTitles.Add(item.DisplayName);
                continue;
            }

            if (IsIgnored(item))
            {
                ignoredCount++;
                excludedTitles.Add(item.DisplayName);
                continue;
            }

            included.Add(item);
        }

        // Applied is always true in this result, and AfterCount equals the number of included
        // items.
        return new ContextPromptCandidateFilterResult(
            included,
            true,
            beforeCount,
            included.Count,
            ignoredCount,
            pausedCount,
            excludedTitles,
            taskKind);
    }

    public static bool IsPromptEligible(ContextItem? item)
    {
        // A missing item is treated as eligible rather than excluded.
        if (item is null) return true;
        return !IsPaused(item) && !IsIgnored(item);
    }

    public static bool IsIgnored(ContextItem item)
    {
        return item.UseMode == ContextUseMode.ForceExclude;
    }

    public static bool IsPaused(ContextItem item)
    {
        return item.AvailabilityState == ContextAvailabilityState.Paused;
    }

    public static void WriteDebugParameters(
        IDictionary<string, string> parameters,
        ContextPromptCandidateFilterResult result,
        string stateResolutionSource)
    {
        // bool.ToString gives "True" or "False", unlike the lowercase literal written for the
        // final gate below.
        parameters["PromptCandidateFilterApplied"] = result.Applied.ToString();
        parameters["PromptCandidatesBeforeStateFilter"] = result.BeforeCount.ToString(CultureInfo.InvariantCulture);
        parameters["PromptCandidatesAfterStateFilter"] = result.AfterCount.ToString(CultureInfo.InvariantCulture);
        parameters["PromptCandidatesExcludedIgnoredCount"] = result.ExcludedIgnoredCount.ToString(CultureInfo.InvariantCulture);
        parameters["PromptCandidatesExcludedPausedCount"] = result.ExcludedPausedCount.ToString(CultureInfo.InvariantCulture);
        // Titles are de-duplicated case-insensitively and joined by "; ". For example, items
        // titled "Notes" and "notes" give one entry, while the counts above still include both.
        parameters["PromptExcludedMaterialTitles"] = string.Join("; ", result.ExcludedTitles.Distinct(StringComparer.OrdinalIgnoreCase));
        parameters["CandidateFilterAppliedToTaskKind"] = result.TaskKind;
        parameters["CandidateFilterAppliedAtFinalGate"] = "true";
        parameters["PauseScope"] = "Session";
        parameters["IgnoreScope"] = "TaskOrContext";
        parameters["ContextItemStateResolutionSource"] = stateResolutionSource;
    }
}

public sealed record ContextPromptCandidateFilterResult(
    IReadOnlyList<ContextItem> IncludedItems,
    bool Applied,
    int BeforeCount,
    int AfterCount,
    int ExcludedIgnoredCount,
    int ExcludedPausedCount,
    IReadOnlyList<string> ExcludedTitles,
    string TaskKind);
