/*
 * Classifies context items into source roles and requirement levels, and builds a source usage
 * plan from a context bundle. It later traces generated worksheet sections back to plan sources by
 * keyword matching. The RelevantConcepts that CreatePlan extracts are what DeriveUsage searches
 * for in section text. FindUnusedRequiredSources reads DeriveUsage's results to name required
 * sources that no section matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NorraVio.Models;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public static class ContextSemanticClassifier
{
    /// <summary>
    /// Workspace and Lesson items are direct sources, Sequence items form an excerpt corpus, and
    /// every other scope is background.
    /// </summary>
    public static ContextSemanticRole Classify(ContextScopeKind scope) => scope switch
    {
        ContextScopeKind.Workspace or ContextScopeKind.Lesson => ContextSemanticRole.DirectSource,
        ContextScopeKind.Sequence => ContextSemanticRole.ExcerptCorpus,
        _ => ContextSemanticRole.BackgroundOrientation
    };

    /// <summary>
    /// Only a direct source set to ForceInclude becomes Required; other direct sources and all
    /// Sequence items are Relevant.
    /// </summary>
    public static SourceRequirementLevel GetRequirement(ContextItem item) => Classify(item.ScopeKind) switch
    {
        ContextSemanticRole.DirectSource => item.UseMode == ContextUseMode.ForceInclude
            ? SourceRequirementLevel.Required
            : SourceRequirementLevel.Relevant,
        ContextSemanticRole.ExcerptCorpus => SourceRequirementLevel.Relevant,
        _ => SourceRequirementLevel.Background
    };
}

public sealed class SourceUsagePlanningService
{
    public SourceUsagePlan CreatePlan(
        IEnumerable<ContextBundleItem> bundleItems,
        IReadOnlyDictionary<string, ContextItem> visibleItems)
    {
        var plan = new SourceUsagePlan();
        // Each bundle item not marked NotIncluded yields exactly one plan entry.
        foreach (var item in bundleItems.Where(item => item.InclusionDecision != ContextInclusionDecision.NotIncluded))
        {
            // When the id is not among the visible items, visible is null and the bundle item's
            // own scope and requirement level are used.
            visibleItems.TryGetValue(item.ContextItemId, out var visible);
            var scope = visible?.ScopeKind ?? item.ScopeKind;
            // A Workspace scope is refined from the item's Area by case-insensitive enum name, so
            // an Area of "sequence" becomes Sequence.
            if (scope == ContextScopeKind.Workspace && !string.IsNullOrWhiteSpace(item.Area))
            {
                scope = InferScope(item.Area);
            }
            // The requirement is computed from the visible item's own scope, not from the scope
            // refined from Area above.
            var requirement = visible is null ? item.RequirementLevel : ContextSemanticClassifier.GetRequirement(visible);
            plan.Sources.Add(new SourceUsagePlanItem
            {
                SourceId = item.ContextItemId,
                SourceTitle = item.DisplayName,
                Scope = scope,
                RequirementLevel = requirement,
                RelevantConcepts = ExtractKeywords(FirstNonEmpty(item.Preview, item.FullSourceText)).Take(8).ToList(),
                IntendedExerciseTypes = requirement == SourceRequirementLevel.Background
                    ? []
                    : ["Comprehension", "Application", "Analysis"],
                SelectedSegmentIds = item.SelectedSegmentIds.ToList(),
                IncludeInRenderedWorksheet = false
            });
        }
        return plan;
    }

    public IReadOnlyList<string> FindUnusedRequiredSources(SourceUsagePlan plan, IEnumerable<SourceUsageResult> results)
    {
        // A source counts as used only when at least one task references it, with ids compared
        // case-insensitively.
        var used = results.Where(result => result.UsedInTaskIds.Count > 0).Select(result => result.SourceId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return plan.Sources
            .Where(item => item.RequirementLevel == SourceRequirementLevel.Required && !used.Contains(item.SourceId))
            .Select(item => item.SourceTitle)
            .ToList();
    }

    // Local lexical attribution prevents provider output from inventing traceability.
    public IReadOnlyList<SourceUsageResult> DeriveUsage(SourceUsagePlan plan, IReadOnlyList<WorksheetSection> sections) =>
        plan.Sources.Select(source =>
        {
            var terms = source.RelevantConcepts.Where(term => term.Length > 3).ToList();
            // Matching is case-insensitive substring containment, so "cell" also matches "cells";
            // a source with no concepts matches no section.
            var matchedSectionIds = sections
                .Where(section => terms.Any(term => string.Join(" ", section.Title, section.Instructions, section.Content).Contains(term, StringComparison.OrdinalIgnoreCase)))
                .Select(section => section.Id)
                .ToList();
            return new SourceUsageResult
            {
                SourceId = source.SourceId,
                UsedInTaskIds = matchedSectionIds,
                UsageSummary = matchedSectionIds.Count == 0
                    ? "No generated task could be traced to this source."
                    : $"Used by {matchedSectionIds.Count} generated task(s)."
            };
        }).ToList();

    private static ContextScopeKind InferScope(string area) =>
        Enum.TryParse<ContextScopeKind>(area, true, out var scope) ? scope : ContextScopeKind.Workspace;

    private static IEnumerable<string> ExtractKeywords(string text) =>
        Regex.Matches(text ?? "", @"[\p{L}\p{N}]{4,}").Select(match => match.Value.ToLowerInvariant()).Distinct();

    /// <summary>
    /// Returns the first value that is not blank, or an empty string when all are blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
}
