/*
 * Turns AI task requests and model output into readable material titles, removes stray worksheet
 * name/date header lines from student pages, and builds Fill-in-the-Gap material from structured
 * model JSON. The title helpers chain together: a label picked by keyword, a cleaned topic, and an
 * optional title taken from the content itself. Two pipelines handle gap output, a
 * structured-draft one and a GapPlan one. Each ingests the model text into a typed object, renders
 * or validates it, and on failure makes one repair call through TryRepairAiOutputAsync, then
 * ingests the repaired text again. Along the way they update the result's DebugSnapshot and report
 * progress through StatusText.
 */
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Validation;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
    /// <summary>
    /// Joins several request parameters and the fallback title into one space-separated string,
    /// then tests keyword groups in a fixed order where the first match wins. For example, text
    /// holding both "gap" and "multiple" yields "Formen erkennen" because the gap check runs first;
    /// text matching no group gets "Fragen zum Text".
    /// </summary>
    private static string ResolveFriendlyTaskLabel(AiTaskRequest request, string fallbackTitle)
    {
        string text = string.Join(" ", GetParameter(request, "IntendedSkeletonId"), GetParameter(request, "SourceRegistryMicroWizardId"), GetParameter(request, "TextComprehensionTaskType"), GetParameter(request, "ResolvedTextComprehensionTaskType"), fallbackTitle);
        if (ContainsAny(text, "gap", "cloze", "formen", "grammar", "grammatik"))
        {
            return "Formen erkennen";
        }

        if (ContainsAny(text, "multiple"))
        {
            return "Multiple Choice";
        }

        if (ContainsAny(text, "matching", "zuordnen"))
        {
            return "Zuordnung";
        }

        if (ContainsAny(text, "timeline", "sequencing", "reihenfolge"))
        {
            return "Chronologie";
        }

        if (ContainsAny(text, "comparison", "vergleich"))
        {
            return "Vergleich";
        }

        // Checked after the comparison and timeline groups, so a request naming both a comparison
        // and a source gets "Vergleich".
        if (ContainsAny(text, "source-profile", "source profile", "quelle"))
        {
            return "Quellenprofil";
        }

        if (ContainsAny(text, "explanation", "erklarung", "erklaerung"))
        {
            return "Erklarung und Beispiele";
        }

        return "Fragen zum Text";
    }

    /// <summary>
    /// Both fragments are cleaned first. A blank topic returns the label alone, which may itself be
    /// empty, and a blank label returns just the topic. Example: topic "Die Zelle" with label
    /// "Chronologie" gives "Die Zelle: Chronologie".
    /// </summary>
    private static string CreateDerivedMaterialTitle(string topic, string taskLabel)
    {
        topic = CleanTitleFragment(topic);
        taskLabel = CleanTitleFragment(taskLabel);
        if (string.IsNullOrWhiteSpace(topic))
        {
            return taskLabel;
        }

        // The cut is by character count, so it can split a word. The Trim afterwards can leave the
        // topic shorter than 48 when character 48 falls after a space.
        if (topic.Length > 48)
        {
            topic = topic.Substring(0, 48).Trim();
        }

        return string.IsNullOrWhiteSpace(taskLabel) ? topic : topic + ": " + taskLabel;
    }

    /// <summary>
    /// Returns an empty string for null or whitespace input. Trace for "  Topic  ID: a1-b2 ":
    /// trimming and collapsing give "Topic ID: a1-b2", the id pattern removes "ID: a1-b2", and the
    /// final trims leave "Topic".
    /// </summary>
    private static string CleanTitleFragment(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string text = Regex.Replace(value.Trim(), "\\s+", " ");
        // The leading \b means "id" must start a word. In "valid: x" the "id" follows a letter, so
        // nothing is removed.
        text = Regex.Replace(text, "(?i)\\b(id|guid)\\s*[:#]\\s*[a-z0-9_-]+", "").Trim();
        // This Trim overload strips only the listed punctuation and quote characters from both
        // ends, not whitespace.
        return text.Trim(new char[] { '-', ':', ';', '.', ',', '"', '\'' });
    }

    /// <summary>
    /// Returns the first line that looks like a heading, or an empty string when no line qualifies.
    /// RemoveEmptyEntries together with TrimEntries drops blank lines and trims surrounding
    /// whitespace, including a trailing carriage return.
    /// </summary>
    private static string ExtractLikelyTitleFromContent(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string[] array = value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (string value2 in array)
        {
            // Leading markdown and list markers are stripped, but only the digits 1 to 5. For
            // example, "## Die Zelle" becomes " Die Zelle" and then "Die Zelle" after cleaning,
            // and "1) Einleitung" becomes "Einleitung".
            string text = CleanTitleFragment(value2.TrimStart('#', '*', '-', '1', '2', '3', '4', '5', '.', ')'));
            int length = text.Length;
            // A line is accepted only if it has 4 to 80 characters and contains none of the
            // metadata or instruction markers. A line such as "Name: ____" is skipped and the loop
            // moves on.
            if (length >= 4 && length <= 80 && !ContainsAny(text, "name:", "date:", "klasse:", "class:", "instructions", "aufgabe"))
            {
                return text;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns early, leaving the output untouched, when there is no request, the student page is
    /// blank, the teacher asked for a header, or the request is note-taking. structuredOutput
    /// itself is not null-checked, so callers must pass one. Otherwise it strips the header and
    /// replaces StudentPage in place.
    /// </summary>
    private static void SuppressStandaloneWorksheetHeader(AiStructuredMaterialOutput structuredOutput, AiTaskRequest request)
    {
        if (request == null || string.IsNullOrWhiteSpace(structuredOutput.StudentPage) || TeacherExplicitlyRequestedWorksheetHeader(request) || IsNoteTakingRequest(request))
        {
            return;
        }

        string text = StripLeadingWorksheetHeaderLines(structuredOutput.StudentPage, out bool stripped);
        if (stripped)
        {
            structuredOutput.StudentPage = text;
            // Creates the warnings list on demand, because the output may arrive without one.
            structuredOutput.Warnings ??= new List<string>();
            // The case-insensitive duplicate check means running this twice on the same output
            // records the warning only once.
            if (!structuredOutput.Warnings.Contains("StandaloneMaterialWorksheetHeaderLeakage: removed worksheet-style name/date header fields from this standalone material block.", StringComparer.OrdinalIgnoreCase))
            {
                structuredOutput.Warnings.Add("StandaloneMaterialWorksheetHeaderLeakage: removed worksheet-style name/date header fields from this standalone material block.");
            }
        }
    }

    /// <summary>
    /// Line endings are normalized so that splitting on '\n' also works for CRLF text. Leading
    /// blank lines are dropped before counting, so a header after empty lines is still found.
    /// </summary>
    private static string StripLeadingWorksheetHeaderLines(string studentPage, out bool stripped)
    {
        stripped = false;
        List<string> list = studentPage.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').ToList();
        while (list.Count > 0 && string.IsNullOrWhiteSpace(list[0]))
        {
            list.RemoveAt(0);
        }

        int num = 0;
        // Only the first three lines are examined, and counting stops at the first line that is
        // not a header. A blank line between two header lines therefore ends the run, because
        // blank lines never count as headers.
        for (int i = 0; i < Math.Min(3, list.Count); i++)
        {
            if (!IsObviousWorksheetHeaderLine(list[i]))
            {
                break;
            }

            num++;
        }

        if (num == 0)
        {
            // When nothing is stripped, the original string comes back unchanged, including its
            // leading blank lines and original line endings.
            return studentPage;
        }

        stripped = true;
        // The remainder is rejoined with the platform newline. TrimStart then drops blank lines
        // left between the header and the content. Example: "\nName: ____\nDate: ____\nText"
        // strips two lines and returns "Text".
        return string.Join(Environment.NewLine, list.Skip(num)).TrimStart();
    }

    /// <summary>
    /// A line counts as a header when it has two or more whole-word name/class/date keywords, or
    /// one keyword plus a blank marker ("__", "...", or "["). "Name: ______" qualifies, but "Date
    /// of the battle" has one keyword and no marker, so prose that starts with such a word
    /// survives. "Nom et Prénom" normalizes to "prenom" and gives two matches.
    /// </summary>
    private static bool IsObviousWorksheetHeaderLine(string line)
    {
        string input = NormalizeHeaderLine(line);
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        int count = Regex.Matches(input, "\\b(?:nom|prenom|name|surname|class|classe|date)\\b", RegexOptions.IgnoreCase).Count;
        if (count == 0)
        {
            return false;
        }

        bool flag = input.Contains("__", StringComparison.Ordinal) || input.Contains("...", StringComparison.Ordinal) || input.Contains("[", StringComparison.Ordinal);
        return count >= 2 || flag;
    }

    private static bool TeacherExplicitlyRequestedWorksheetHeader(AiTaskRequest request)
    {
        // Looks only at the teacher-written fields, not at request parameters.
        string value = string.Join(" ", request.UserInstructions, request.MustHave, request.ItemsText);
        // These are substring tests, so "Nom" and "Date" match anywhere in any words, not only as
        // separate words.
        return value.Contains("worksheet header", StringComparison.OrdinalIgnoreCase) || value.Contains("name/date", StringComparison.OrdinalIgnoreCase) || value.Contains("Name and date", StringComparison.OrdinalIgnoreCase) || (value.Contains("Nom", StringComparison.OrdinalIgnoreCase) && value.Contains("Date", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsNoteTakingRequest(AiTaskRequest request)
    {
        // Note-taking and information-completion materials keep their header fields, so these
        // requests skip the stripping entirely.
        string value = string.Join(" ", GetParameter(request, "IntendedSkeletonId"), GetParameter(request, "SourceRegistryMicroWizardId"), GetParameter(request, "WizardId"), GetParameter(request, "WizardTitle"), GetParameter(request, "TextComprehensionTaskType"));
        return value.Contains("note-taking", StringComparison.OrdinalIgnoreCase) || value.Contains("note taking", StringComparison.OrdinalIgnoreCase) || value.Contains("information completion", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeHeaderLine(string value)
    {
        // Folds the listed accented letters and the other listed sequences to a plain "e", so that
        // the ASCII keyword regex can match accented French words such as "prénom".
        return value.Replace("é", "e", StringComparison.OrdinalIgnoreCase).Replace("è", "e", StringComparison.OrdinalIgnoreCase).Replace("Ã©", "e", StringComparison.OrdinalIgnoreCase).Replace("ÃƒÂ©", "e", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null for any task kind other than FillInTheGap, so callers must treat null as "no
    /// validation applies". Otherwise it copies the request fields and two parameters into the
    /// context the validator reads.
    /// </summary>
    private FillInTheGapValidationResult? ValidateFillInTheGapOutputIfNeeded(AiStructuredMaterialOutput structuredOutput, AiTaskRequest request)
    {
        if (request.TaskKind != AiTaskKind.FillInTheGap)
        {
            return null;
        }

        return FillInTheGapOutputValidator.Validate(structuredOutput, new FillInTheGapValidationContext
        {
            RequestedItemCount = request.RequestedItemCount,
            IncludeSolutions = request.IncludeSolutions,
            Subject = request.Subject,
            LearningObjective = request.LearningObjective,
            UserInstructions = request.UserInstructions,
            ItemsText = request.ItemsText,
            MustHave = request.MustHave,
            MustNotHave = request.MustNotHave,
            MaterialType = GetParameter(request, "MaterialType"),
            WizardId = GetParameter(request, "WizardId")
        });
    }

    private static bool ShouldUseGapPlanPipeline(AiTaskRequest request)
    {
        if (request.TaskKind != AiTaskKind.FillInTheGap)
        {
            return false;
        }

        // Any one switch is enough: one of three mode parameters equal to "GapPlan", or one of
        // three flag parameters equal to bool.TrueString. The comparison ignores case, so "true"
        // counts, but "1" or "yes" do not.
        return string.Equals(GetParameter(request, "FillInTheGapOutputMode"), "GapPlan", StringComparison.OrdinalIgnoreCase) || string.Equals(GetParameter(request, "MaterialOutputMode"), "GapPlan", StringComparison.OrdinalIgnoreCase) || string.Equals(GetParameter(request, "OutputMode"), "GapPlan", StringComparison.OrdinalIgnoreCase) || string.Equals(GetParameter(request, "RequireGapPlan"), bool.TrueString, StringComparison.OrdinalIgnoreCase) || string.Equals(GetParameter(request, "UseGapPlan"), bool.TrueString, StringComparison.OrdinalIgnoreCase) || string.Equals(GetParameter(request, "FillInTheGapUseGapPlan"), bool.TrueString, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike the GapPlan check, the task kind need not be FillInTheGap; a request that merely
    /// looks like fill-in also qualifies. The output text must look like a draft payload as well.
    /// </summary>
    private static bool ShouldUseStructuredFillInTheGapDraftPipeline(AiTaskRequest request, string outputText)
    {
        if (!LooksLikeFillInTheGapRequest(request))
        {
            return false;
        }

        return LooksLikeStructuredFillInTheGapDraftPayload(outputText);
    }

    private static bool LooksLikeStructuredFillInTheGapDraftPayload(string outputText)
    {
        if (string.IsNullOrWhiteSpace(outputText))
        {
            return false;
        }

        // A cheap text sniff, not a parse: both the quoted "items" key and sentenceWithTarget must
        // appear somewhere in the output.
        return outputText.Contains("\"items\"", StringComparison.OrdinalIgnoreCase) && outputText.Contains("sentenceWithTarget", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeFillInTheGapRequest(AiTaskRequest request)
    {
        if (request.TaskKind == AiTaskKind.FillInTheGap)
        {
            return true;
        }

        // The joined text includes the TaskKind enum name and several wizard and material
        // parameters, and the keywords cover English and German spellings.
        return ContainsAny(string.Join(" ", request.TaskKind, request.Subject, request.OutputFormat, request.UserInstructions, request.ItemsText, GetParameter(request, "WizardId"), GetParameter(request, "LiveWizardId"), GetParameter(request, "WizardTitle"), GetParameter(request, "MaterialType"), GetParameter(request, "GeneratedMaterialType"), GetParameter(request, "IntendedSkeletonId")), "fill-in", "fill in", "gap fill", "gap-fill", "cloze", "lueckentext", "luecke", "lücke");
    }

    /// <summary>
    /// Every path returns a result object, and a null Output in it means failure. A good parse that
    /// renders items may get a top-up for missing items. A parse that renders nothing gets one
    /// repair call, and an unparsable text gets one compact repair call. The repaired text is then
    /// ingested and rendered again.
    /// </summary>
    private async Task<FillInTheGapStructuredDraftPipelineResult?> TryBuildFillInTheGapOutputFromStructuredDraftAsync(AiTaskRequest request, AiProviderOptions options, AiTaskResult initialResult)
    {
        MarkFillInTheGapStructuredDraftRequested(initialResult.DebugSnapshot);
        AiOutputIngestionResult<FillInTheGapStructuredDraft> ingestion = GetAiOutputIngestionService().Ingest<FillInTheGapStructuredDraft>(initialResult.OutputText, request.TaskKind);
        initialResult.DebugSnapshot.ApplyOutputIngestion(ingestion);
        // JSON repair counts as attempted when ingestion applied repair actions or the first parse
        // failed. It counts as succeeded only if it was attempted and ingestion finally worked.
        bool jsonRepairAttempted = ingestion.RepairActions.Count > 0 || ingestion.InitialParseError != null;
        bool jsonRepairSucceeded = ingestion.Success && jsonRepairAttempted;
        string parseError = ingestion.TechnicalError ?? ingestion.SafeUserMessage;
        if (ingestion.Success && ingestion.Value != null)
        {
            FillInTheGapStructuredDraftRenderResult renderResult = FillInTheGapStructuredDraftRenderer.Render(ingestion.Value, request);
            UpdateFillInTheGapStructuredDraftDebugSnapshot(initialResult.DebugSnapshot, parsed: true, renderResult, usedDirectSchemaFallback: false);
            if (renderResult.Output != null)
            {
                // A non-positive requested count defaults to 8. For example, a count of 0 with 5
                // valid items means 5 < 8, so a top-up is tried and any partial message reads "5
                // of 8".
                int requestedItemCount = ((request.RequestedItemCount > 0) ? request.RequestedItemCount : 8);
                // The top-up runs only when at least one item is valid. An output with zero valid
                // items goes straight to the result below.
                if (renderResult.ValidItemCount > 0 && renderResult.ValidItemCount < requestedItemCount)
                {
                    StatusText = "Structured Fill-in-the-Gap draft was short. Trying targeted top-up repair...";
                    // A null top-up result falls through to return the partial render, so the
                    // items already rendered are not lost.
                    FillInTheGapStructuredDraftPipelineResult? fillInTheGapStructuredDraftPipelineResult = await TryTopUpFillInTheGapStructuredDraftAsync(request, options, ingestion.Value, renderResult);
                    if (fillInTheGapStructuredDraftPipelineResult != null)
                    {
                        return fillInTheGapStructuredDraftPipelineResult;
                    }
                }

                // RepairAttempted stays false because no repair call reached this point. The
                // message says whether the item count fell short.
                return new FillInTheGapStructuredDraftPipelineResult(renderResult.Output, (renderResult.ValidItemCount < requestedItemCount) ? $"Generated partial Fill-in-the-Gap material from structured draft ({renderResult.ValidItemCount} of {requestedItemCount} requested items)." : "Generated Fill-in-the-Gap material from structured draft.", string.Empty, renderResult, initialResult, RepairAttempted: false, RepairSucceeded: false, jsonRepairAttempted, jsonRepairSucceeded);
            }

            StatusText = "Generated structured Fill-in-the-Gap draft was invalid. Trying one targeted draft repair...";
            // The repair call gets the original output text and a guardrail result built from the
            // render warnings, so the model sees why the draft failed.
            AiTaskResult draftGuardrailResult = await TryRepairAiOutputAsync(request, options, initialResult.OutputText, BuildFillInTheGapStructuredDraftGuardrailResult(renderResult, "Structured draft rendered no usable items. " + string.Join("; ", renderResult.Warnings)));
            if (draftGuardrailResult.Success)
            {
                ApplyAiDebugSnapshot(draftGuardrailResult);
                // The repaired result has a new debug snapshot, so the draft marker is set on it
                // again before ingesting.
                MarkFillInTheGapStructuredDraftRequested(draftGuardrailResult.DebugSnapshot);
                AiOutputIngestionResult<FillInTheGapStructuredDraft> draftGuardrailIngestion = GetAiOutputIngestionService().Ingest<FillInTheGapStructuredDraft>(draftGuardrailResult.OutputText, request.TaskKind);
                draftGuardrailResult.DebugSnapshot.ApplyOutputIngestion(draftGuardrailIngestion);
                bool jsonRepairAttempted2 = draftGuardrailIngestion.RepairActions.Count > 0 || draftGuardrailIngestion.InitialParseError != null;
                bool jsonRepairSucceeded2 = draftGuardrailIngestion.Success && jsonRepairAttempted2;
                if (draftGuardrailIngestion.Success && draftGuardrailIngestion.Value != null)
                {
                    FillInTheGapStructuredDraftRenderResult renderResult2 = FillInTheGapStructuredDraftRenderer.Render(draftGuardrailIngestion.Value, request);
                    UpdateFillInTheGapStructuredDraftDebugSnapshot(draftGuardrailResult.DebugSnapshot, parsed: true, renderResult2, usedDirectSchemaFallback: false);
                    if (renderResult2.Output != null)
                    {
                        return new FillInTheGapStructuredDraftPipelineResult(renderResult2.Output, "Generated Fill-in-the-Gap material from repaired structured draft.", string.Empty, renderResult2, draftGuardrailResult, RepairAttempted: true, RepairSucceeded: true, jsonRepairAttempted2, jsonRepairSucceeded2);
                    }

                    // The repaired draft parsed but still rendered nothing: this returns failure
                    // with the repair's own warnings.
                    return new FillInTheGapStructuredDraftPipelineResult(null, "Structured Fill-in-the-Gap draft repair rendered no usable items.", string.Join("; ", renderResult2.Warnings), renderResult2, draftGuardrailResult, RepairAttempted: true, RepairSucceeded: false, jsonRepairAttempted2, jsonRepairSucceeded2);
                }
            }

            // Reached when the repair call failed or its text did not parse. It reports the repair
            // result if the call succeeded, else the initial one. The JSON flags come from the
            // first ingestion.
            return new FillInTheGapStructuredDraftPipelineResult(null, "Structured Fill-in-the-Gap draft rendered no usable items.", string.Join("; ", renderResult.Warnings), renderResult, draftGuardrailResult.Success ? draftGuardrailResult : initialResult, RepairAttempted: true, RepairSucceeded: false, jsonRepairAttempted, jsonRepairSucceeded);
        }

        // A placeholder render result with zero counts, whose only warning is the parse error. It
        // feeds both the debug snapshot and the repair guardrail.
        FillInTheGapStructuredDraftRenderResult renderResult3 = new FillInTheGapStructuredDraftRenderResult(null, 0, 0, 0, new[] { parseError ?? "Structured draft JSON could not be parsed." }, Array.Empty<string>());
        UpdateFillInTheGapStructuredDraftDebugSnapshot(initialResult.DebugSnapshot, parsed: false, renderResult3, usedDirectSchemaFallback: false);
        StatusText = "Structured Fill-in-the-Gap draft JSON could not be parsed. Trying one compact draft repair...";
        AiTaskResult parseRepairResult = await TryRepairAiOutputAsync(request, options, initialResult.OutputText, BuildFillInTheGapStructuredDraftGuardrailResult(renderResult3, parseError ?? "Structured draft JSON could not be parsed."));
        if (parseRepairResult.Success)
        {
            ApplyAiDebugSnapshot(parseRepairResult);
            MarkFillInTheGapStructuredDraftRequested(parseRepairResult.DebugSnapshot);
            AiOutputIngestionResult<FillInTheGapStructuredDraft> parseRepairIngestion = GetAiOutputIngestionService().Ingest<FillInTheGapStructuredDraft>(parseRepairResult.OutputText, request.TaskKind);
            parseRepairResult.DebugSnapshot.ApplyOutputIngestion(parseRepairIngestion);
            bool repairJsonAttempted = parseRepairIngestion.RepairActions.Count > 0 || parseRepairIngestion.InitialParseError != null;
            bool repairJsonSucceeded = parseRepairIngestion.Success && repairJsonAttempted;
            if (parseRepairIngestion.Success && parseRepairIngestion.Value != null)
            {
                FillInTheGapStructuredDraftRenderResult renderResult4 = FillInTheGapStructuredDraftRenderer.Render(parseRepairIngestion.Value, request);
                UpdateFillInTheGapStructuredDraftDebugSnapshot(parseRepairResult.DebugSnapshot, parsed: true, renderResult4, usedDirectSchemaFallback: false);
                if (renderResult4.Output != null)
                {
                    // The same top-up rule as on the first pass, applied to the repaired draft,
                    // though without a status message before it.
                    int requestedItemCount2 = ((request.RequestedItemCount > 0) ? request.RequestedItemCount : 8);
                    if (renderResult4.ValidItemCount > 0 && renderResult4.ValidItemCount < requestedItemCount2)
                    {
                        FillInTheGapStructuredDraftPipelineResult? fillInTheGapStructuredDraftPipelineResult2 = await TryTopUpFillInTheGapStructuredDraftAsync(request, options, parseRepairIngestion.Value, renderResult4);
                        if (fillInTheGapStructuredDraftPipelineResult2 != null)
                        {
                            return fillInTheGapStructuredDraftPipelineResult2;
                        }
                    }

                    return new FillInTheGapStructuredDraftPipelineResult(renderResult4.Output, "Generated Fill-in-the-Gap material from compact repaired structured draft.", string.Empty, renderResult4, parseRepairResult, RepairAttempted: true, RepairSucceeded: true, repairJsonAttempted, repairJsonSucceeded);
                }
            }
        }

        // Final parse failure. The JSON repair flags reported are those of the initial ingestion,
        // not the repair's.
        return new FillInTheGapStructuredDraftPipelineResult(null, "Structured Fill-in-the-Gap draft JSON could not be parsed.", parseError ?? "Structured draft JSON could not be parsed.", renderResult3, parseRepairResult.Success ? parseRepairResult : initialResult, RepairAttempted: true, RepairSucceeded: false, jsonRepairAttempted, jsonRepairSucceeded);
    }

    /// <summary>
    /// Unlike the draft pipeline, a parse failure returns at once without a repair call. A valid
    /// plan renders directly. An invalid plan gets one repair; if that fails, the result is a safe
    /// fallback built only from the items that passed validation.
    /// </summary>
    private async Task<GapFillPlanPipelineResult?> TryBuildFillInTheGapOutputFromPlanAsync(AiTaskRequest request, AiProviderOptions options, AiTaskResult initialResult)
    {
        AiOutputIngestionResult<GapFillPlan> ingestion = GetAiOutputIngestionService().Ingest<GapFillPlan>(initialResult.OutputText, request.TaskKind);
        initialResult.DebugSnapshot.ApplyOutputIngestion(ingestion);
        bool jsonRepairAttempted = ingestion.RepairActions.Count > 0 || ingestion.InitialParseError != null;
        bool jsonRepairSucceeded = ingestion.Success && jsonRepairAttempted;
        string technicalError = ingestion.TechnicalError ?? ingestion.SafeUserMessage;
        if (!ingestion.Success || ingestion.Value == null)
        {
            return new GapFillPlanPipelineResult(null, "GapPlan JSON could not be parsed.", technicalError ?? "GapPlan JSON could not be parsed.", null, initialResult, RepairAttempted: false, RepairSucceeded: false, jsonRepairAttempted, jsonRepairSucceeded, WarningOnlyFallback: false);
        }

        GapFillPlanValidationResult validation = GapFillPlanValidator.Validate(ingestion.Value, request);
        if (validation.IsValid)
        {
            // The guardrail slot is null because validation passed and there is nothing to report.
            return new GapFillPlanPipelineResult(GapFillPlanRenderer.Render(ingestion.Value, request), "Generated Fill-in-the-Gap material from validated GapPlan.", string.Empty, null, initialResult, RepairAttempted: false, RepairSucceeded: false, jsonRepairAttempted, jsonRepairSucceeded, WarningOnlyFallback: false);
        }

        StatusText = "Generated GapPlan was invalid. Trying one targeted plan repair...";
        // The guardrail result built from the validation tells the repair call which plan rules
        // failed.
        AiTaskResult repairResult = await TryRepairAiOutputAsync(request, options, initialResult.OutputText, BuildGapFillPlanGuardrailResult(validation));
        if (repairResult.Success)
        {
            ApplyAiDebugSnapshot(repairResult);
            AiOutputIngestionResult<GapFillPlan> repairedIngestion = GetAiOutputIngestionService().Ingest<GapFillPlan>(repairResult.OutputText, request.TaskKind);
            repairResult.DebugSnapshot.ApplyOutputIngestion(repairedIngestion);
            bool jsonRepairAttempted2 = repairedIngestion.RepairActions.Count > 0 || repairedIngestion.InitialParseError != null;
            bool jsonRepairSucceeded2 = repairedIngestion.Success && jsonRepairAttempted2;
            if (repairedIngestion.Success && repairedIngestion.Value != null)
            {
                GapFillPlanValidationResult repairedValidation = GapFillPlanValidator.Validate(repairedIngestion.Value, request);
                if (repairedValidation.IsValid)
                {
                    return new GapFillPlanPipelineResult(GapFillPlanRenderer.Render(repairedIngestion.Value, request), "Generated Fill-in-the-Gap material from repaired GapPlan.", string.Empty, null, repairResult, RepairAttempted: true, RepairSucceeded: true, jsonRepairAttempted2, jsonRepairSucceeded2, WarningOnlyFallback: false);
                }

                // The repaired plan parsed but was still invalid, so the fallback uses its valid
                // items. WarningOnlyFallback is true when none of its items passed.
                return new GapFillPlanPipelineResult(GapFillPlanRenderer.RenderSafeFallback(repairedIngestion.Value, repairedValidation, request), "Generated a safe Fill-in-the-Gap fallback from valid GapPlan items.", repairedValidation.ReasonSummary, BuildGapFillPlanGuardrailResult(repairedValidation), repairResult, RepairAttempted: true, RepairSucceeded: false, jsonRepairAttempted2, jsonRepairSucceeded2, repairedValidation.ValidItems.Count == 0);
            }
        }

        // Reached when the repair call failed or its output did not parse. The fallback renders
        // from the original plan and its validation, and WarningOnlyFallback is true when zero
        // items were valid.
        return new GapFillPlanPipelineResult(GapFillPlanRenderer.RenderSafeFallback(ingestion.Value, validation, request), "Generated a safe Fill-in-the-Gap fallback from valid GapPlan items.", validation.ReasonSummary, BuildGapFillPlanGuardrailResult(validation), repairResult.Success ? repairResult : initialResult, RepairAttempted: true, RepairSucceeded: false, jsonRepairAttempted, jsonRepairSucceeded, validation.ValidItems.Count == 0);
    }
}
