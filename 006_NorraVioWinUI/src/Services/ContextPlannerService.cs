/*
 * Turns a set of context items into a ContextBundle for one task. Each item gets an inclusion
 * level (not included, metadata only, summary, extracted or full content), a token estimate, the
 * text to send and a reason. BuildBundle sorts the items, asks DecideInclusion for each decision
 * and then fills the per-item fields from helpers that classify role, area, status and source
 * authority. DecideInclusion applies its rules in a fixed order: readiness gates, then forced
 * inclusion, then rules by source kind, processing state and task kind. The estimates are summed
 * and checked against the budget, but no item is dropped; overruns only produce warnings.
 */
using System.Diagnostics;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Services;

public sealed class ContextPlannerService
{
    /// <summary>
    /// Used whenever the request's MaxTokenBudget is zero or negative.
    /// </summary>
    private const int DefaultMaterialDraftTokenBudget = 4000;
    /// <summary>
    /// Token-estimate cut-off above which forced or direct-source items drop from ExtractedContent
    /// to Summary. For example, a processed note estimated at 1500 tokens becomes Summary and one
    /// at 1000 stays ExtractedContent.
    /// </summary>
    private const int ExtractedContentTokenThreshold = 1200;
    /// <summary>
    /// Optional source of prompt-ready text. When it is set, GetPromptReadableText takes its text
    /// from here and never reaches the local extracted-text or transcript fallbacks.
    /// </summary>
    private readonly ITeacherSourceRepresentationResolver? _sourceRepresentations;

    /// <summary>
    /// Leaves the source-representation resolver null, so readable text is built from the item's
    /// own ExtractedText and TranscriptText.
    /// </summary>
    public ContextPlannerService()
    {
    }

    /// <summary>
    /// Supplies the resolver that GetPromptReadableText prefers for every item without selected
    /// prepared segments.
    /// </summary>
    public ContextPlannerService(ITeacherSourceRepresentationResolver sourceRepresentations)
    {
        _sourceRepresentations = sourceRepresentations;
    }

    /// <summary>
    /// Flattens the items of all rubrics into one sequence and plans them together. Rubric grouping
    /// does not affect ordering or decisions beyond each item's own RubricKey.
    /// </summary>
    public ContextBundle BuildBundle(ContextBundleRequest request, IEnumerable<ContextRubricViewModel> rubrics)
    {
        var items = rubrics.SelectMany(rubric => rubric.Items);
        return BuildBundle(request, items);
    }

    /// <summary>
    /// Every input item produces exactly one bundle entry, including excluded ones, so the UI can
    /// show why something was left out. Decisions are made per item and do not depend on the
    /// running total, so ordering only affects the order of the entries, not which items get in.
    /// </summary>
    public ContextBundle BuildBundle(ContextBundleRequest request, IEnumerable<ContextItem> items)
    {
        // A positive request budget wins. Otherwise the task's default applies.
        var budget = request.MaxTokenBudget > 0 ? request.MaxTokenBudget : GetDefaultTokenBudget(request.TaskKind);
        var bundle = new ContextBundle
        {
            MaxTokenBudget = budget
        };

        // Sort order: original source documents (workspace or direct-source rubric) first, then
        // notes, then other kinds, with teacher material last because false sorts before true in
        // ThenBy. Ties go oldest CreatedAt first.
        foreach (var item in items
                     .OrderByDescending(item => IsOriginalSource(item))
                     .ThenByDescending(IsTeacherNote)
                     .ThenBy(item => item.SourceKind == ContextSourceKind.TeacherMaterial)
                     .ThenBy(item => item.CreatedAt))
        {
            // The decision drives the token estimate, the content status, the preview text and the
            // source authority, so all of them stay consistent with each other.
            var decision = DecideInclusion(request, item);
            // Estimates come from fixed sizes per inclusion level, not from the text actually
            // chosen below.
            var estimatedTokens = EstimateTokens(item, decision.InclusionDecision);

            // PlannerInclusionDecision starts equal to InclusionDecision, which keeps a copy of
            // the planner's choice alongside the field that can later be changed.
            bundle.Items.Add(new ContextBundleItem
            {
                ContextItemId = item.Id,
                DisplayName = item.DisplayName,
                RubricKey = item.RubricKey,
                Area = GetArea(item),
                ContentStatus = GetContentStatus(item, decision.InclusionDecision),
                RoleHint = InferRoleHint(item),
                InclusionDecision = decision.InclusionDecision,
                PlannerInclusionDecision = decision.InclusionDecision,
                EstimatedTokens = estimatedTokens,
                Reason = decision.Reason,
                Preview = GetPreviewForDecision(item, decision.InclusionDecision),
                FullSourceText = item.ScopeKind == ContextScopeKind.Sequence && decision.InclusionDecision == ContextInclusionDecision.Summary
                    ? GetPreviewForDecision(item, decision.InclusionDecision)
                    : GetBestSourceTextForPrompt(item),
                PreparedSummary = item.ScopeKind == ContextScopeKind.Sequence &&
                                  item.SourceKind == ContextSourceKind.SourceDocument
                    ? GetPreviewForDecision(item, ContextInclusionDecision.Summary)
                    : item.Summary,
                SourceTextKind = ResolveSourceTextKind(item),
                SourceType = item.SourceKind.ToString(),
                OriginalAssetId = string.IsNullOrWhiteSpace(item.FilePath) ? null : item.Id,
                OriginalAssetPath = item.FilePath,
                IsInternalEvidence = true,
                MetadataJson = item.MetadataJson,
                IsAiGeneratedTranscript = item.IsAiGeneratedTranscript,
                RequiresTeacherReview = item.RequiresTeacherReview,
                ScopeKind = item.ScopeKind,
                SemanticRole = ContextSemanticClassifier.Classify(item.ScopeKind),
                RequirementLevel = ContextSemanticClassifier.GetRequirement(item),
                SourceAuthority = ResolveSourceAuthority(item, decision.InclusionDecision),
                SelectedSegmentIds = item.SelectedPreparedSegmentIds.ToList()
            });

            // Readiness is resolved again here for the actual task kind. A transcript still
            // awaiting review adds a warning but does not by itself exclude the item.
            if (ContextPromptReadinessResolver.Resolve(item, request.TaskKind).Reason == ContextPromptReadinessReason.TranscriptReviewRequired)
            {
                bundle.Warnings.Add($"{item.DisplayName}: AI-generated transcript requires teacher review.");
            }
            // Warns when a forced item had readable text but ended up only as a summary, for
            // example a forced processed text source estimated above 1200 tokens, or a sequence
            // source with no selected segments.
            if (item.UseMode == ContextUseMode.ForceInclude
                && HasExtractedText(item)
                && decision.InclusionDecision == ContextInclusionDecision.Summary)
            {
                bundle.Warnings.Add($"{item.DisplayName} was forced in, but only its preview is planned because it is large.");
            }
        }

        // Example: an ExtractedContent item estimated at 3000, a Summary item and a MetadataOnly
        // item add up to 3000 + 250 + 50 = 3300, which is within a 4000 budget.
        bundle.TotalEstimatedTokens = bundle.Items.Sum(item => item.EstimatedTokens);
        bundle.IsWithinBudget = bundle.TotalEstimatedTokens <= budget;
        if (!bundle.IsWithinBudget)
        {
            bundle.Warnings.Add($"Planned context is {bundle.TotalEstimatedTokens} tokens, above the {budget} token budget.");
        }

        // Continuing the example, 800 reserved prompt tokens give 3300 + 800 = 4100 > 4000, so
        // only this second warning is added.
        if (request.ReservedPromptTokens > 0 && bundle.TotalEstimatedTokens + request.ReservedPromptTokens > budget)
        {
            bundle.Warnings.Add("Planned context plus reserved prompt tokens may exceed the task budget.");
        }

        // Emits the transcript diagnostics after all entries exist, because they are counted from
        // the finished item list.
        WriteTranscriptContextDebug(bundle);
        return bundle;
    }

    /// <summary>
    /// Returns the first rule that matches. Order matters: readiness gates come before everything,
    /// so a paused or excluded item stays out even when forced. A source document with readable
    /// text is decided by the text-source rule before the forced-inclusion branch, so ForceInclude
    /// does not change its level.
    /// </summary>
    private ContextPlanningDecision DecideInclusion(ContextBundleRequest request, ContextItem item)
    {
        var promptReadiness = ContextPromptReadinessResolver.Resolve(item, request.TaskKind);
        // Paused, explicitly excluded and blocked student work all yield NotIncluded, each with
        // the resolver's own message as the reason.
        if (promptReadiness.Reason == ContextPromptReadinessReason.Paused)
        {
            return new ContextPlanningDecision(ContextInclusionDecision.NotIncluded, promptReadiness.Message);
        }
        if (promptReadiness.Reason == ContextPromptReadinessReason.ExplicitlyExcluded)
        {
            return new ContextPlanningDecision(ContextInclusionDecision.NotIncluded, promptReadiness.Message);
        }
        if (promptReadiness.Reason == ContextPromptReadinessReason.StudentWorkBlocked)
        {
            return new ContextPlanningDecision(ContextInclusionDecision.NotIncluded, promptReadiness.Message);
        }
        // A rejected transcript still leaves the item visible as metadata instead of removing it.
        if (promptReadiness.Reason == ContextPromptReadinessReason.TranscriptRejected)
        {
            return new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, promptReadiness.Message);
        }

        if (item.SourceKind == ContextSourceKind.SourceDocument
            && HasExtractedText(item))
        {
            return DecideProcessedTextSourceAutoRespect(item);
        }

        // Forced items are never NotIncluded from here on. The branch only chooses how much
        // content is included, from metadata up to full extracted text.
        if (item.UseMode == ContextUseMode.ForceInclude)
        {
            // A processed source document with a summary but no readable text can only contribute
            // metadata, even when forced.
            if (IsMetadataOnlyProcessedFile(item))
            {
                return new ContextPlanningDecision(
                    ContextInclusionDecision.MetadataOnly,
                    "Forced by user, but only metadata is available for this file type.");
            }

            // Forced teacher material is capped at Summary only when the request's explicit intent
            // is direct new material generation. The Auto intent mapping is not applied in this
            // check.
            if (item.SourceKind == ContextSourceKind.TeacherMaterial
                && request.TaskIntent == ContextTaskIntent.DirectNewMaterialGeneration)
            {
                return new ContextPlanningDecision(ContextInclusionDecision.Summary, "Included: teacher-forced context item.");
            }

            // A forced processed note stays in full up to 1200 estimated tokens and becomes a
            // summary above that.
            if (IsTeacherNote(item) && item.ProcessingState == ContextProcessingState.Processed)
            {
                if (item.TokenEstimate > ExtractedContentTokenThreshold)
                {
                    return new ContextPlanningDecision(
                        ContextInclusionDecision.Summary,
                        "NorraVio Note forced into this task as a summary to fit the token budget.");
                }

                return new ContextPlanningDecision(
                    ContextInclusionDecision.ExtractedContent,
                    "NorraVio Note forced into this task.");
            }

            // Forced items with readable text: workspace items always go in full regardless of
            // size. Others follow the same 1200-token cut-off as notes.
            if (HasExtractedText(item))
            {
                if (IsWorkspaceItem(item))
                {
                    return new ContextPlanningDecision(
                        ContextInclusionDecision.ExtractedContent,
                        "Workspace text source forced into this task in full.");
                }

                if (item.TokenEstimate > ExtractedContentTokenThreshold)
                {
                    return new ContextPlanningDecision(
                        ContextInclusionDecision.Summary,
                        "Processed text source forced into this task as a preview to fit the token budget.");
                }

                return new ContextPlanningDecision(
                    ContextInclusionDecision.ExtractedContent,
                    "Processed text source forced into this task.");
            }

            // Forced workspace items without readable text: the level follows processing state,
            // and only a processed item reaches Summary. Unprocessed, failed, processing and
            // unknown states fall back to metadata.
            if (IsWorkspaceItem(item))
            {
                return item.ProcessingState switch
                {
                    ContextProcessingState.Processed when HasExtractedText(item)
                        => new ContextPlanningDecision(ContextInclusionDecision.ExtractedContent, "Workspace item explicitly included in full as current source."),
                    ContextProcessingState.Processed
                        => new ContextPlanningDecision(ContextInclusionDecision.Summary, "Workspace item explicitly included as current source."),
                    ContextProcessingState.NotProcessed
                        => new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Forced by user, but file has not been processed yet."),
                    ContextProcessingState.Failed
                        => new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Workspace item explicitly included, but processing failed."),
                    ContextProcessingState.Processing
                        => new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Workspace item is currently processing."),
                    _ => new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Workspace item explicitly included.")
                };
            }

            // Any other forced item without readable text gets a summary only once processed.
            // Otherwise only its metadata is planned.
            return item.ProcessingState switch
            {
                ContextProcessingState.Processed
                    => new ContextPlanningDecision(ContextInclusionDecision.Summary, "Forced by user."),
                ContextProcessingState.NotProcessed
                    => new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Forced by user, but file has not been processed yet."),
                ContextProcessingState.Failed
                    => new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Forced by user, but processing failed."),
                ContextProcessingState.Processing
                    => new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Currently processing."),
                _ => new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Forced by user.")
            };
        }

        // Generated teacher material and worksheets are decided by task intent and selection,
        // before any processing-state or readable-text checks.
        if (item.SourceKind == ContextSourceKind.TeacherMaterial)
        {
            return DecideGeneratedMaterialAutoRespect(request, item);
        }

        if (item.SourceKind == ContextSourceKind.Worksheet)
        {
            return DecideWorksheetAutoRespect(request, item);
        }

        // Only processed notes get note-specific handling. Unprocessed notes continue to the
        // general state checks below.
        if (IsTeacherNote(item) && item.ProcessingState == ContextProcessingState.Processed)
        {
            return DecideProcessedTeacherNoteAutoRespect(item);
        }

        if (IsMetadataOnlyProcessedFile(item))
        {
            return new ContextPlanningDecision(
                ContextInclusionDecision.MetadataOnly,
                "File is registered as metadata-only context. Full extraction is not available yet.");
        }

        // Items of other source kinds that have readable text use the same rule as source
        // documents.
        if (HasExtractedText(item))
        {
            return DecideProcessedTextSourceAutoRespect(item);
        }

        if (IsWorkspaceItem(item))
        {
            return item.ProcessingState switch
            {
                ContextProcessingState.Processed when HasExtractedText(item)
                    => new ContextPlanningDecision(ContextInclusionDecision.ExtractedContent, "Workspace item included in full as current source."),
                ContextProcessingState.Processed
                    => new ContextPlanningDecision(ContextInclusionDecision.Summary, "Workspace item summary used as current source."),
                ContextProcessingState.NotProcessed
                    => new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "File is available as current source but has not been processed yet."),
                ContextProcessingState.Failed
                    => new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Workspace item is available but processing failed."),
                ContextProcessingState.Processing
                    => new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Workspace item is currently processing."),
                _ => new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Workspace item respected as current task material.")
            };
        }

        // The following state checks apply only to items with no readable text, so they can
        // contribute at most metadata.
        if (item.ProcessingState == ContextProcessingState.Processing)
        {
            return new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Currently processing.");
        }

        if (item.ProcessingState == ContextProcessingState.Failed)
        {
            return new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Processing failed.");
        }

        // Both branches return MetadataOnly. Direct-source rubrics only get a reason that names
        // them as the current source.
        if (item.ProcessingState == ContextProcessingState.NotProcessed)
        {
            return IsDirectSourceRubric(item)
                ? new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "File is available as current source but has not been processed yet.")
                : new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Available but not processed yet.");
        }

        // Task kinds are compared ignoring case, so "materialdraft" also selects the
        // material-draft rubric rules.
        if (IsTaskKind(request, "MaterialDraft"))
        {
            return DecideMaterialDraftAutoRespect(item);
        }

        if (IsTaskKind(request, "LessonPlanDraft"))
        {
            return DecideLessonPlanDraftAutoRespect(item);
        }

        // The fallback for any other task kind keeps the item as metadata.
        return new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Available for this task.");
    }

    /// <summary>
    /// Maps the normalized rubric key to a level for material drafts. Keys are exact after trim and
    /// lowercase, so "source" or "documents" fall to the metadata default here, unlike in the
    /// lesson-plan rules.
    /// </summary>
    private ContextPlanningDecision DecideMaterialDraftAutoRespect(ContextItem item)
    {
        return NormalizeRubricKey(item.RubricKey) switch
        {
            "sources" => new ContextPlanningDecision(ContextInclusionDecision.ExtractedContent, "Included: active original source context."),
            "models" => new ContextPlanningDecision(ContextInclusionDecision.Summary, "Included: model context summarized for material draft."),
            "lesson" when HasExtractedText(item) => new ContextPlanningDecision(ContextInclusionDecision.ExtractedContent, "Included: active lesson context in full for material draft."),
            "lesson" => new ContextPlanningDecision(ContextInclusionDecision.Summary, "Included: lesson context summarized for material draft."),
            "sequence" when HasExtractedText(item) => new ContextPlanningDecision(ContextInclusionDecision.ExtractedContent, "Included: active sequence context available for relevance filtering in material draft."),
            "sequence" => new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Included: sequence context kept light for material draft."),
            "classroom" => new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Included: classroom context kept as metadata by default."),
            _ => new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Available as supporting metadata.")
        };
    }

    /// <summary>
    /// Decides generated teacher material by resolved intent. Only a material matching the
    /// request's MaterialId (ignoring case) or one attached to a material, lesson, sequence or
    /// classroom scope can contribute content. Example: TaskKind "MaterialVariation" with Auto
    /// intent resolves to transformation, and an item "material-abc" against MaterialId "ABC" is
    /// included in full.
    /// </summary>
    private static ContextPlanningDecision DecideGeneratedMaterialAutoRespect(ContextBundleRequest request, ContextItem item)
    {
        var materialId = ResolveMaterialId(item);
        var intent = ResolveTaskIntent(request);

        if (intent == ContextTaskIntent.TransformationFromSelectedMaterial)
        {
            return !string.IsNullOrWhiteSpace(request.MaterialId)
                   && string.Equals(materialId, request.MaterialId, StringComparison.OrdinalIgnoreCase)
                ? new ContextPlanningDecision(ContextInclusionDecision.ExtractedContent, "Included: selected transformation source.")
                : new ContextPlanningDecision(ContextInclusionDecision.NotIncluded, "Excluded: unrelated generated material for selected-material transformation.");
        }

        if (intent == ContextTaskIntent.WorksheetAssembly)
        {
            // For worksheet assembly every generated material becomes a summary-level candidate,
            // whether or not it is selected.
            return new ContextPlanningDecision(ContextInclusionDecision.Summary, "Eligible worksheet candidate; Context Manager state unchanged.");
        }

        if (intent == ContextTaskIntent.LessonPlanning)
        {
            return new ContextPlanningDecision(ContextInclusionDecision.Summary, "Included: lesson planning can use generated materials as supporting context.");
        }

        if (intent == ContextTaskIntent.TeachingMaterialReview)
        {
            return !string.IsNullOrWhiteSpace(request.MaterialId)
                   && string.Equals(materialId, request.MaterialId, StringComparison.OrdinalIgnoreCase)
                ? new ContextPlanningDecision(ContextInclusionDecision.ExtractedContent, "Included: selected teaching material review source.")
                : new ContextPlanningDecision(ContextInclusionDecision.NotIncluded, "Excluded: not the selected teaching material review source.");
        }

        if (intent == ContextTaskIntent.DirectNewMaterialGeneration)
        {
            // Under direct generation, attachment to one of these four scopes is what grants
            // authority. An attached material without extracted text is still listed, as metadata
            // only.
            var scopeAuthority = item.ScopeKind is ContextScopeKind.Material or
                                 ContextScopeKind.Lesson or ContextScopeKind.Sequence or ContextScopeKind.Classroom;
            if (scopeAuthority)
            {
                return string.IsNullOrWhiteSpace(item.ExtractedText)
                    ? new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Excluded: explicitly attached material has no readable content.")
                    : new ContextPlanningDecision(ContextInclusionDecision.ExtractedContent, "Included: material explicitly attached to this context scope.");
            }

            return new ContextPlanningDecision(ContextInclusionDecision.NotIncluded, "Excluded: incidental lesson material has no generation authority until explicitly attached.");
        }

        // Reached for any other intent, including Auto. Every remaining path returns NotIncluded
        // and only the reason differs: the current material itself, the same output kind, or
        // simply unrelated.
        if (!string.IsNullOrWhiteSpace(request.MaterialId) && string.Equals(materialId, request.MaterialId, StringComparison.OrdinalIgnoreCase))
        {
            return new ContextPlanningDecision(ContextInclusionDecision.NotIncluded, "Current generated material is ignored to avoid recursive regeneration.");
        }

        var requestedKind = NormalizeMaterialKind(request.RequestedOutputKind);
        // The item's kind is read from the first non-blank of description, display name and rubric
        // key. Example: "Fill_in Gap" normalizes to "fill-in-gap", which contains both fill and
        // gap and so becomes "fill-in-the-gap".
        var itemKind = NormalizeMaterialKind(FirstNonEmpty(item.DescriptionLine1, item.DisplayName, item.RubricKey));
        if (!string.IsNullOrWhiteSpace(requestedKind) && !string.IsNullOrWhiteSpace(itemKind) && string.Equals(requestedKind, itemKind, StringComparison.OrdinalIgnoreCase))
        {
            return new ContextPlanningDecision(ContextInclusionDecision.NotIncluded, "Excluded: previously generated material of the same type is ignored by default.");
        }

        return new ContextPlanningDecision(ContextInclusionDecision.NotIncluded, "Excluded: generated material not relevant for direct new material generation.");
    }

    /// <summary>
    /// A worksheet counts as selected only when its ScopeId equals the request's WorksheetId,
    /// ignoring case. Only lesson planning and review include a selected worksheet, and only as a
    /// summary. Everything else excludes it.
    /// </summary>
    private static ContextPlanningDecision DecideWorksheetAutoRespect(ContextBundleRequest request, ContextItem item)
    {
        var intent = ResolveTaskIntent(request);
        var selected = !string.IsNullOrWhiteSpace(request.WorksheetId)
                       && string.Equals(item.ScopeId, request.WorksheetId, StringComparison.OrdinalIgnoreCase);

        if (intent == ContextTaskIntent.LessonPlanning && selected)
        {
            return new ContextPlanningDecision(ContextInclusionDecision.Summary, "Included: selected worksheet for lesson planning.");
        }

        if (intent == ContextTaskIntent.TeachingMaterialReview && selected)
        {
            return new ContextPlanningDecision(ContextInclusionDecision.Summary, "Included: selected worksheet for review.");
        }

        return new ContextPlanningDecision(ContextInclusionDecision.NotIncluded, "Excluded: worksheets are visible but not automatic context for ordinary material generation.");
    }

    /// <summary>
    /// Lesson-plan drafts take direct sources in full, summarize material, lesson and sequence
    /// context, and keep classroom and unknown rubrics as metadata.
    /// </summary>
    private static ContextPlanningDecision DecideLessonPlanDraftAutoRespect(ContextItem item)
    {
        return NormalizeRubricKey(item.RubricKey) switch
        {
            "sources" or "source" or "documents" => new ContextPlanningDecision(ContextInclusionDecision.ExtractedContent, "Relevant source for lesson plan draft."),
            "materials" or "material" => new ContextPlanningDecision(ContextInclusionDecision.Summary, "Material context summarized for lesson plan draft."),
            "lesson" => new ContextPlanningDecision(ContextInclusionDecision.Summary, "Lesson context summarized for lesson plan draft."),
            "sequence" => new ContextPlanningDecision(ContextInclusionDecision.Summary, "Sequence context summarized for lesson plan draft."),
            "classroom" => new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Classroom context kept as metadata by default."),
            _ => new ContextPlanningDecision(ContextInclusionDecision.MetadataOnly, "Available as supporting metadata.")
        };
    }

    /// <summary>
    /// Handles processed notes that were not forced. Workspace notes go in full at any size.
    /// Direct-source notes follow the 1200-token cut-off. Notes in any other rubric are summarized.
    /// </summary>
    private static ContextPlanningDecision DecideProcessedTeacherNoteAutoRespect(ContextItem item)
    {
        if (IsWorkspaceItem(item))
        {
            return new ContextPlanningDecision(
                ContextInclusionDecision.ExtractedContent,
                "Workspace NorraVio Note included in full for this task.");
        }

        if (IsDirectSourceRubric(item))
        {
            if (item.TokenEstimate > ExtractedContentTokenThreshold)
            {
                return new ContextPlanningDecision(
                    ContextInclusionDecision.Summary,
                    "NorraVio Note summarized for this task.");
            }

            return new ContextPlanningDecision(
                ContextInclusionDecision.ExtractedContent,
                "NorraVio Note used as current source.");
        }

        return new ContextPlanningDecision(
            ContextInclusionDecision.Summary,
            "NorraVio Note available as processed context.");
    }

    /// <summary>
    /// Handles items with readable text by scope. Lesson scope is always full. Sequence scope is
    /// full only when prepared segments are selected and is otherwise kept compact. Workspace and
    /// direct-source items are full, and the rest are summaries.
    /// </summary>
    private static ContextPlanningDecision DecideProcessedTextSourceAutoRespect(ContextItem item)
    {
        if (item.ScopeKind == ContextScopeKind.Lesson)
            return new ContextPlanningDecision(
                ContextInclusionDecision.ExtractedContent,
                "Lesson source included in full, subject to final context packing.");
        if (item.ScopeKind == ContextScopeKind.Sequence)
        {
            return item.SelectedPreparedSegmentIds.Count > 0
                ? new ContextPlanningDecision(
                    ContextInclusionDecision.ExtractedContent,
                    "Selected prepared Sequence excerpts hydrated after metadata ranking.")
                : new ContextPlanningDecision(
                    ContextInclusionDecision.Summary,
                    "Sequence corpus kept compact; relevant prepared excerpts are selected before full text hydration.");
        }

        if (IsWorkspaceItem(item))
        {
            return new ContextPlanningDecision(
                ContextInclusionDecision.ExtractedContent,
                "Workspace text source included in full for this task.");
        }

        if (IsWorkspaceItem(item) || IsDirectSourceRubric(item))
        {
            return new ContextPlanningDecision(
                ContextInclusionDecision.ExtractedContent,
                "Processed direct source text offered to final model-budget packing.");
        }

        return new ContextPlanningDecision(
            ContextInclusionDecision.Summary,
            "Processed text source available as supporting context.");
    }

    /// <summary>
    /// Fixed per-level estimates. Content levels use the item's own TokenEstimate when positive,
    /// with a fallback of 500 for extracted content and 1000 for full content. A zero or negative
    /// estimate therefore never produces a zero-token content entry.
    /// </summary>
    private static int EstimateTokens(ContextItem item, ContextInclusionDecision inclusionDecision)
    {
        return inclusionDecision switch
        {
            ContextInclusionDecision.NotIncluded => 0,
            ContextInclusionDecision.MetadataOnly => 50,
            ContextInclusionDecision.Summary => 250,
            ContextInclusionDecision.ExtractedContent => item.TokenEstimate > 0 ? item.TokenEstimate : 500,
            ContextInclusionDecision.FullContent => item.TokenEstimate > 0 ? item.TokenEstimate : 1000,
            _ => 0
        };
    }

    private static int GetDefaultTokenBudget(string taskKind)
    {
        return IsTaskKind(taskKind, "MaterialDraft")
            ? DefaultMaterialDraftTokenBudget
            : DefaultMaterialDraftTokenBudget;
    }

    /// <summary>
    /// Shorthand that compares the request's TaskKind ignoring case.
    /// </summary>
    private static bool IsTaskKind(ContextBundleRequest request, string taskKind)
    {
        return IsTaskKind(request.TaskKind, taskKind);
    }

    /// <summary>
    /// An explicit intent always wins. Auto is mapped from TaskKind: variation to transformation,
    /// worksheet draft or solution to assembly, lesson plan to planning, review to review, material
    /// draft to direct generation. Any other kind stays Auto.
    /// </summary>
    private static ContextTaskIntent ResolveTaskIntent(ContextBundleRequest request)
    {
        if (request.TaskIntent != ContextTaskIntent.Auto)
        {
            return request.TaskIntent;
        }

        if (IsTaskKind(request, "MaterialVariation"))
        {
            return ContextTaskIntent.TransformationFromSelectedMaterial;
        }

        if (IsTaskKind(request, "WorksheetDraft") || IsTaskKind(request, "WorksheetSolution"))
        {
            return ContextTaskIntent.WorksheetAssembly;
        }

        if (IsTaskKind(request, "LessonPlanDraft"))
        {
            return ContextTaskIntent.LessonPlanning;
        }

        if (IsTaskKind(request, "TeachingMaterialReview"))
        {
            return ContextTaskIntent.TeachingMaterialReview;
        }

        return IsTaskKind(request, "MaterialDraft")
            ? ContextTaskIntent.DirectNewMaterialGeneration
            : ContextTaskIntent.Auto;
    }

    private static bool IsTaskKind(string value, string taskKind)
    {
        return string.Equals(value, taskKind, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims and lowercases, so " Sources " and "sources" compare equal in the rubric switches.
    /// </summary>
    private static string NormalizeRubricKey(string rubricKey)
    {
        return rubricKey.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// An item counts as workspace either by scope or by a rubric key of "workspace".
    /// </summary>
    private static bool IsWorkspaceItem(ContextItem item)
    {
        return item.ScopeKind == ContextScopeKind.Workspace
               || string.Equals(NormalizeRubricKey(item.RubricKey), "workspace", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drives the first sort key in BuildBundle. Only source documents qualify, and only in
    /// workspace or direct-source rubrics.
    /// </summary>
    private static bool IsOriginalSource(ContextItem item)
    {
        return item.SourceKind == ContextSourceKind.SourceDocument
               && (IsWorkspaceItem(item) || IsDirectSourceRubric(item));
    }

    private static bool IsDirectSourceRubric(ContextItem item)
    {
        var rubric = NormalizeRubricKey(item.RubricKey);
        return rubric is "sources" or "source" or "documents";
    }

    private static bool IsTeacherNote(ContextItem item)
    {
        return item.SourceKind == ContextSourceKind.Note;
    }

    /// <summary>
    /// Readable means the full readiness and text resolution in GetPromptReadableText yields
    /// non-blank text, so this check can call the external resolver each time it runs.
    /// </summary>
    private bool HasExtractedText(ContextItem item)
    {
        return !string.IsNullOrWhiteSpace(GetPromptReadableText(item));
    }

    /// <summary>
    /// Resolves the text the prompt would see, trying sources in this order: readiness gate,
    /// selected prepared segments with raw ExtractedText, the injected resolver, deterministic
    /// document text plus any reviewed transcript, and finally the transcript alone. A null result
    /// means there is no usable text.
    /// </summary>
    private string? GetPromptReadableText(ContextItem item)
    {
        // The gate uses the fixed task kind "ContextPlanning", not the request's task kind.
        var readiness = ContextPromptReadinessResolver.Resolve(item, "ContextPlanning");
        if (!readiness.IsPromptReadable)
        {
            return null;
        }

        // With prepared segments selected, ExtractedText is returned as it is, without going to
        // the resolver.
        if (item.SelectedPreparedSegmentIds.Count > 0 &&
            !string.IsNullOrWhiteSpace(item.ExtractedText))
        {
            return item.ExtractedText;
        }

        if (_sourceRepresentations is not null)
        {
            // When a resolver exists its answer is final. A result that is not prompt-ready gives
            // null even if the item has its own ExtractedText or transcript.
            var resolved = _sourceRepresentations.ResolveForPrompt(item, 120000);
            return resolved.IsPromptReady ? resolved.Text : null;
        }

        if (!string.IsNullOrWhiteSpace(item.ExtractedText))
        {
            // A null deterministic text becomes an empty string, so a reviewed transcript can
            // still be appended to it.
            return AppendReviewedTranscript(
                item,
                ContextDocumentText.DeterministicText(item) ?? string.Empty);
        }

        if (string.IsNullOrWhiteSpace(item.TranscriptText))
        {
            return null;
        }

        // Transcript-only items: reviewed transcripts are labelled as reviewed, rejected ones
        // yield nothing, and AI or review-pending ones are labelled as needing review. Other
        // transcripts pass through without a label.
        var transcript = ContextTranscriptReviewMetadata.NormalizeTranscriptForPrompt(item.TranscriptText);
        if (IsTeacherReviewedTranscript(item))
        {
            return "Teacher-reviewed transcript from image:" + Environment.NewLine + transcript;
        }

        if (ContextTranscriptReviewMetadata.IsRejected(item.MetadataJson))
        {
            return null;
        }

        return item.IsAiGeneratedTranscript || item.RequiresTeacherReview
            ? "AI-generated image transcript - teacher review required:" + Environment.NewLine + transcript
            : transcript;
    }

    /// <summary>
    /// Labels which text the entry is based on. A reviewed transcript takes precedence over
    /// extracted text, and teacher material's extracted text is called MaterialText.
    /// </summary>
    private static string ResolveSourceTextKind(ContextItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.TranscriptText) && IsTeacherReviewedTranscript(item))
        {
            return "TeacherReviewedTranscript";
        }

        if (!string.IsNullOrWhiteSpace(item.ExtractedText))
        {
            return item.SourceKind == ContextSourceKind.TeacherMaterial
                ? "MaterialText"
                : "ExtractedText";
        }

        if (!string.IsNullOrWhiteSpace(item.TranscriptText))
        {
            return ContextTranscriptReviewMetadata.IsRejected(item.MetadataJson)
                ? "RejectedTranscript"
                : "AiTranscript";
        }

        return item.IsMetadataOnly ? "MetadataOnly" : "None";
    }

    private string? GetBestSourceTextForPrompt(ContextItem item)
    {
        return GetPromptReadableText(item);
    }

    /// <summary>
    /// Adds a reviewed transcript after the original text, separated by a blank line and a heading.
    /// Unreviewed or blank transcripts leave the original unchanged.
    /// </summary>
    internal static string AppendReviewedTranscript(ContextItem item, string original)
    {
        if (string.IsNullOrWhiteSpace(item.TranscriptText) ||
            !IsTeacherReviewedTranscript(item))
        {
            return original;
        }

        return original + Environment.NewLine + Environment.NewLine +
               "Teacher-reviewed additional media transcript:" + Environment.NewLine +
               ContextTranscriptReviewMetadata.NormalizeTranscriptForPrompt(item.TranscriptText);
    }

    /// <summary>
    /// Describes a processed source document with a summary but no readable text, so only its
    /// metadata can be used.
    /// </summary>
    private bool IsMetadataOnlyProcessedFile(ContextItem item)
    {
        return item.SourceKind == ContextSourceKind.SourceDocument
               && item.ProcessingState == ContextProcessingState.Processed
               && !HasExtractedText(item)
               && !string.IsNullOrWhiteSpace(item.Summary);
    }

    private static bool HasTranscriptBlockedByReview(ContextItem item)
    {
        return ContextPromptReadinessResolver.Resolve(item, "ContextPlanning").Reason is
            ContextPromptReadinessReason.TranscriptReviewRequired or ContextPromptReadinessReason.TranscriptUntitled;
    }

    /// <summary>
    /// Only teacher material has a material id. A material scope with a ScopeId wins; otherwise an
    /// Id such as "material-42" yields "42", and any other Id yields null.
    /// </summary>
    private static string? ResolveMaterialId(ContextItem item)
    {
        if (item.SourceKind != ContextSourceKind.TeacherMaterial)
        {
            return null;
        }

        if (item.ScopeKind == ContextScopeKind.Material && !string.IsNullOrWhiteSpace(item.ScopeId))
        {
            return item.ScopeId;
        }

        return item.Id.StartsWith("material-", StringComparison.OrdinalIgnoreCase)
            ? item.Id["material-".Length..]
            : null;
    }

    /// <summary>
    /// Global and Workspace scopes share one area. An unlisted scope uses the trimmed rubric key,
    /// or "Context" when that is blank.
    /// </summary>
    private static string GetArea(ContextItem item)
    {
        return item.ScopeKind switch
        {
            ContextScopeKind.Global or ContextScopeKind.Workspace => "Workspace",
            ContextScopeKind.Classroom => "Classroom",
            ContextScopeKind.Sequence => "Sequence",
            ContextScopeKind.Lesson => "Lesson",
            ContextScopeKind.Material => "Material",
            ContextScopeKind.Worksheet => "Worksheet",
            ContextScopeKind.Evaluation => "Evaluation",
            _ => FirstNonEmpty(item.RubricKey, "Context")
        };
    }

    /// <summary>
    /// Source kind is checked before the decision, so teacher material and notes keep their kind
    /// label even when excluded. The other items are labelled by their decision, with the item's
    /// own metadata-only flag taking precedence.
    /// </summary>
    private static string GetContentStatus(ContextItem item, ContextInclusionDecision inclusionDecision)
    {
        if (item.SourceKind == ContextSourceKind.TeacherMaterial)
        {
            return "GeneratedMaterial";
        }

        if (item.SourceKind == ContextSourceKind.Note)
        {
            return "Note";
        }

        if (inclusionDecision == ContextInclusionDecision.MetadataOnly || item.IsMetadataOnly)
        {
            return "MetadataOnly";
        }

        if (inclusionDecision is ContextInclusionDecision.ExtractedContent or ContextInclusionDecision.FullContent)
        {
            return "ExtractedContent";
        }

        if (inclusionDecision == ContextInclusionDecision.Summary)
        {
            return "Summary";
        }

        return inclusionDecision == ContextInclusionDecision.NotIncluded
            ? "Excluded"
            : "Available";
    }

    /// <summary>
    /// Source kinds with a fixed role are answered first. For the rest, keywords are searched in
    /// the lowercased names, descriptions, rubric and file path, and the first matching group wins.
    /// For example "Grammar rubric" matches the rubric group before the grammar group.
    /// </summary>
    private static string InferRoleHint(ContextItem item)
    {
        if (item.SourceKind == ContextSourceKind.Note)
        {
            return "Teacher note";
        }

        if (item.SourceKind == ContextSourceKind.TeacherMaterial)
        {
            return InferGeneratedMaterialRole(item);
        }

        if (item.SourceKind == ContextSourceKind.Worksheet)
        {
            return "Worksheet section";
        }

        if (item.SourceKind == ContextSourceKind.LearningObjective)
        {
            return "Learning objective";
        }

        // The file path takes part in the search, so a folder name containing "audio" makes an
        // item a listening transcript.
        var combined = string.Join(
                " ",
                FirstNonEmpty(item.DisplayName),
                FirstNonEmpty(item.DescriptionLine1),
                FirstNonEmpty(item.DescriptionLine2),
                FirstNonEmpty(item.RubricKey),
                FirstNonEmpty(item.FilePath))
            .ToLowerInvariant();

        if (ContainsAny(combined, "rubric", "criteria", "standard", "kompetenz", "bewertung"))
        {
            return "Rubric / evaluation standards";
        }

        if (ContainsAny(combined, "dialogue", "dialog", "conversation", "transcript", "listening", "audio", "hör", "hoer"))
        {
            return "Listening/dialogue transcript";
        }

        if (ContainsAny(combined, "grammar", "rule", "explanation", "regel", "grammatik"))
        {
            return "Grammar/rule explanation";
        }

        if (ContainsAny(combined, "vocabulary", "word list", "glossary", "vokabel", "wortschatz"))
        {
            return "Vocabulary list";
        }

        // Fragments match anywhere in a word, so "text" also matches words such as "context".
        if (ContainsAny(combined, "reading", "text", "source", "article", "excerpt", "lesetext", "textbook", "document passage", "historical source", "quelle"))
        {
            return "Source text";
        }

        if (item.IsMetadataOnly)
        {
            return "Metadata-only file";
        }

        return item.SourceKind == ContextSourceKind.SourceDocument ? "Source text" : "Source context";
    }

    /// <summary>
    /// Assigns a role to generated material. "worksheet" is checked before the source-like test, so
    /// a worksheet-named item is never labelled as source text. The vocabulary check runs only
    /// after the exercise keywords.
    /// </summary>
    private static string InferGeneratedMaterialRole(ContextItem item)
    {
        var combined = string.Join(
                " ",
                FirstNonEmpty(item.DisplayName),
                FirstNonEmpty(item.DescriptionLine1),
                FirstNonEmpty(item.RubricKey))
            .ToLowerInvariant();

        if (combined.Contains("worksheet", StringComparison.OrdinalIgnoreCase))
        {
            return "Worksheet section";
        }

        if (IsSourceLikeTeacherMaterial(item))
        {
            return "Source text";
        }

        if (combined.Contains("fill", StringComparison.OrdinalIgnoreCase)
            && combined.Contains("gap", StringComparison.OrdinalIgnoreCase))
        {
            return "Existing generated material";
        }

        if (combined.Contains("exercise", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("multiple", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("matching", StringComparison.OrdinalIgnoreCase))
        {
            return "Existing generated material";
        }

        if (combined.Contains("vocabulary", StringComparison.OrdinalIgnoreCase))
        {
            return "Vocabulary list";
        }

        return "Existing generated material";
    }

    /// <summary>
    /// True when any fragment occurs in the value, ignoring case.
    /// </summary>
    private static bool ContainsAny(string value, params string[] fragments)
    {
        return fragments.Any(fragment => value.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Turns free-form kind names into canonical slugs. Underscores and spaces become hyphens, then
    /// keyword checks in order map to known kinds. Unmatched values come back only normalized, and
    /// blank input gives an empty string that callers treat as unknown.
    /// </summary>
    private static string NormalizeMaterialKind(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Trim().ToLowerInvariant().Replace("_", "-", StringComparison.Ordinal).Replace(" ", "-", StringComparison.Ordinal);
        if (normalized.Contains("fill", StringComparison.OrdinalIgnoreCase)
            && normalized.Contains("gap", StringComparison.OrdinalIgnoreCase))
        {
            return "fill-in-the-gap";
        }

        // "mc" must match exactly, while "multiple" may appear anywhere.
        if (normalized.Contains("multiple", StringComparison.OrdinalIgnoreCase) || normalized == "mc")
        {
            return "multiple-choice";
        }

        if (normalized.Contains("board", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("hefteintrag", StringComparison.OrdinalIgnoreCase))
        {
            return "board-note";
        }

        if (normalized.Contains("image", StringComparison.OrdinalIgnoreCase))
        {
            return "image-prompt";
        }

        if (normalized.Contains("question", StringComparison.OrdinalIgnoreCase))
        {
            return "questions-to-text";
        }

        if (normalized.Contains("worksheet", StringComparison.OrdinalIgnoreCase))
        {
            return "worksheet-builder";
        }

        return normalized;
    }

    private static bool IsGeneratedExerciseKind(string kind)
    {
        return kind is "fill-in-the-gap"
            or "multiple-choice"
            or "questions-to-text"
            or "matching"
            or "crossword-maker"
            or "worksheet-builder";
    }

    /// <summary>
    /// Checks in priority order: excluded items have no authority, web or Wikipedia metadata counts
    /// as Factual, curriculum or publisher mentions anywhere in rubric, descriptions or metadata
    /// count as Progression, teacher-made kinds or forced items count as Pedagogical, and
    /// everything else is Contextual.
    /// </summary>
    private static string ResolveSourceAuthority(ContextItem item, ContextInclusionDecision decision)
    {
        if (decision == ContextInclusionDecision.NotIncluded)
            return item.SourceKind == ContextSourceKind.TeacherMaterial ? "None (incidental material)" : "None";
        if (WikipediaProvenance.IsWikipedia(item.MetadataJson) || WebPageMetadata.IsWebPage(item.MetadataJson))
            return "Factual";
        var combined = string.Join(" ", item.RubricKey, item.DescriptionLine1, item.DescriptionLine2, item.MetadataJson);
        if (combined.Contains("curriculum", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("publisher", StringComparison.OrdinalIgnoreCase))
            return "Progression";
        if (item.SourceKind is ContextSourceKind.TeacherMaterial or ContextSourceKind.Worksheet or ContextSourceKind.Note ||
            item.UseMode == ContextUseMode.ForceInclude)
            return "Pedagogical";
        return "Contextual";
    }

    /// <summary>
    /// Decides whether a teacher material reads like a source rather than an exercise. Placeholders
    /// never count. An explicit source keyword counts unless exercise keywords also appear, and
    /// without such keywords the prose heuristic on ExtractedText decides.
    /// </summary>
    private static bool IsSourceLikeTeacherMaterial(ContextItem item)
    {
        if (item.SourceKind != ContextSourceKind.TeacherMaterial)
        {
            return false;
        }

        if (IsPlaceholderMaterial(item))
        {
            return false;
        }

        var combined = string.Join(
            " ",
            FirstNonEmpty(item.DisplayName),
            FirstNonEmpty(item.DescriptionLine1),
            FirstNonEmpty(item.DescriptionLine2),
            FirstNonEmpty(item.RubricKey))
            .ToLowerInvariant();

        if (ContainsAny(combined, "source text", "reading text", "lehrbuchtext", "transcript", "listening script", "hoertext", "hörtext", "source material", "context reference", "teacher-created text", "quelle", "quellentext"))
        {
            return !IsLikelyGeneratedExercise(combined);
        }

        return LooksMostlyProse(item.ExtractedText);
    }

    /// <summary>
    /// Searches every text field of the item, including extracted text and processing message, for
    /// the placeholder phrase.
    /// </summary>
    private static bool IsPlaceholderMaterial(ContextItem item)
    {
        var combined = string.Join(
            " ",
            FirstNonEmpty(item.DisplayName),
            FirstNonEmpty(item.DescriptionLine1),
            FirstNonEmpty(item.DescriptionLine2),
            FirstNonEmpty(item.ExtractedText),
            FirstNonEmpty(item.ExtractedPreview),
            FirstNonEmpty(item.Summary),
            FirstNonEmpty(item.ProcessingMessage));

        return combined.Contains("This is placeholder content and will later be generated", StringComparison.OrdinalIgnoreCase)
               || combined.Contains("placeholder content", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Broad veto list. Because "questions" and "gap" are included, a source title mentioning
    /// questions is not treated as source-like.
    /// </summary>
    private static bool IsLikelyGeneratedExercise(string combined)
    {
        return ContainsAny(combined,
            "multiple choice", "fill-in", "gap", "matching", "true/false", "open questions", "questions",
            "comprehension", "short answer", "sequencing", "worksheet", "exercise");
    }

    /// <summary>
    /// Prose needs at least 160 trimmed characters, at least three sentence marks (. ! ? ;) and few
    /// option-like lines. The allowance is max(1, lines/5), so 10 lines may contain 2 option-like
    /// lines and 3 lines may contain 1.
    /// </summary>
    private static bool LooksMostlyProse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Trim().Length < 160)
        {
            return false;
        }

        var normalized = text.Trim();
        // Lines are trimmed and empty ones dropped, so blank spacing does not raise the option
        // allowance.
        var lines = normalized.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var optionLikeLines = lines.Count(line =>
            line.Contains("____", StringComparison.Ordinal)
            || RegexLikeOptionLine(line)
            || line.Contains("correct answer", StringComparison.OrdinalIgnoreCase)
            || line.Contains("solution", StringComparison.OrdinalIgnoreCase));
        var sentenceCount = normalized.Count(character => character is '.' or '!' or '?' or ';');
        return sentenceCount >= 3 && optionLikeLines <= Math.Max(1, lines.Length / 5);
    }

    /// <summary>
    /// Matches list-option lines such as "a) apple" or "B. text": a letter followed by '.', ')' or
    /// ':', on a line longer than three characters.
    /// </summary>
    private static bool RegexLikeOptionLine(string line)
    {
        var trimmed = line.TrimStart();
        return trimmed.Length > 3 &&
               char.IsLetter(trimmed[0]) &&
               (trimmed[1] == '.' || trimmed[1] == ')' || trimmed[1] == ':');
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string, so callers can join or
    /// lowercase the result without null checks.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Chooses the text shown for the decision. Excluded and metadata-only items get null. Content
    /// levels get the full readable text, falling back to the preview and then the summary.
    /// Summary-level sequence source documents get a compact build from text and summary. Other
    /// summaries fall back from summary to preview to raw transcript.
    /// </summary>
    private string? GetPreviewForDecision(ContextItem item, ContextInclusionDecision inclusionDecision)
    {
        if (inclusionDecision is ContextInclusionDecision.NotIncluded or ContextInclusionDecision.MetadataOnly)
        {
            return null;
        }

        if (inclusionDecision is ContextInclusionDecision.ExtractedContent or ContextInclusionDecision.FullContent)
        {
            return GetPromptReadableText(item) ?? item.ExtractedPreview ?? item.Summary;
        }

        if (item.ScopeKind == ContextScopeKind.Sequence &&
            item.SourceKind == ContextSourceKind.SourceDocument)
        {
            return CompactSequenceSourceContext.Build(
                GetPromptReadableText(item),
                item.Summary);
        }

        return item.Summary ?? item.ExtractedPreview ?? item.TranscriptText;
    }

    /// <summary>
    /// Writes one diagnostic line through Debug.WriteLine, which runs only in builds with DEBUG
    /// defined. Only entries whose decision is not NotIncluded are counted.
    /// </summary>
    private static void WriteTranscriptContextDebug(ContextBundle bundle)
    {
        var includedItems = bundle.Items
            .Where(item => item.InclusionDecision != ContextInclusionDecision.NotIncluded)
            .ToList();
        var hasReviewedTranscript = includedItems.Any(item =>
            string.Equals(item.SourceTextKind, "TeacherReviewedTranscript", StringComparison.OrdinalIgnoreCase));
        // Counts selection markers in the previews, not in FullSourceText.
        var acceptedCropSections = includedItems.Sum(item => CountCropTranscriptSections(item.Preview));
        // The flag is set when any included entry carries full text whose source kind is an AI
        // transcript.
        var pattern13AiRegressionVisible = includedItems.Any(item =>
            !string.IsNullOrWhiteSpace(item.FullSourceText) &&
            string.Equals(item.SourceTextKind, "AiTranscript", StringComparison.OrdinalIgnoreCase));

        Debug.WriteLine(
            "[TranscriptContext] " +
            $"includedItemsWithReviewedTranscript={hasReviewedTranscript}; " +
            $"acceptedCropSections={acceptedCropSections}; " +
            $"pattern13AiRegressionVisible={pattern13AiRegressionVisible}");
    }

    /// <summary>
    /// Review status is read from both the metadata JSON and the transcript text.
    /// </summary>
    private static bool IsTeacherReviewedTranscript(ContextItem item)
        => ContextTranscriptReviewMetadata.IsTeacherReviewed(item.MetadataJson, item.TranscriptText);

    /// <summary>
    /// Counts non-overlapping occurrences of the marker, ignoring case. For example, a text
    /// containing "--- Selected area 1" and "--- Selected area 2" yields 2, and blank text yields
    /// 0.
    /// </summary>
    private static int CountCropTranscriptSections(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        var count = 0;
        var index = 0;
        while ((index = text.IndexOf("--- Selected area", index, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            count++;
            index += "--- Selected area".Length;
        }

        return count;
    }

    /// <summary>
    /// Pairs an inclusion level with the user-facing reason that BuildBundle copies into the bundle
    /// item.
    /// </summary>
    private sealed record ContextPlanningDecision(
        ContextInclusionDecision InclusionDecision,
        string Reason);
}
