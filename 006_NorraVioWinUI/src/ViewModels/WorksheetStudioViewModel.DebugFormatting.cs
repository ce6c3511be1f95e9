/*
 * Turns worksheet material descriptors, activity-intent matches and section settings into text for
 * the AI prompt and for debug views. Most helpers are static and work only on the lists they are
 * given, so they can run in any order. The instance methods depend on shared state:
 * ApplyAiDebugSnapshot stores the last AI result's snapshot in LastAiDebugSnapshot, and both
 * UpdateWorksheetPartialMaterialUsageDebugSnapshot and AppendLessonPlanMappingDebugText do nothing
 * useful until that snapshot is set. Partial-usage rows are rebuilt from WorksheetSections through
 * the material repositories and MaterialItemSelectionService, then flattened to text by
 * FormatPartialUsageDebugRow.
 */
using System.Text;
using System.Text.Json;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Materials;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Builds one bullet line per match, joined with Environment.NewLine. A missing match gets a
    /// line with no material title or id, only the reason and a note to add a warning.
    /// </summary>
    private static string FormatSuggestedActivityMatches(IReadOnlyList<MaterialActivityIntentMatch> matches)
    {
        if (matches.Count == 0)
        {
            return "";
        }

        return string.Join(
            Environment.NewLine,
            matches.Select(match => match.IsMissing
                ? $"- {match.RequestedDisplayName} -> no strong material found; {match.Reason}; add a warning if omitted."
                : $"- {match.RequestedDisplayName} -> \"{match.MaterialTitle}\" ({match.MaterialId}) because {match.Reason}."));
    }

    private static string FormatDetectedMaterialKinds(IReadOnlyList<WorksheetMaterialContextDescriptor> descriptors)
    {
        // Distinct with OrdinalIgnoreCase keeps the first spelling it sees, so "Worksheet",
        // "worksheet", "Quiz" becomes "Worksheet, Quiz"; blank kinds are dropped before that.
        var kinds = descriptors
            .Select(descriptor => descriptor.DetectedMaterialKind)
            .Where(kind => !string.IsNullOrWhiteSpace(kind))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return kinds.Count == 0 ? "" : string.Join(", ", kinds);
    }

    private static string FormatDescriptorConfidenceSummary(IReadOnlyList<WorksheetMaterialContextDescriptor> descriptors)
    {
        // Min, Max and Average throw on an empty sequence, so the guard must come first. With
        // confidences 70 and 75 the result is min=70, max=75, avg=72, because Math.Round rounds
        // the midpoint 72.5 to the even value.
        if (descriptors.Count == 0)
        {
            return "";
        }

        return $"min={descriptors.Min(descriptor => descriptor.DescriptorConfidence)}, max={descriptors.Max(descriptor => descriptor.DescriptorConfidence)}, avg={(int)Math.Round(descriptors.Average(descriptor => descriptor.DescriptorConfidence))}";
    }

    private static string FormatClassificationEvidence(IReadOnlyList<WorksheetMaterialContextDescriptor> descriptors)
    {
        // Only descriptors with a detected kind take part, and missing evidence becomes "unknown".
        // The whole "kind:evidence" string is deduplicated case-insensitively before Take(12), so
        // up to twelve distinct pairs appear. Unlike the sibling formatters, an empty result is
        // "none" rather than "".
        var evidence = descriptors
            .Where(descriptor => !string.IsNullOrWhiteSpace(descriptor.DetectedMaterialKind))
            .Select(descriptor => $"{descriptor.DetectedMaterialKind}:{FirstNonEmpty(descriptor.ClassificationPrimaryEvidence, "unknown")}")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToList();
        return evidence.Count == 0 ? "none" : string.Join("; ", evidence);
    }

    private static string FormatMatchedMaterialKinds(IReadOnlyList<MaterialActivityIntentMatch> matches, IReadOnlyList<WorksheetMaterialContextDescriptor> descriptors)
    {
        // Matches that are missing or have no material id are skipped. Each remaining match looks
        // up its descriptor by id, ignoring case and taking the first hit. When no descriptor has
        // that id, the kind shows as "Unknown", e.g. "Reading->Unknown".
        var kinds = matches
            .Where(match => !match.IsMissing && !string.IsNullOrWhiteSpace(match.MaterialId))
            .Select(match =>
            {
                var descriptor = descriptors.FirstOrDefault(candidate => string.Equals(candidate.MaterialId, match.MaterialId, StringComparison.OrdinalIgnoreCase));
                return $"{match.RequestedDisplayName}->{descriptor?.DetectedMaterialKind ?? "Unknown"}";
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return kinds.Count == 0 ? "" : string.Join("; ", kinds);
    }

    private static string FormatMissingRequestedMaterialKinds(IReadOnlyList<MaterialActivityIntentMatch> matches)
    {
        // Lists the requested names of missing matches only, dropping blank names and
        // case-insensitive duplicates.
        var missing = matches
            .Where(match => match.IsMissing)
            .Select(match => match.RequestedDisplayName)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return missing.Count == 0 ? "" : string.Join(", ", missing);
    }

    private static string FormatCandidateActivityIntentDebugRows(IReadOnlyList<WorksheetMaterialContextDescriptor> descriptors)
    {
        // Emits one pipe-separated row per descriptor; an empty list gives "".
        return string.Join(Environment.NewLine, descriptors.Select(descriptor =>
        {
            // The first intent in ActivityIntents is taken as primary, in whatever order the
            // descriptor holds them. It can be the "Unknown" intent even though that intent is
            // filtered out of likelyUses below.
            var primary = descriptor.ActivityIntents.FirstOrDefault();
            // likelyUses drops intents whose id is exactly "Unknown" (ordinal comparison) and
            // keeps at most six distinct display names.
            var likelyUses = string.Join(", ", descriptor.ActivityIntents
                .Where(intent => intent.IntentId != "Unknown")
                .Select(intent => intent.DisplayName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(6));
            return string.Join("|", new[]
            {
                EscapeDebugField(descriptor.MaterialId),
                EscapeDebugField(descriptor.Title),
                $"primary={EscapeDebugField(primary?.DisplayName ?? "")}",
                $"likelyUses={EscapeDebugField(likelyUses)}",
                $"confidence={primary?.Confidence ?? 0}",
                $"reason={EscapeDebugField(primary?.Reason ?? "")}"
            });
        }));
    }

    private static string FormatSuggestedActivityMatchDebugRows(IReadOnlyList<MaterialActivityIntentMatch> matches)
    {
        // Each field is escaped so a pipe inside a value cannot add a column. A null MaterialId
        // becomes "" before escaping.
        return string.Join(Environment.NewLine, matches.Select(match => string.Join("|", new[]
        {
            $"requested={EscapeDebugField(match.RequestedIntentId)}",
            $"display={EscapeDebugField(match.RequestedDisplayName)}",
            $"materialId={EscapeDebugField(match.MaterialId ?? "")}",
            $"materialTitle={EscapeDebugField(match.MaterialTitle)}",
            $"confidence={match.Confidence}",
            $"missing={match.IsMissing}",
            $"reason={EscapeDebugField(match.Reason)}"
        })));
    }

    /// <summary>
    /// Keeps a value inside a single pipe-delimited column on one line. Pipes become "/", CR and LF
    /// become spaces, and the ends are trimmed, so "A|B\r\nC" becomes "A/B  C". Null or
    /// whitespace-only input returns "".
    /// </summary>
    private static string EscapeDebugField(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        return value
            .Replace("|", "/", StringComparison.Ordinal)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Trim();
    }

    private static string ResolveMaterialSourceScope(NorraVio.Models.Material material)
    {
        // The checks run from narrowest to broadest scope, so a material with both a LessonId and
        // a ClassroomId reports "Lesson". Only a material with none of the three ids gets
        // "Workspace".
        if (!string.IsNullOrWhiteSpace(material.LessonId))
        {
            return "Lesson";
        }

        if (!string.IsNullOrWhiteSpace(material.SequenceId))
        {
            return "Sequence";
        }

        if (!string.IsNullOrWhiteSpace(material.ClassroomId))
        {
            return "Classroom";
        }

        return "Workspace";
    }

    private static int EstimatePromptTokens(string value)
    {
        // Estimates tokens as Length / 4 with integer division and a floor of 1. An empty string
        // gives 1, 10 characters give 2, and 4000 give 1000.
        return Math.Max(1, value.Length / 4);
    }

    /// <summary>
    /// Writes one indented block per material. The type falls back from StudioMaterialType to the
    /// MaterialType enum name and then to "Material", optional subject and target-group lines come
    /// from AppendLineIfPresent, and each preview is cut to 1000 characters by TruncateForPrompt.
    /// </summary>
    private string BuildAvailableMaterialsPrompt(IReadOnlyList<NorraVio.Models.Material> materials)
    {
        if (materials.Count == 0)
        {
            return "";
        }

        var builder = new StringBuilder();
        foreach (var material in materials)
        {
            builder.AppendLine($"- Title: {FirstNonEmpty(material.Title, "Untitled material")}");
            builder.AppendLine($"  Type: {FirstNonEmpty(material.StudioMaterialType, material.MaterialType.ToString(), "Material")}");
            AppendLineIfPresent(builder, "  Subject", material.SubjectText);
            AppendLineIfPresent(builder, "  Target group", material.TargetGroup);
            var preview = ResolveMaterialPreview(material);
            if (string.IsNullOrWhiteSpace(preview))
            {
                builder.AppendLine("  Preview: Metadata only or unavailable.");
                // Without a preview, the material still gets a line saying so; continue skips the
                // "Preview:" header so no empty body follows it.
                continue;
            }

            builder.AppendLine("  Preview:");
            builder.AppendLine(TruncateForPrompt(preview, 1000));
        }

        return builder.ToString();
    }

    private static string MapAiErrorMessage(AiTaskResult result)
    {
        return AiErrorMessageFormatter.Format(result);
    }

    private void ApplyAiDebugSnapshot(AiTaskResult result)
    {
        // The snapshot may be null. In that case the prompt preview is reset to "" rather than
        // left showing an earlier prompt.
        LastAiDebugSnapshot = result.DebugSnapshot;
        AiPromptPreviewText = result.DebugSnapshot?.PromptPreview ?? "";
    }

    private void UpdateWorksheetPartialMaterialUsageDebugSnapshot()
    {
        // Needs a snapshot from ApplyAiDebugSnapshot first. It replaces the whole section list
        // each call, and only sections that reference a material get a row.
        if (LastAiDebugSnapshot is null)
        {
            return;
        }

        LastAiDebugSnapshot.WorksheetPartialMaterialUsageSections = WorksheetSections
            .Where(section => !string.IsNullOrWhiteSpace(section.MaterialId))
            .Select(CreatePartialUsageDebugRow)
            .ToList();
    }

    private AiDebugWorksheetSectionPartialUsage CreatePartialUsageDebugRow(WorksheetSection section)
    {
        // Starts from the empty result, so a section whose material is not found, or that sets no
        // item limit or selection, still yields a complete row.
        var selectionResult = CreateEmptyPartialUsageResult();
        var resolvedMaterialTitle = "";
        var material = string.IsNullOrWhiteSpace(section.MaterialId)
            ? null
            : _materialRepository.GetById(section.MaterialId);
        if (material is not null)
        {
            resolvedMaterialTitle = FirstNonEmpty(material.Title, "Referenced material");
            // An ItemLimit of zero or less counts as no limit. Repository lookups and slicing
            // happen only when a positive limit or a non-blank selection exists.
            if ((section.ItemLimit is not null && section.ItemLimit.Value > 0) ||
                !string.IsNullOrWhiteSpace(section.ItemSelection))
            {
                var parts = _materialPartRepository.GetByMaterialId(material.Id).ToList();
                // Student text comes from the package builder, then the material summary, then its
                // raw content; solution text falls back to the section's own SolutionReference.
                var studentContent = FirstNonEmpty(
                    _materialPackageBuilder.ResolveStudentFacingContent(material, parts),
                    material.SummaryText,
                    material.ContentText);
                var solutionContent = FirstNonEmpty(
                    _materialPackageBuilder.ResolveSolutionContent(parts),
                    section.SolutionReference);
                selectionResult = MaterialItemSelectionService.ApplySelection(
                    studentContent,
                    solutionContent,
                    section.ItemLimit,
                    section.ItemSelection);
            }
        }

        var hasLocalOverride = !string.IsNullOrWhiteSpace(section.Content);
        // Local content counts as a copied excerpt only if it is not a short bridging instruction,
        // the section references a material, and the content looks generated. Such content is then
        // reported as ignored rather than as an override.
        var isCopiedExcerpt = hasLocalOverride &&
            !LooksLikeShortBridgingInstruction(section.Content!) &&
            !string.IsNullOrWhiteSpace(section.MaterialId) &&
            LooksLikeGeneratedLinkedMaterialContent(section);
        // Same selection test as above, repeated here because the render-source choice needs it
        // even when the material was not found.
        var selectionRequested = (section.ItemLimit is not null && section.ItemLimit.Value > 0) ||
            !string.IsNullOrWhiteSpace(section.ItemSelection);
        return new AiDebugWorksheetSectionPartialUsage
        {
            SectionId = section.Id,
            Title = section.Title,
            MaterialId = section.MaterialId,
            MaterialTitleResolved = resolvedMaterialTitle,
            HasLocalContentOverride = hasLocalOverride && !isCopiedExcerpt,
            LocalContentIgnoredBecauseCopiedExcerpt = isCopiedExcerpt,
            ItemLimit = section.ItemLimit,
            ItemSelection = section.ItemSelection,
            ResolvedSelectedItemCount = selectionResult.SelectedItemCount,
            StudentItemsDetected = selectionResult.StudentItemsDetected,
            StudentItemsSelected = selectionResult.StudentItemsSelected,
            StudentPlaceholderItemsDropped = selectionResult.StudentPlaceholderItemsDropped,
            StudentSlicingApplied = selectionResult.StudentSlicingApplied && (!hasLocalOverride || isCopiedExcerpt),
            SolutionItemsDetected = selectionResult.SolutionItemsDetected,
            SolutionItemsSelected = selectionResult.SolutionItemsSelected,
            CountMismatch = selectionResult.CountMismatch,
            SolutionSubsetApplied = selectionResult.SolutionSubsetApplied,
            SolutionSlicingApplied = selectionResult.SolutionSlicingApplied,
            RenderedStudentSource = (isCopiedExcerpt || !hasLocalOverride)
                ? (selectionRequested ? "ReferencedMaterialSliced" : "FullMaterialFallback")
                : "LocalOverride",
            RenderedSolutionSource = string.IsNullOrWhiteSpace(section.SolutionReferenceId) && string.IsNullOrWhiteSpace(section.SolutionReference)
                ? "None"
                : (selectionRequested ? "ReferencedSolutionSliced" : "FullSolutionFallback"),
            Warnings = string.Join("; ", BuildPartialUsageWarnings(section, selectionResult))
        };
    }

    /// <summary>
    /// Default result used when no selection runs, so CreatePartialUsageDebugRow can read the same
    /// properties in every case.
    /// </summary>
    private static MaterialItemSelectionResult CreateEmptyPartialUsageResult()
    {
        return new MaterialItemSelectionResult("", "", 0, false, false, Array.Empty<string>());
    }

    /// <summary>
    /// Yields warnings lazily in this order: a local-content note, the no-items note, then the
    /// selection service's own warnings. string.Join consumes the sequence once.
    /// </summary>
    private static IEnumerable<string> BuildPartialUsageWarnings(WorksheetSection section, MaterialItemSelectionResult result)
    {
        if (!string.IsNullOrWhiteSpace(section.Content) &&
            ((section.ItemLimit is not null && section.ItemLimit.Value > 0) || !string.IsNullOrWhiteSpace(section.ItemSelection)))
        {
            // The bridging check runs before the generated-content check, so content that passes
            // both is described as section instructions.
            if (LooksLikeShortBridgingInstruction(section.Content!))
            {
                yield return "Short local content is treated as section instructions; referenced student content remains authoritative.";
            }
            else if (LooksLikeGeneratedLinkedMaterialContent(section))
            {
                yield return "Local copied content ignored; referenced student content remains authoritative.";
            }
            else
            {
                yield return "Manual local content override may be used instead of referenced student slicing.";
            }
        }

        // Fires when a slice was requested but no numbered student items were detected, so the
        // requested limit or selection had nothing to act on.
        if (result.StudentItemsDetected == 0 &&
            ((section.ItemLimit is not null && section.ItemLimit.Value > 0) ||
             !string.IsNullOrWhiteSpace(section.ItemSelection)))
        {
            yield return "No numbered student items detected.";
        }

        foreach (var warning in result.Warnings)
        {
            yield return warning;
        }
    }

    private static bool LooksLikeGeneratedLinkedMaterialContent(WorksheetSection section)
    {
        // Content is treated as generated if it contains either marker phrase (ignoring case) or
        // ends with "...". Failing those, it still counts when a selection is requested and the
        // content itself contains detectable numbered items. Blank content never counts.
        if (string.IsNullOrWhiteSpace(section.Content))
        {
            return false;
        }

        var contentTrimmed = section.Content.Trim();
        if (contentTrimmed.Contains("Based on material reference:", StringComparison.OrdinalIgnoreCase) ||
            contentTrimmed.Contains("Draft task placeholder:", StringComparison.OrdinalIgnoreCase) ||
            contentTrimmed.EndsWith("...", StringComparison.Ordinal))
        {
            return true;
        }

        return ((section.ItemLimit is not null && section.ItemLimit.Value > 0) ||
            !string.IsNullOrWhiteSpace(section.ItemSelection)) &&
            MaterialItemSelectionService.CountDetectedItems(section.Content) > 0;
    }

    private static string FormatPartialUsageDebugRow(AiDebugWorksheetSectionPartialUsage row)
    {
        // Flattens a row into one line. Booleans print as yes or no, and empty text or a null
        // ItemLimit prints as "none", so every key always has a value.
        return $"Section partial usage: Title='{FirstNonEmpty(row.Title, "Untitled section")}', " +
            $"MaterialId={FirstNonEmpty(row.MaterialId, "none")}, " +
            $"MaterialTitleResolved={FirstNonEmpty(row.MaterialTitleResolved, "none")}, " +
            $"HasLocalContentOverride={(row.HasLocalContentOverride ? "yes" : "no")}, " +
            $"LocalContentIgnoredBecauseCopiedExcerpt={(row.LocalContentIgnoredBecauseCopiedExcerpt ? "yes" : "no")}, " +
            $"ItemLimit={row.ItemLimit?.ToString() ?? "none"}, " +
            $"ItemSelection={FirstNonEmpty(row.ItemSelection, "none")}, " +
            $"StudentItemsDetected={row.StudentItemsDetected}, " +
            $"StudentItemsSelected={row.StudentItemsSelected}, " +
            $"StudentPlaceholderItemsDropped={row.StudentPlaceholderItemsDropped}, " +
            $"StudentSlicingApplied={(row.StudentSlicingApplied ? "yes" : "no")}, " +
            $"SolutionItemsDetected={row.SolutionItemsDetected}, " +
            $"SolutionItemsSelected={row.SolutionItemsSelected}, " +
            $"CountMismatch={(row.CountMismatch ? "yes" : "no")}, " +
            $"SolutionSlicingApplied={(row.SolutionSlicingApplied ? "yes" : "no")}, " +
            $"RenderedStudentSource={FirstNonEmpty(row.RenderedStudentSource, "none")}, " +
            $"RenderedSolutionSource={FirstNonEmpty(row.RenderedSolutionSource, "none")}, " +
            $"Warnings={FirstNonEmpty(row.Warnings, "none")}";
    }

    private string AppendLessonPlanMappingDebugText(string parseText)
    {
        // Only the two lesson-plan draft task kinds get extra lines; for any other kind, or with
        // no snapshot, parseText is returned unchanged.
        if (LastAiDebugSnapshot is null ||
            LastAiDebugSnapshot.TaskKind is not (AiTaskKind.LessonPlanFromMaterialDraft or AiTaskKind.LessonPlanFromScratchDraft))
        {
            return parseText;
        }

        var lines = new List<string>
        {
            parseText,
            "LessonPlanDetailLevel: " + LastAiDebugSnapshot.LessonPlanDetailLevel,
            $"LessonPlanVerbosityPromptBlockIncluded: {LastAiDebugSnapshot.LessonPlanVerbosityPromptBlockIncluded}",
            "LessonPlanExpectedStyle: " + LastAiDebugSnapshot.LessonPlanExpectedStyle,
            "LessonPlanTargetOutputTokensRange: " + LastAiDebugSnapshot.LessonPlanTargetOutputTokensRange,
            $"WorksheetCreateLessonPlanFlyInUsed: {LastAiDebugSnapshot.WorksheetCreateLessonPlanFlyInUsed}",
            "SelectedLessonPlanDetailLevel: " + LastAiDebugSnapshot.SelectedLessonPlanDetailLevel,
            "LessonPlanDetailLevelEffective: " + LastAiDebugSnapshot.LessonPlanDetailLevelEffective,
            "LessonPlanDetailLevelSource: " + LastAiDebugSnapshot.LessonPlanDetailLevelSource,
            $"ParsedLessonPlanPhaseCount: {LastAiDebugSnapshot.ParsedLessonPlanPhaseCount}",
            $"LessonPlanGeneratedPhaseCount: {LastAiDebugSnapshot.LessonPlanGeneratedPhaseCount}",
            $"MappedLessonPlanItemCount: {LastAiDebugSnapshot.MappedLessonPlanItemCount}",
            $"LessonPlanApproxOutputWordCount: {LastAiDebugSnapshot.LessonPlanApproxOutputWordCount}",
            $"LessonPlanExpectedDurationMinutes: {LastAiDebugSnapshot.LessonPlanExpectedDurationMinutes}",
            $"LessonPlanMappedDurationSum: {LastAiDebugSnapshot.LessonPlanMappedDurationSum}",
            $"LessonPlanDurationCoverageMinutes: {LastAiDebugSnapshot.LessonPlanDurationCoverageMinutes}",
            $"LessonPlanDurationCoverageRatio: {LastAiDebugSnapshot.LessonPlanDurationCoverageRatio:0.00}",
            $"LessonPlanIncompleteWarning: {LastAiDebugSnapshot.LessonPlanIncompleteWarning}",
            $"LessonPlanVerbosityLikelyTooLong: {LastAiDebugSnapshot.LessonPlanVerbosityLikelyTooLong}"
        };

        // The two warning lines are added only when non-blank, so the line count varies between 20
        // and 22.
        if (!string.IsNullOrWhiteSpace(LastAiDebugSnapshot.LessonPlanPhaseMappingWarning))
        {
            lines.Add("LessonPlanPhaseMappingWarning: " + LastAiDebugSnapshot.LessonPlanPhaseMappingWarning);
        }

        if (!string.IsNullOrWhiteSpace(LastAiDebugSnapshot.LessonPlanVerbosityWarning))
        {
            lines.Add("LessonPlanVerbosityWarning: " + LastAiDebugSnapshot.LessonPlanVerbosityWarning);
        }

        return string.Join(Environment.NewLine, lines);
    }

    private static string FormatActivityMatchDebugRow(AiDebugWorksheetActivityMatch row)
    {
        // The requested side falls back from display name to intent id, and the material side
        // falls back from title to id. A missing row shows only its reason.
        if (!row.Missing)
        {
            return $"{FirstNonEmpty(row.RequestedDisplayName, row.RequestedIntent)} -> {FirstNonEmpty(row.MaterialTitle, row.MaterialId)} (confidence {row.Confidence}; {row.Reason})";
        }

        return $"{FirstNonEmpty(row.RequestedDisplayName, row.RequestedIntent)} -> missing ({row.Reason})";
    }
}
