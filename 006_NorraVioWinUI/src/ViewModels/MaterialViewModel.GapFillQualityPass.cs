/*
 * Post-processes AI-generated Fill-in-the-Gap material in three ways. A top-up path handles a
 * structured draft that rendered fewer valid items than requested: it clones the request, asks the
 * AI task service for only the missing items, merges the parsed reply into the initial draft and
 * re-renders it. A quality-pass path runs an optional AI review on finished output, applies its
 * repaired student page and solution, re-validates, and rolls back if that validation fails. The
 * other helpers build guardrail results and repair instructions, write counts to the debug
 * snapshot, and normalize planned item text.
 */
using System.Text;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Validation;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
    /// <summary>
    /// Returns null when no top-up is needed or any stage fails (service call, ingestion,
    /// rendering), so the caller can keep its initial render; otherwise returns a pipeline result
    /// built from the merged draft.
    /// </summary>
    private async Task<FillInTheGapStructuredDraftPipelineResult?> TryTopUpFillInTheGapStructuredDraftAsync(
        AiTaskRequest request,
        AiProviderOptions options,
        FillInTheGapStructuredDraft initialDraft,
        FillInTheGapStructuredDraftRenderResult initialRender)
    {
        // A non-positive requested count falls back to 8. Example: 10 requested and 7 valid gives
        // a missing count of 3.
        var requestedCount = request.RequestedItemCount > 0 ? request.RequestedItemCount : 8;
        var missingCount = requestedCount - initialRender.ValidItemCount;
        // A top-up is tried only for a partial draft: a render with zero valid items, a complete
        // render, or a missing service all end here.
        if (missingCount <= 0 || initialRender.ValidItemCount <= 0 || _aiTaskService == null)
        {
            return null;
        }

        // The original request is cloned, so the merged render below is still checked against the
        // original requested count and fields.
        var topUpRequest = CloneAiTaskRequest(request);
        topUpRequest.Id = Guid.NewGuid().ToString();
        topUpRequest.IsRepairAttempt = true;
        topUpRequest.ContextStateMutationAllowed = false;
        // The follow-up asks only for the shortfall, not for the full set again.
        topUpRequest.RequestedItemCount = missingCount;
        topUpRequest.UserInstructions = BuildFillInTheGapTopUpInstruction(request, missingCount);
        topUpRequest.Parameters["FillInTheGapTopUpRepair"] = bool.TrueString;
        topUpRequest.Parameters["FillInTheGapMissingCount"] = missingCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Answers already rendered are passed as one comma-separated list, deduplicated
        // case-insensitively, or the literal "None." when there are none.
        topUpRequest.Parameters["FillInTheGapAlreadyUsedAnswers"] = initialRender.RenderedAnswers.Count == 0
            ? "None."
            : string.Join(", ", initialRender.RenderedAnswers.Distinct(StringComparer.OrdinalIgnoreCase));
        // The target parameter takes the first usable value in this order, ending with a fixed
        // label when every request field is empty.
        topUpRequest.Parameters["FillInTheGapTopUpTarget"] = FirstNonEmpty(new[]
        {
            request.UserInstructions,
            request.LearningObjective,
            request.ItemsText,
            request.Subject,
            "Fill-in-the-Gap targets",
        });
        topUpRequest.Parameters["RepairMode"] = "StructuredTopUpRepair";

        // Uses the token of the current generation attempt when one exists, so cancelling that
        // attempt also cancels the top-up call.
        var topUpResult = await _aiTaskService.RunAsync(
            topUpRequest,
            options,
            _generationApplyAttempt.Value?.Cancellation.Token ?? CancellationToken.None);
        // A failed call or blank output abandons the top-up without touching the initial result.
        if (!topUpResult.Success || string.IsNullOrWhiteSpace(topUpResult.OutputText))
        {
            return null;
        }

        ApplyAiDebugSnapshot(topUpResult);
        MarkFillInTheGapStructuredDraftRequested(topUpResult.DebugSnapshot);
        var topUpIngestion = GetAiOutputIngestionService().Ingest<FillInTheGapStructuredDraft>(
            topUpResult.OutputText,
            topUpRequest.TaskKind);
        // The ingestion outcome is recorded on the top-up call's own snapshot before its success
        // is checked.
        topUpResult.DebugSnapshot.ApplyOutputIngestion(topUpIngestion, false);
        // The reply counts as structurally repaired if ingestion logged any repair action or an
        // initial parse error. "Parsed by repair" also requires that ingestion finally succeeded.
        var hadTopUpStructuredRepair = topUpIngestion.RepairActions.Count > 0 || topUpIngestion.InitialParseError != null;
        var topUpParsedByRepair = topUpIngestion.Success && hadTopUpStructuredRepair;
        if (!topUpIngestion.Success || topUpIngestion.Value == null)
        {
            return null;
        }

        // Text fields prefer the initial draft and fall back to the top-up value. Lists are
        // concatenated with initial entries first. Only FocusItems are deduplicated
        // (case-insensitively); Items are kept as they come, so the renderer sees every item from
        // both drafts.
        var mergedDraft = new FillInTheGapStructuredDraft
        {
            Title = FirstNonEmpty(new[] { initialDraft.Title, topUpIngestion.Value.Title }),
            StudentInstruction = FirstNonEmpty(new[] { initialDraft.StudentInstruction, topUpIngestion.Value.StudentInstruction }),
            FocusItems = initialDraft.FocusItems.Concat(topUpIngestion.Value.FocusItems).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Items = initialDraft.Items.Concat(topUpIngestion.Value.Items).ToList(),
            DidacticRemarks = FirstNonEmpty(new[] { initialDraft.DidacticRemarks, topUpIngestion.Value.DidacticRemarks }),
            ItemNotes = initialDraft.ItemNotes.Concat(topUpIngestion.Value.ItemNotes).ToList(),
            TeacherNotes = FirstNonEmpty(new[] { initialDraft.TeacherNotes, topUpIngestion.Value.TeacherNotes }),
            Warnings = initialDraft.Warnings.Concat(topUpIngestion.Value.Warnings).ToList(),
        };
        // Rendered against the original request, so the requested count and options are those of
        // the first call.
        var mergedRender = FillInTheGapStructuredDraftRenderer.Render(mergedDraft, request);
        UpdateFillInTheGapStructuredDraftDebugSnapshot(topUpResult.DebugSnapshot, true, mergedRender, usedDirectSchemaFallback: false);
        if (mergedRender.Output == null)
        {
            return null;
        }

        // Example: 7 initial plus 2 more valid items against 10 requested gives the partial text
        // "(9 of 10 requested items)".
        var warning = mergedRender.ValidItemCount >= requestedCount
            ? "Generated Fill-in-the-Gap material from structured draft with targeted top-up repair."
            : $"Generated partial Fill-in-the-Gap material after targeted top-up repair ({mergedRender.ValidItemCount} of {requestedCount} requested items).";
        // The parse error is empty here. The boolean arguments record that a repair was attempted,
        // whether the merged valid count rose above the initial one, and the two ingestion-repair
        // flags computed above.
        return new FillInTheGapStructuredDraftPipelineResult(
            mergedRender.Output,
            warning,
            string.Empty,
            mergedRender,
            topUpResult,
            true,
            mergedRender.ValidItemCount > initialRender.ValidItemCount,
            hadTopUpStructuredRepair,
            topUpParsedByRepair);
    }

    /// <summary>
    /// Builds the user instruction for the top-up call from the missing count and whichever request
    /// fields are present. The trailing Trim drops the final newline.
    /// </summary>
    private static string BuildFillInTheGapTopUpInstruction(AiTaskRequest request, int missingCount)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Generate additional structured Fill-in-the-Gap candidate items.");
        builder.AppendLine($"Need at least {missingCount} more valid items.");
        AppendLineIfPresent(builder, "Subject/topic", request.Subject);
        AppendLineIfPresent(builder, "Learning objective", request.LearningObjective);
        AppendLineIfPresent(builder, "Teacher request", request.UserInstructions);
        AppendLineIfPresent(builder, "Focus items", request.ItemsText);
        builder.AppendLine("Return JSON only with items[]. Do not write studentPage, solution, or blanks.");
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Converts a gap-plan validation into a guardrail result. Reasons always go into ReasonCodes,
    /// but they become blocking codes and produce a message only when the plan is invalid.
    /// </summary>
    private static AiOutputQualityGuardrailResult BuildGapFillPlanGuardrailResult(GapFillPlanValidationResult validation)
    {
        var result = new AiOutputQualityGuardrailResult
        {
            IsValid = validation.IsValid,
            Severity = validation.IsValid ? "Info" : "Error",
            RepairRecommended = !validation.IsValid,
            SuggestedRepairInstruction = validation.SuggestedRepairInstruction,
            ValidatorsRun = new List<string> { "GapFillPlan" },
        };
        result.ReasonCodes.AddRange(validation.Reasons);
        if (!validation.IsValid)
        {
            result.BlockingReasonCodes.AddRange(validation.Reasons);
            result.Messages.Add("GapPlan failed validation.");
        }

        return result;
    }

    /// <summary>
    /// Always builds a blocking, invalid result that asks for a structured-draft repair. All three
    /// detected counts mirror the render's valid item count, or 0 when there is no render.
    /// </summary>
    private static AiOutputQualityGuardrailResult BuildFillInTheGapStructuredDraftGuardrailResult(
        FillInTheGapStructuredDraftRenderResult? renderResult,
        string? parseError)
    {
        var result = new AiOutputQualityGuardrailResult
        {
            IsValid = false,
            Severity = "Error",
            RepairRecommended = true,
            RepairMode = "StructuredDraftRepair",
            SuggestedRepairInstruction = BuildStructuredDraftRepairInstruction(parseError),
            ValidatorsRun = new List<string> { nameof(FillInTheGapStructuredDraft) },
            DetectedStudentItemCount = renderResult?.ValidItemCount ?? 0,
            DetectedSolutionItemCount = renderResult?.ValidItemCount ?? 0,
            DetectedBlankCount = renderResult?.ValidItemCount ?? 0,
        };

        result.ReasonCodes.Add("FillInTheGapStructuredDraftInvalid");
        result.BlockingReasonCodes.Add("FillInTheGapStructuredDraftInvalid");
        result.Messages.Add("Structured Fill-in-the-Gap draft could not be rendered into usable gap-fill material.");
        // A non-blank parse error is added as a second message after the generic one.
        if (!string.IsNullOrWhiteSpace(parseError))
        {
            result.Messages.Add(parseError);
        }

        return result;
    }

    /// <summary>
    /// Same result as the structured-draft guardrail, plus the repair flags carried by the pipeline
    /// result.
    /// </summary>
    private static AiOutputQualityGuardrailResult BuildFailedStructuredDraftValidation(
        FillInTheGapStructuredDraftPipelineResult pipeline)
    {
        var result = BuildFillInTheGapStructuredDraftGuardrailResult(pipeline.RenderResult, pipeline.ParseError);
        result.RepairAttempted = pipeline.RepairAttempted;
        result.RepairSucceeded = pipeline.RepairSucceeded;
        return result;
    }

    /// <summary>
    /// Builds the repair prompt that states the expected JSON schema and the
    /// one-target-per-sentence rule. When a parse error is present it is appended as the current
    /// problem.
    /// </summary>
    private static string BuildStructuredDraftRepairInstruction(string? parseError)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Return valid JSON only.");
        builder.AppendLine("Repair this Fill-in-the-Gap structured draft.");
        builder.AppendLine("Do not write studentPage, solution, or blanks.");
        builder.AppendLine("Each item needs sentenceWithTarget with exactly one [[final answer form]].");
        builder.AppendLine("[[...]] marks the final correct answer form and answer must equal it.");
        builder.AppendLine("For grammar tasks, mark the inflected/conjugated form; baseForm is the infinitive/base form.");
        builder.AppendLine("For requested tense/form tasks, do not use infinitives or forms from another language unless explicitly requested.");
        builder.AppendLine("Keep or fix usable items.");
        builder.AppendLine("Use this schema: title, studentInstruction, focusItems, items[{sentenceWithTarget, answer, baseForm, targetDescription}], didacticRemarks, itemNotes, warnings.");
        if (!string.IsNullOrWhiteSpace(parseError))
        {
            builder.AppendLine($"Current problem: {parseError}");
        }
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Null-safe marker. A missing snapshot is simply ignored.
    /// </summary>
    private static void MarkFillInTheGapStructuredDraftRequested(AiDebugSnapshot? snapshot)
    {
        if (snapshot == null)
        {
            return;
        }

        snapshot.FillInTheGapStructuredDraftRequested = true;
    }

    /// <summary>
    /// Marks the fallback only for requests that look like Fill-in-the-Gap, and then also sets the
    /// requested flag.
    /// </summary>
    private static void MarkFillInTheGapDirectSchemaFallback(AiDebugSnapshot? snapshot, AiTaskRequest request)
    {
        if (snapshot == null
            || !LooksLikeFillInTheGapRequest(request))
        {
            return;
        }

        snapshot.FillInTheGapStructuredDraftRequested = true;
        snapshot.FillInTheGapUsedDirectSchemaFallback = true;
    }

    /// <summary>
    /// Copies item counts and warnings from a render result onto the snapshot. A null render sets
    /// every count to 0 and the warnings to an empty string.
    /// </summary>
    private static void UpdateFillInTheGapStructuredDraftDebugSnapshot(
        AiDebugSnapshot? snapshot,
        bool parsed,
        FillInTheGapStructuredDraftRenderResult? renderResult,
        bool usedDirectSchemaFallback)
    {
        if (snapshot == null)
        {
            return;
        }

        snapshot.FillInTheGapStructuredDraftRequested = true;
        snapshot.FillInTheGapStructuredDraftParsed = parsed;
        snapshot.FillInTheGapStructuredItemCount = renderResult?.ItemCount ?? 0;
        snapshot.FillInTheGapStructuredValidItemCount = renderResult?.ValidItemCount ?? 0;
        snapshot.FillInTheGapStructuredInvalidItemCount = renderResult?.InvalidItemCount ?? 0;
        // At most the first 8 non-blank render warnings are kept, joined with "; ".
        snapshot.FillInTheGapStructuredRenderWarnings = renderResult == null
            ? string.Empty
            : string.Join("; ", renderResult.Warnings.Where(value => !string.IsNullOrWhiteSpace(value)).Take(8));
        snapshot.FillInTheGapRenderedStudentItemCount = renderResult?.ValidItemCount ?? 0;
        // Counts solution lines that start with a 1–3 digit number followed by optional spaces and
        // one of . ) - or :. For example, "12) went" counts, but "Answers:" and "1000. x" do not.
        snapshot.FillInTheGapRenderedSolutionCount = renderResult?.Output?.Solution
            ?.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Count(line => Regex.IsMatch(line, @"^\d{1,3}\s*[\.\)\-:]")) ?? 0;
        snapshot.FillInTheGapUsedDirectSchemaFallback = usedDirectSchemaFallback;
    }

    /// <summary>
    /// Applies title defaults to the output before validating, so this call mutates
    /// structuredOutput. When no guardrail service is injected, a new service with these seven
    /// guardrails is built on every call.
    /// </summary>
    private AiOutputQualityGuardrailResult ValidateAiOutputQuality(
        AiStructuredMaterialOutput structuredOutput,
        AiTaskRequest request)
    {
        ApplyMicroWizardTitleDefault(structuredOutput, request);
        ApplyGeneratedMaterialTitleDerivation(structuredOutput, request);
        var validationService = _aiOutputQualityGuardrailService ?? new AiOutputQualityGuardrailService(new IAiOutputQualityGuardrail[]
        {
            new FillInTheGapOutputQualityGuardrail(),
            new SectionedPlainTextMultipleChoiceGuardrail(),
            new MultipleChoiceOutputQualityGuardrail(),
            new ComprehensionOutputQualityGuardrail(),
            new SkeletonOutputQualityGuardrail(),
            new ForeignLanguageStudentTaskLanguageGuardrail(),
            new GenericMaterialDraftQualityGuardrail(),
        });
        // Start and completion events are written with the same instance and generation ids; the
        // completion event also carries the result severity.
        ApplicationLifecycleDiagnostics.Write(
            "validation-started",
            _diagnosticInstanceId,
            _activeMaterialGenerationId.ToString());
        var result = validationService.Validate(structuredOutput, request);
        ApplicationLifecycleDiagnostics.Write(
            "validation-completed",
            _diagnosticInstanceId,
            _activeMaterialGenerationId.ToString(),
            result.Severity.ToString());
        return result;
    }

    /// <summary>
    /// Runs the optional AI quality review. On every non-throwing path it returns either the
    /// unchanged current validation or the validation of the repaired output.
    /// </summary>
    private async Task<AiOutputQualityGuardrailResult> TryRunFillInTheGapAiQualityPassAsync(
        AiTaskRequest request,
        AiProviderOptions options,
        AiStructuredMaterialOutput structuredOutput,
        AiDebugSnapshot? snapshot,
        AiOutputQualityGuardrailResult currentValidation)
    {
        // The review is skipped when it is not configured, when the task is not Fill-in-the-Gap,
        // or when the request contains student data.
        if (_fillInTheGapAiQualityPass == null
            || request.TaskKind != AiTaskKind.FillInTheGap
            || request.ContainsStudentData)
        {
            return currentValidation;
        }

        var qualityResult = await _fillInTheGapAiQualityPass.ReviewAsync(
            request,
            structuredOutput,
            options);
        // Suppressed count = distinct non-blank raw warnings minus the warnings kept after
        // normalizing. Example: 5 distinct raw warnings with 3 kept gives 2.
        var normalizedWarnings = NormalizeQualityPassWarnings(qualityResult.Warnings);
        qualityResult.DisplayedWarnings = normalizedWarnings;
        qualityResult.WarningsSuppressedCount = qualityResult.Warnings
            .Where(warning => !string.IsNullOrWhiteSpace(warning))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count() - normalizedWarnings.Count;
        // The snapshot is written before the outcome checks, so skipped, failed and unparsed
        // reviews are all recorded.
        ApplyFillInTheGapAiQualityPassDebugSnapshot(snapshot, qualityResult, string.Empty);
        if (!qualityResult.Ran)
        {
            return currentValidation;
        }

        // Cancellation is rethrown rather than treated as a review failure.
        if (qualityResult.Canceled)
        {
            throw new TaskCanceledException("Fill-in-the-Gap AI quality pass was canceled.");
        }

        // An incomplete review leaves the output unchanged apart from one manual-check warning.
        if (qualityResult.Failed || !qualityResult.Parsed)
        {
            AddGuardrailWarning(structuredOutput, "Quality review could not be completed; please check the gap-fill items manually.");
            return currentValidation;
        }

        // The review found nothing to fix, so review-style warnings are suppressed on the existing
        // validation and it is returned.
        if (!qualityResult.NeedsRepair)
        {
            SuppressReviewStyleFillInTheGapWarningsAfterRepair(currentValidation);
            return currentValidation;
        }

        // The originals are kept for the rollback below when the repaired output fails validation.
        var originalStudentPage = structuredOutput.StudentPage ?? string.Empty;
        var originalSolution = structuredOutput.Solution ?? string.Empty;
        var repairedStudentPage = qualityResult.StudentPage;
        var repairedSolution = qualityResult.Solution;

        // Planned items, when they all render, replace the page and solution returned by the
        // review. Otherwise the review's own texts stay in use, and only the planned counts are
        // recorded.
        if (TryRenderFillInTheGapPlannedItems(
            qualityResult.PlannedItems,
            originalStudentPage,
            request.IncludeSolutions,
            out var plannedStudentPage,
            out var plannedSolution,
            out var invalidPlannedItemCount))
        {
            qualityResult.StructuredItemPlanningRan = true;
            qualityResult.PlannedItemCount = qualityResult.PlannedItems.Count;
            qualityResult.InvalidPlannedItemCount = invalidPlannedItemCount;
            repairedStudentPage = plannedStudentPage;
            repairedSolution = plannedSolution;
        }
        else
        {
            qualityResult.PlannedItemCount = qualityResult.PlannedItems.Count;
            qualityResult.InvalidPlannedItemCount = invalidPlannedItemCount;
        }

        // A field counts as changed only if the repair is non-blank and differs from the original
        // after trimming, using an ordinal comparison.
        var changedStudentPage = !string.IsNullOrWhiteSpace(repairedStudentPage)
            && !string.Equals(repairedStudentPage.Trim(), originalStudentPage.Trim(), StringComparison.Ordinal);
        var changedSolution = !string.IsNullOrWhiteSpace(repairedSolution)
            && !string.Equals(repairedSolution.Trim(), originalSolution.Trim(), StringComparison.Ordinal);

        if (changedStudentPage)
        {
            structuredOutput.StudentPage = repairedStudentPage.Trim();
        }

        if (changedSolution)
        {
            structuredOutput.Solution = repairedSolution.Trim();
        }

        // Review warnings are merged into the output, skipping any already present under a
        // case-insensitive comparison.
        if (normalizedWarnings.Count > 0)
        {
            structuredOutput.Warnings ??= new List<string>();
            foreach (var warning in normalizedWarnings)
            {
                if (!structuredOutput.Warnings.Contains(warning, StringComparer.OrdinalIgnoreCase))
                {
                    structuredOutput.Warnings.Add(warning);
                }
            }
        }

        qualityResult.ChangedStudentPage = changedStudentPage;
        qualityResult.ChangedSolution = changedSolution;

        // Re-validates the mutated output through the same guardrails, which also re-applies the
        // title defaults.
        var repairedValidation = ValidateAiOutputQuality(structuredOutput, request);
        SuppressReviewStyleFillInTheGapWarningsAfterRepair(repairedValidation);
        // Rollback restores only StudentPage and Solution. Warnings merged above stay, and one
        // more warning is added, before the original validation is returned.
        if (repairedValidation != null && !repairedValidation.IsValid)
        {
            structuredOutput.StudentPage = originalStudentPage;
            structuredOutput.Solution = originalSolution;
            qualityResult.Failed = true;
            qualityResult.Reason = string.IsNullOrWhiteSpace(qualityResult.Reason)
                ? "Quality-pass repair failed C# validation; original output preserved."
                : qualityResult.Reason + " Repair failed C# validation; original output preserved.";
            AddGuardrailWarning(structuredOutput, "Quality review repair failed validation; original gap-fill items were preserved for manual review.");
            ApplyFillInTheGapAiQualityPassDebugSnapshot(snapshot, qualityResult, repairedValidation.ReasonSummary);
            return currentValidation;
        }

        // The snapshot gets "Valid", the reason summary, or "NotRun" when no validation result
        // exists.
        ApplyFillInTheGapAiQualityPassDebugSnapshot(
            snapshot,
            qualityResult,
            repairedValidation?.IsValid == true ? "Valid" : repairedValidation?.ReasonSummary ?? "NotRun");
        UpdateAiOutputQualityDebugSnapshot(snapshot, repairedValidation, repairAttempted: false, repairSucceeded: false);
        return repairedValidation ?? currentValidation;
    }

    /// <summary>
    /// Keeps only teacher-actionable warnings. Each one is trimmed, compacted, and deduplicated
    /// case-insensitively, and blanks are dropped both before and after compacting.
    /// </summary>
    private static IReadOnlyList<string> NormalizeQualityPassWarnings(IReadOnlyList<string> warnings)
    {
        if (warnings.Count == 0)
        {
            return Array.Empty<string>();
        }

        return warnings
            .Where(warning => !string.IsNullOrWhiteSpace(warning))
            .Select(warning => warning.Trim())
            .Where(IsTeacherActionableQualityPassWarning)
            .Select(CompactQualityPassWarning)
            .Where(warning => !string.IsNullOrWhiteSpace(warning))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Renders planned items into a numbered page and solution. This is all-or-nothing: a single
    /// invalid item makes it return false, while the invalid count is still reported through the
    /// out parameter.
    /// </summary>
    private static bool TryRenderFillInTheGapPlannedItems(
        IReadOnlyList<FillInTheGapPlannedItem> plannedItems,
        string originalStudentPage,
        bool includeSolutions,
        out string studentPage,
        out string solution,
        out int invalidItemCount)
    {
        studentPage = string.Empty;
        solution = string.Empty;
        invalidItemCount = 0;

        if (plannedItems.Count == 0)
        {
            return false;
        }

        var validItems = new List<FillInTheGapPlannedItem>();
        // Items are sorted by Number, with non-positive numbers placed last.
        foreach (var item in plannedItems.OrderBy(item => item.Number <= 0 ? int.MaxValue : item.Number))
        {
            var studentText = NormalizePlannedGapItemText(item.StudentText);
            var answer = item.Answer?.Trim() ?? string.Empty;
            // An item is valid only with non-blank text, a non-blank answer, and exactly one run
            // of three or more underscores that is not preceded by a backslash. "She ___ home."
            // passes; "___ and ___" fails.
            if (string.IsNullOrWhiteSpace(studentText)
                || string.IsNullOrWhiteSpace(answer)
                || Regex.Matches(studentText, @"(?<!\\)_{3,}", RegexOptions.CultureInvariant).Count != 1)
            {
                invalidItemCount++;
                continue;
            }

            // Kept items are renumbered from 1 in sorted order, so gaps or duplicates in the
            // planned numbers disappear.
            validItems.Add(new FillInTheGapPlannedItem
            {
                Number = validItems.Count + 1,
                StudentText = studentText,
                Answer = answer,
                CompletedSentence = item.CompletedSentence,
            });
        }

        if (validItems.Count == 0 || invalidItemCount > 0)
        {
            return false;
        }

        // Any intro text before the first numbered line of the original page is kept and placed
        // above the new items, separated by a blank line.
        var requestedPrefix = ExtractFillInTheGapStudentPagePrefix(originalStudentPage);
        var itemLines = validItems
            .Select((item, index) => $"{index + 1}. {item.StudentText.Trim()}")
            .ToList();
        studentPage = string.IsNullOrWhiteSpace(requestedPrefix)
            ? string.Join(Environment.NewLine, itemLines)
            : requestedPrefix.TrimEnd() + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, itemLines);
        // The solution lists "n. answer" lines only when solutions were requested; otherwise it is
        // empty.
        solution = includeSolutions
            ? string.Join(Environment.NewLine, validItems.Select((item, index) => $"{index + 1}. {item.Answer.Trim()}"))
            : string.Empty;
        return true;
    }

    /// <summary>
    /// Strips one leading item marker such as "3.", "3)", "(3)" or "[3]" and collapses whitespace.
    /// Example: "  2)  He   ___ ." becomes "He ___ .".
    /// </summary>
    private static string NormalizePlannedGapItemText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        var withoutNumber = Regex.Replace(
            trimmed,
            @"^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s*",
            string.Empty,
            RegexOptions.CultureInvariant).Trim();
        return Regex.Replace(withoutNumber, @"\s+", " ", RegexOptions.CultureInvariant).Trim();
    }

    /// <summary>
    /// Returns the text before the first numbered line, for example "Fill in the blanks." from
    /// "Fill in the blanks.\n1. I ___ here". The marker must be followed by whitespace and then a
    /// non-space character.
    /// </summary>
    private static string ExtractFillInTheGapStudentPagePrefix(string studentPage)
    {
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            return string.Empty;
        }

        var firstNumberedMarkerMatch = Regex.Match(
            studentPage,
            @"(?m)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s+\S",
            RegexOptions.CultureInvariant);
        // No marker, or a page that starts with a numbered item, means there is no prefix.
        if (!firstNumberedMarkerMatch.Success || firstNumberedMarkerMatch.Index <= 0)
        {
            return string.Empty;
        }

        var prefix = studentPage[..firstNumberedMarkerMatch.Index].Trim();
        // A prefix containing five underscores is discarded, because it holds gap text rather than
        // an intro.
        return !prefix.Contains("_____", StringComparison.Ordinal)
            ? prefix
            : string.Empty;
    }
}
