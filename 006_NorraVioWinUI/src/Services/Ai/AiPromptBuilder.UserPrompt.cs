/*
 * Builds the prompt text sent to the model for teaching-material tasks, either through a
 * registry-chosen material prompt profile or through hand-assembled prompts.
 * TryBuildWithMaterialPromptProfiles tries the profile path first and returns false so the caller
 * can use another path, while BuildUserPrompt picks a prompt builder by task kind and hands back
 * the names of the rule fragments it included. Compact prompts are assembled as titled sections,
 * one set for fresh generation and a shorter set for repairing a previous output. Several helpers
 * write flags and resolved values into request.Parameters, so building a prompt also changes the
 * request. Compact prompts require FinalResolvedLanguageContract to be set beforehand.
 */
using System.Text;
using NorraVio.WinUI.Models;

using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Prompting;
using NorraVio.WinUI.Services.Ai.Prompting.Profiles;
// Resolves final language and cognitive proficiency directives at prompt time.
// Uses FinalResolvedLanguageContract.
namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiPromptBuilder
{
    /// <summary>
    /// Returns true only when a non-legacy profile produced a package; false means "use another
    /// prompt path", both when the feature option is off and when the registry resolves the legacy
    /// profile.
    /// </summary>
    private bool TryBuildWithMaterialPromptProfiles(
        AiTaskRequest request,
        ContextBundle contextBundle,
        out PromptPackage? promptPackage)
    {
        // Cleared first so every early false return leaves the out value null.
        promptPackage = null;

        if (!AiPromptArchitectureOptions.EnableMaterialPromptProfiles)
        {
            return false;
        }

        try
        {
            // The same prompt context is passed to profile resolution and to spec building, so
            // both decisions see one consistent view of the request.
            var promptContext = PromptBuildContextFactory.Create(request, contextBundle);
            var registry = new MaterialPromptProfileRegistry();
            var profile = registry.Resolve(request, promptContext);
            // The legacy profile is treated as "no profile", handing the request back to the
            // caller's own builder instead of building a package from it.
            if (profile is LegacyMaterialPromptProfile)
            {
                return false;
            }

            // The spec carries the section list and the contract objects whose ids are copied into
            // diagnostics further down.
            var spec = profile.BuildPromptSpec(request, promptContext);
            promptPackage = new PromptPackageBuilder().Build(spec, request, contextBundle, profile.Id);
            // When comparison diagnostics are on, a second package is built through
            // BuildPromptLegacy for the same request, purely so its length and token estimate can
            // be recorded next to the profile package.
            if (AiPromptArchitectureOptions.EnablePromptProfileComparisonDiagnostics)
            {
                ApplyPromptProfileComparisonDiagnostics(promptPackage, BuildPromptLegacy(request, contextBundle), spec, profile.Id);
            }

            // If the diagnostics step throws, promptPackage is already assigned yet the method
            // returns false, so callers go by the return value rather than by the out value.
            return true;
        }
        catch (Exception exception)
            when (MatchingPromptProfile.HasCanonicalMatchingIdentity(request)
                  && AiPromptArchitectureOptions.EnableMatchingPromptProfile)
        {
            // The exception filter runs before unwinding, so for a request with the canonical
            // Matching identity and the Matching profile enabled, any failure surfaces as this
            // wrapped exception instead of a silent false.
            throw new InvalidOperationException(
                "The canonical Matching prompt contract failed. Legacy fallback is disabled for this dedicated profile.",
                exception);
        }
        catch
        {
            // Every other exception is swallowed and reported as false, letting the caller build
            // the prompt another way.
            return false;
        }
    }

    /// <summary>
    /// Marks the package as profile-built and records the contract ids plus side-by-side size
    /// figures, with the legacy package serving only as a measurement.
    /// </summary>
    private static void ApplyPromptProfileComparisonDiagnostics(
        PromptPackage profilePackage,
        PromptPackage legacyPackage,
        MaterialPromptSpec spec,
        string profileId)
    {
        // Set together so the two selection flags never disagree on this package.
        profilePackage.MaterialPromptProfileSelected = true;
        profilePackage.MaterialPromptLegacySelected = false;
        profilePackage.MaterialPromptProfileId = profileId;
        profilePackage.MaterialPromptProfileInputContractId = spec.InputContract.Id;
        profilePackage.MaterialPromptProfileOutputContractId = spec.OutputContract.Id;
        profilePackage.MaterialPromptProfileParserContractId = spec.ParserContract.Id;
        profilePackage.MaterialPromptProfileValidationPolicyId = spec.ValidationPolicy.Id;
        profilePackage.MaterialPromptProfileRepairPolicyId = spec.RepairPolicy.Id;
        profilePackage.MaterialPromptProfileRendererContractId = spec.RendererContract.Id;
        profilePackage.MaterialPromptProfileDiagnosticsContractId = spec.DiagnosticsContract.Id;
        // Character counts come from FullPromptPreview; token figures reuse each package's own
        // EstimatedInputTokens, so both packages are measured the same way.
        profilePackage.MaterialPromptLegacyCharCount = legacyPackage.FullPromptPreview.Length;
        profilePackage.MaterialPromptLegacyApproxTokenCount = legacyPackage.EstimatedInputTokens;
        profilePackage.MaterialPromptProfileCharCount = profilePackage.FullPromptPreview.Length;
        profilePackage.MaterialPromptProfileApproxTokenCount = profilePackage.EstimatedInputTokens;
        profilePackage.MaterialPromptProfileLargestSections = BuildProfileLargestSectionsSummary(spec);
    }

    /// <summary>
    /// Produces a compact size report of at most the five longest non-blank sections, joined with
    /// "; ".
    /// </summary>
    private static string BuildProfileLargestSectionsSummary(MaterialPromptSpec spec)
    {
        // The token figure is characters divided by four, with a floor of one: a 1000-character
        // "Rules" section gives "Rules=250t/1000c", and a 3-character section gives "X=1t/3c". If
        // no section has content, the result is an empty string.
        return string.Join(
            "; ",
            spec.Sections
                .Where(section => !string.IsNullOrWhiteSpace(section.Content))
                .OrderByDescending(section => section.Content.Length)
                .Take(5)
                .Select(section => $"{section.Name}={Math.Max(1, section.Content.Length / 4)}t/{section.Content.Length}c"));
    }

    /// <summary>
    /// The raw string literal strips the indentation that comes before the closing quotes, so the
    /// model receives the lines without leading spaces.
    /// </summary>
    private static string BuildSystemPrompt()
    {
        return """
        You are NorraVio, an assistant for creating classroom-ready teaching materials.
        Follow the teacher's request, the subject context, the target audience, and the requested output format.
        Return only the requested output.
        """;
    }
    /// <summary>
    /// System prompt used for student-work feedback; it asks for sectioned plain text rather than
    /// JSON and forbids grades, so output handling for this task has to expect that shape.
    /// </summary>
    private static string BuildStudentWorkFeedbackSystemPrompt()
    {
        return """
        You are NorraVio, helping a teacher review filtered student work with diagnostic precision.
        Inspect the actual text and provided reference evidence; then write a restrained feedback draft as sectioned plain text with the requested fixed headings. Do not return JSON.
        Never invent errors or improvement needs. A correct response needs no criticism: use 'No significant errors identified.'
        Only label a claim as a factual error when it contradicts reliable evidence; an omission is a separate task-fulfilment finding.
        Preserve correct facts and valid grammatical alternatives in every correction. Do not prescribe a different tense solely because an event is historical.
        Support every negative assessment with a concrete verified finding. Keep praise proportionate, the tone professional and all provided criteria represented under their exact supplied names; distinguish these from task subrequirements. Return FINAL OUTPUT ONLY, without analysis traces or self-critique notes.
        Do not award grades, scores, points, rubric levels or pass/fail decisions. The teacher reviews the draft.
        """;
    }

    /// <summary>
    /// Fixed developer prompt that always includes all four rules, unlike the multiple-choice
    /// variant below, which adds the metadata and privacy rules only when they apply.
    /// </summary>
    private static string BuildDeveloperPrompt()
    {
        return """
        Keep output clear, editable, age-appropriate, and usable in class.
        Use source context when it is available and relevant.
        Do not claim to have read metadata-only files.
        Do not include private student information.
        """;
    }

    private static string BuildSectionedPlainTextMultipleChoiceSystemPrompt()
    {
        return """
        You are NorraVio, an assistant for creating classroom-ready teaching materials.
        Follow the teacher request, target audience, source material, and requested output format.
        Return only the requested output.
        """;
    }

    /// <summary>
    /// Adds the metadata-only rule only when the context bundle has metadata-only items, and the
    /// privacy rule only when privacy-relevant context is found. It then records which rules were
    /// included in request.Parameters.
    /// </summary>
    private static string BuildSectionedPlainTextMultipleChoiceDeveloperPrompt(
        AiTaskRequest request,
        ContextBundle contextBundle)
    {
        var lines = new List<string>
        {
            "Keep output clear, editable, age-appropriate, and usable in class."
        };

        // Both checks are computed once and reused for the lines and for the recorded flags, so
        // the flags always match the text that is returned.
        var hasMetadataOnlyContext = HasMetadataOnlyContext(contextBundle);
        var privacyRelevant = HasPrivacyRelevantContext(request, contextBundle);

        if (hasMetadataOnlyContext)
        {
            lines.Add("Do not claim to have read metadata-only files.");
        }

        if (privacyRelevant)
        {
            lines.Add("Do not include private student information.");
        }

        // These writes change the caller's request; the recorded values are "True" or "False" as
        // produced by bool.ToString.
        request.Parameters["PromptSlimmingV04Applied"] = bool.TrueString;
        request.Parameters["MetadataOnlyRuleIncluded"] = hasMetadataOnlyContext.ToString();
        request.Parameters["PrivateInfoRuleIncluded"] = privacyRelevant.ToString();

        // Lines are joined with Environment.NewLine, so the separator depends on the platform.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Folds text for loose matching: lowercases with the invariant culture, spells out the German
    /// umlauts and ß, then turns every character that is not a letter, whitespace, comma, semicolon
    /// or colon into a space.
    /// </summary>
    private static string NormalizeGapFillSearchText(string value)
    {
        // Replacing ß with two letters changes the length, so positions in the result do not map
        // back to the input; for example "Straße-1!" becomes "strasse" followed by three spaces.
        var normalized = value
            .ToLowerInvariant()
            .Replace("ä", "ae", StringComparison.Ordinal)
            .Replace("ö", "oe", StringComparison.Ordinal)
            .Replace("ü", "ue", StringComparison.Ordinal)
            .Replace("ß", "ss", StringComparison.Ordinal)
            .Replace("ä", "ae", StringComparison.Ordinal)
            .Replace("ö", "oe", StringComparison.Ordinal)
            .Replace("ü", "ue", StringComparison.Ordinal);

        // \p{L} matches letters in any script, so accented letters other than the replaced umlauts
        // are kept as they are, while digits and other punctuation each become one space.
        return System.Text.RegularExpressions.Regex.Replace(
            normalized,
            @"[^\p{L}\s,;:]",
            " ",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Copies the resolved proficiency profile into request.Parameters as plain strings, so later
    /// prompt sections and diagnostics can read them without the profile object.
    /// </summary>
    private static void ApplyProficiencyProfileToRequest(
        AiTaskRequest request,
        LanguageAndCognitiveProficiencyProfile profile)
    {
        request.Parameters["ProficiencyProfileResolved"] = bool.TrueString;
        request.Parameters["ResolvedProficiencyProfileLabel"] = profile.ResolvedProfileLabel;
        // Each input is written as "Name=value" and the entries are joined with "; ".
        request.Parameters["ProficiencyProfileResolutionInputs"] = string.Join(
            "; ",
            new[]
            {
                $"Subject={profile.Subject}",
                $"TargetLanguage={profile.TargetLanguage}",
                $"ClassroomLanguage={profile.ClassroomLanguage}",
                $"GradeLevel={profile.GradeLevel}",
                $"LearningYear={profile.ApproximateLearningYear}",
                $"PerformanceLevel={profile.PerformanceLevel}",
                $"Differentiation={profile.DifferentiationLevel}",
                $"Resolution={profile.ProfileResolutionDebug}",
            }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // Holds the whole debug string when it contains the "DifferentiationAdjustment=" marker
        // (the match ignores case), and an empty string otherwise.
        request.Parameters["DifferentiationAdjustmentApplied"] = profile.ProfileResolutionDebug.Contains(
            "DifferentiationAdjustment=",
            StringComparison.OrdinalIgnoreCase)
            ? profile.ProfileResolutionDebug
            : string.Empty;
        request.Parameters["LanguageComplexityInstruction"] = profile.LanguageComplexityInstruction;
        request.Parameters["SentenceComplexityInstruction"] = profile.SentenceComplexityInstruction;
        request.Parameters["QuestionComplexityInstruction"] = profile.QuestionComplexityInstruction;
        request.Parameters["AnswerComplexityInstruction"] = profile.AnswerComplexityInstruction;
        request.Parameters["CognitiveDemandInstruction"] = profile.CognitiveDemandInstruction;
        request.Parameters["UseSourceVocabularyInstruction"] = profile.UseSourceVocabularyInstruction;
        request.Parameters["TeacherConstraintInstruction"] = profile.TeacherConstraintInstruction;
        // The ClassroomProficiencyReference* keys and the ProficiencyContext* keys are filled from
        // the same profile properties, so each pair holds identical values.
        request.Parameters["ClassroomProficiencyReferenceIncluded"] = profile.ProficiencyContextIncluded.ToString();
        request.Parameters["ClassroomProficiencyReferenceTitles"] = string.Join(", ", profile.ProficiencyContextTitles);
        request.Parameters["ProficiencyContextIncluded"] = profile.ProficiencyContextIncluded.ToString();
        // Invariant culture keeps the numbers free of culture-specific digit grouping when they
        // are read back as text.
        request.Parameters["ProficiencyContextItemCount"] = profile.ProficiencyContextItemCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ProficiencyContextTitles"] = string.Join(", ", profile.ProficiencyContextTitles);
        request.Parameters["ProficiencyContextBudgetTokens"] = profile.ProficiencyContextBudgetTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ProficiencyContextSelectionReason"] = profile.ProficiencyContextSelectionReason;
        request.Parameters["ContextReferenceSummary"] = profile.ContextReferenceSummary;
        // "True" when either MustHave or MustNotHave contains any non-whitespace text.
        request.Parameters["TeacherConstraintsDetected"] = (!string.IsNullOrWhiteSpace(request.MustHave) || !string.IsNullOrWhiteSpace(request.MustNotHave)).ToString();
        // Null addressing mode and formality become empty strings, so these keys always exist
        // after this call.
        request.Parameters["ResolvedInstructionAddressingMode"] = request.AddressingMode ?? string.Empty;
        request.Parameters["ResolvedInstructionFormality"] = request.FormalityLevel ?? string.Empty;
    }

/// <summary>
/// Chooses a prompt builder in a fixed order and sets promptFragments to the rule-fragment names
/// that match the text it returns. Order matters: worksheet drafts are handled first, compact
/// material is checked before lean material, and only then do the remaining task kinds get their
/// own builders. Anything left falls through to a generic prompt of labelled lines.
/// </summary>
private static string BuildUserPrompt(AiTaskRequest request, ContextBundle contextBundle, MaterialOutputSkeleton? dedicatedSkeleton, out IReadOnlyList<string> promptFragments)
    {
        if (request.TaskKind == AiTaskKind.WorksheetDraft)
        {
            // A lean worksheet prompt always carries three base fragments; the others are added
            // only when the request or context gives them something to say.
            if (IsLeanWorksheetPrompt(request))
            {
                var worksheetFragments = new List<string>
                {
                    "WorksheetDraftRulesLean",
                    "StructuredJsonRulesLean",
                    "CompactMaterialDescriptorRules"
                };
                if (HasHardConstraints(request))
                {
                    worksheetFragments.Add("HardConstraints");
                }

                if (HasLevelOrLanguageInfo(request))
                {
                    worksheetFragments.Add("GenerationLevelPolicyLean");
                }

                if (HasNonGeneratedUsableContext(contextBundle))
                {
                    worksheetFragments.Add("ContextRulesLean");
                }

                if (HasRequestedActivityIntents(request))
                {
                    worksheetFragments.Add("WorksheetActivityIntentMapping");
                }

                promptFragments = worksheetFragments;
                return BuildWorksheetDraftPromptLean(request, contextBundle);
            }

            // The non-lean worksheet path reports a fixed fragment list whatever the request
            // contains.
            promptFragments = new[]
            {
                "WorksheetDraftRules",
                "ContextRules",
                "HardConstraints"
            };
            return BuildWorksheetDraftPrompt(request, contextBundle);
        }

        // Checked before IsLeanMaterialPrompt, so text comprehension, gap-fill, multiple choice,
        // evaluation drafts and sectioned plain-text multiple choice always take the compact path,
        // even if they would also qualify as lean.
        if (IsCompactMaterialPrompt(request))
        {
            promptFragments = BuildCompactMaterialPromptFragments(request, contextBundle, dedicatedSkeleton);
            return BuildCompactPrompt(request, contextBundle, dedicatedSkeleton);
        }

        if (IsLeanMaterialPrompt(request))
        {
            promptFragments = BuildLeanMaterialPromptFragments(request, contextBundle, dedicatedSkeleton);
            return BuildMaterialDraftPromptLean(request, contextBundle, dedicatedSkeleton);
        }

        if (request.TaskKind == AiTaskKind.MaterialVariation)
        {
            promptFragments = new[]
            {
                "MaterialVariationRules",
                "CommonMaterialRules",
                "ContextRules",
                "HardConstraints"
            };
            return BuildMaterialVariationPrompt(request, contextBundle);
        }

        if (request.TaskKind == AiTaskKind.LessonPlanDraft)
        {
            promptFragments = new[]
            {
                "LessonPlanRules",
                "ContextRules",
                "HardConstraints"
            };
            return BuildLessonPlanDraftPrompt(request, contextBundle);
        }

        if (request.TaskKind == AiTaskKind.WorksheetToLessonPlan)
        {
            promptFragments = new[]
            {
                "WorksheetToLessonPlanRules",
                "CompactMaterialDescriptorRules",
                "StructuredJsonRulesLean",
                "HardConstraints"
            };
            return BuildWorksheetToLessonPlanPrompt(request, contextBundle);
        }

        if (request.TaskKind == AiTaskKind.TeachingMaterialReview)
        {
            promptFragments = new[]
            {
                "TeachingMaterialReviewRules",
                "ContextRules",
                "EvaluationSafetyRules"
            };
            return BuildTeachingMaterialReviewPrompt(request, contextBundle);
        }

        // The feedback builder receives only the request and no context bundle.
        if (request.TaskKind == AiTaskKind.StudentWorkFeedbackDraft)
        {
            promptFragments = new[] { "StudentWorkFeedbackRules", "EvaluationSafetyRules", "PrivacyPassRules" };
            return BuildStudentWorkFeedbackDraftPrompt(request);
        }

        // Generic fallback: fragment names are appended in the same order as the matching blocks
        // are written to the prompt.
        var fragments = new List<string>
        {
            "CommonMaterialRules"
        };

        var prompt = new StringBuilder();

        // The enum name is written as it is, for example "Task kind: LessonPlanDraft".
        prompt.AppendLine($"Task kind: {request.TaskKind}");

        AppendLanguageContractLean(
            prompt,
            request);
        AppendPromptFacingParameterSection(prompt, request);
        AppendLineIfPresent(prompt, "Subject", request.Subject);
        AppendLineIfPresent(prompt, "Classroom", request.ClassroomName);
        AppendLineIfPresent(prompt, "Grade level", request.GradeLevel);
        AppendLineIfPresent(prompt, "Institution type", request.InstitutionType);
        AppendLineIfPresent(prompt, "Performance level", request.PerformanceLevel);
        AppendCommunicationStyle(prompt, request);
        AppendLineIfPresent(prompt, "School year", request.SchoolYear);
        AppendLineIfPresent(prompt, "Term", request.Term);
        AppendLineIfPresent(prompt, "Sequence", request.SequenceTitle);
        AppendLineIfPresent(prompt, "Lesson", request.LessonTitle);
        AppendLineIfPresent(prompt, "Approximate age range", request.ApproximateAgeRange);
        AppendLineIfPresent(prompt, "Target group", request.TargetGroup);
        AppendLineIfPresent(prompt, "Learning objective", request.LearningObjective);
        AppendLineIfPresent(prompt, "Evaluation objectives", request.EvaluationObjectives);
        AppendLineIfPresent(prompt, "Difficulty level", request.DifficultyLevel);
        AppendLineIfPresent(prompt, "Tone", request.Tone);
        AppendLineIfPresent(prompt, "Output format", request.OutputFormat);

        // Structured-output material tasks skip the requested-output-parts section here; the three
        // Include lines below are written for every task on this path.
        if (!IsMaterialStructuredOutputTask(request.TaskKind))
        {
            AppendRequestedOutputPartsSection(prompt, request);
        }

        AppendLevelAndLanguageConstraints(
            prompt,
            request,
            contextBundle);

        // Zero or negative counts are left out, but a secondary count is written whenever it has a
        // value, including 0.
        if (request.RequestedItemCount > 0)
        {
            prompt.AppendLine($"Requested item count: {request.RequestedItemCount}");
        }

        if (request.SecondaryItemCount.HasValue)
        {
            prompt.AppendLine($"Secondary item count: {request.SecondaryItemCount}");
        }

        AppendLineIfPresent(prompt, "Teacher instructions (task design/topic)", request.UserInstructions);
        AppendLineIfPresent(prompt, "Items Tested (mandatory test items / central text elements)", request.ItemsText);

        // The mandatory-use rule is added only when ItemsText has non-whitespace content.
        if (!string.IsNullOrWhiteSpace(request.ItemsText))
        {
            prompt.AppendLine("Every Items Tested entry is mandatory: use it as a central, meaningful element in free text, or test it explicitly in an exercise/task.");
        }

        AppendLineIfPresent(prompt, "Must-have", request.MustHave);
        AppendLineIfPresent(prompt, "Must-not-have", request.MustNotHave);
        AppendReviewGuidedRevisionPrimaryReference(prompt, request);
        AppendHardConstraintSection(prompt, request);
        AppendLanguageAndCognitiveProficiencyContract(prompt, request);
        fragments.Add("HardConstraints");
        // Output part options are derived from the request at this point and printed as True/False
        // lines.
        var outputParts = AiOutputPartOptions.FromRequest(request);
        prompt.AppendLine($"Include solutions: {outputParts.IncludeSolutions}");
        prompt.AppendLine($"Include teacher notes: {outputParts.IncludeTeacherNotes}");
        prompt.AppendLine($"Include didactic remarks: {outputParts.IncludeDidacticRemarks}");
        prompt.AppendLine();

        // AppendTaskInstruction receives the fragments list and may add its own entries before
        // "ContextRules" is appended.
        AppendTaskInstruction(prompt, request, contextBundle, fragments, dedicatedSkeleton);

        AppendContextSection(prompt, contextBundle);
        fragments.Add("ContextRules");

        promptFragments = fragments;
        return prompt.ToString();
    }

    /// <summary>
    /// Covers four task kinds plus the sectioned plain-text multiple-choice case, whatever its task
    /// kind.
    /// </summary>
    private static bool IsCompactMaterialPrompt(AiTaskRequest request)
    {
        return request.TaskKind is AiTaskKind.TextComprehension or AiTaskKind.FillInTheGap or AiTaskKind.MultipleChoice or AiTaskKind.EvaluationDraft
            || IsSectionedPlainTextMultipleChoiceRequest(request);
    }

    /// <summary>
    /// Lists the fragment names for a compact prompt. Only the first entry depends on
    /// IsRepairAttempt; every other entry is chosen from the request and context alone.
    /// </summary>
    private static IReadOnlyList<string> BuildCompactMaterialPromptFragments(
        AiTaskRequest request,
        ContextBundle contextBundle,
        MaterialOutputSkeleton? dedicatedSkeleton)
    {
        var mode = ResolveOutputMode(request);
        // The conditional empty entry is filtered out, and mode.ToString() adds the enum name of
        // the output mode, for example "PlainText".
        var fragments = new List<string>
        {
            request.IsRepairAttempt ? "CompactRepairPrompt" : "CompactFreshGenerationPrompt",
            "CompactLanguageContract",
            "CompactSubjectAudience",
            IsReadingTextRequest(request) ? "PedagogicalGenerationContext" : string.Empty,
            mode.ToString(),
            "CompactContentRules"
        }.Where(fragment => !string.IsNullOrWhiteSpace(fragment)).ToList();

        // A dedicated skeleton takes precedence; the per-kind rule fragments below are used only
        // when there is none, and at most one of them is added.
        if (dedicatedSkeleton is not null)
        {
            fragments.Add(dedicatedSkeleton.FragmentId);
        }
        else if (IsFillInTheGapRequest(request))
        {
            fragments.Add("CompactFillInTheGapRules");
        }
        else if (IsMultipleChoiceRequest(request))
        {
            fragments.Add("CompactMultipleChoiceRules");
        }
        else if (IsTextComprehensionRequest(request))
        {
            fragments.Add("CompactTextComprehensionRules");
        }

        if (!string.IsNullOrWhiteSpace(request.ItemsText))
        {
            fragments.Add("TeacherFocus");
        }

        // Didactic remarks are listed only for reading-text requests whose output options ask for
        // them.
        if (IsReadingTextRequest(request) && AiOutputPartOptions.FromRequest(request).ShouldProduceDidacticRemarks)
        {
            fragments.Add("CreateTextDidacticRemarks");
        }

        if (HasCompactDifferentiationInfo(request))
        {
            fragments.Add("CompactDifferentiation");
        }

        if (HasHardConstraints(request))
        {
            fragments.Add("TeacherConstraints");
        }

        if (HasUsableContext(contextBundle))
        {
            fragments.Add("CompactSourceEnvironment");
        }

        return fragments;
    }

    /// <summary>
    /// Repair and fresh generation share the same output mode and language contract but build
    /// different section sets.
    /// </summary>
    private static string BuildCompactPrompt(
        AiTaskRequest request,
        ContextBundle contextBundle,
        MaterialOutputSkeleton? dedicatedSkeleton)
    {
        // Repair mode follows only IsRepairAttempt.
        var promptMode = ResolvePromptMode(request);
        var mode = ResolveOutputMode(request);
        var languageContract = ResolveLanguageContract(request);
        var sections = promptMode == PromptMode.Repair
            ? BuildRepairSections(request, mode, languageContract)
            : BuildFreshGenerationSections(request, contextBundle, dedicatedSkeleton, mode, languageContract);

        return JoinSections(sections);
    }

    private static PromptMode ResolvePromptMode(AiTaskRequest request)
    {
        return request.IsRepairAttempt ? PromptMode.Repair : PromptMode.FreshGeneration;
    }

    /// <summary>
    /// Gap-plan output needs both the FillInTheGap task kind and one of the explicit parameters;
    /// for example, OutputMode "GapPlan" on a multiple-choice request falls through and yields
    /// DirectMaterialJson.
    /// </summary>
    private static MaterialOutputMode ResolveOutputMode(AiTaskRequest request)
    {
        if (request.TaskKind == AiTaskKind.FillInTheGap && IsGapPlanExplicitlyRequired(request))
        {
            return MaterialOutputMode.GapPlanJson;
        }

        // "PlainText" in either OutputFormat or the OutputMode parameter wins, ignoring case;
        // anything else, including an absent value, gives DirectMaterialJson.
        return string.Equals(request.OutputFormat, "PlainText", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(GetParameter(request, "OutputMode"), "PlainText", StringComparison.OrdinalIgnoreCase)
            ? MaterialOutputMode.PlainText
            : MaterialOutputMode.DirectMaterialJson;
    }

    /// <summary>
    /// Any one of six parameters is enough. The boolean ones are compared with bool.TrueString
    /// ignoring case, so "true" and "TRUE" both count, while "1" or "yes" do not.
    /// </summary>
    private static bool IsGapPlanExplicitlyRequired(AiTaskRequest request)
    {
        return string.Equals(GetParameter(request, "FillInTheGapOutputMode"), "GapPlan", StringComparison.OrdinalIgnoreCase)
            || string.Equals(GetParameter(request, "MaterialOutputMode"), "GapPlan", StringComparison.OrdinalIgnoreCase)
            || string.Equals(GetParameter(request, "OutputMode"), "GapPlan", StringComparison.OrdinalIgnoreCase)
            || string.Equals(GetParameter(request, "RequireGapPlan"), bool.TrueString, StringComparison.OrdinalIgnoreCase)
            || string.Equals(GetParameter(request, "UseGapPlan"), bool.TrueString, StringComparison.OrdinalIgnoreCase)
            || string.Equals(GetParameter(request, "FillInTheGapUseGapPlan"), bool.TrueString, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Precondition: the final language contract must already be resolved on the request; a null
    /// value throws instead of falling back to a default language.
    /// </summary>
    private static LanguageContract ResolveLanguageContract(AiTaskRequest request)
    {
        var resolved = request.FinalResolvedLanguageContract ?? throw new InvalidOperationException("FinalResolvedLanguageContract must be resolved before prompt construction.");
        return new LanguageContract(
            resolved.MaterialContentLanguage,
            resolved.StudentInstructionLanguage,
            resolved.TeacherFacingLanguage);
    }

    /// <summary>
    /// Sections are added in prompt order: task and priority first, then semantics, audience and
    /// language, then request, focus, context and constraints, then output rules, with the quality
    /// checks last. The reading-text sections are inserted only for reading-text requests.
    /// </summary>
    private static IReadOnlyList<PromptSection> BuildFreshGenerationSections(
        AiTaskRequest request,
        ContextBundle contextBundle,
        MaterialOutputSkeleton? dedicatedSkeleton,
        MaterialOutputMode outputMode,
        LanguageContract languageContract)
    {
        var sections = new List<PromptSection>();
        // Some builders, such as the teacher instruction priority section, return an empty string
        // when they do not apply, so AddSection receives an empty body for that title.
        AddSection(sections, "TASK", BuildTaskSection(request, dedicatedSkeleton, outputMode));
        AddSection(sections, "TEACHER INSTRUCTION PRIORITY", BuildTeacherInstructionPrioritySection(request));
        AddSection(sections, "MATERIAL SEMANTICS", BuildMaterialSemanticsSection(request));
        AddSection(sections, "SUBJECT AND AUDIENCE", BuildSubjectAndAudienceSection(request));
        AddSection(sections, "DIFFERENTIATION", BuildDifferentiationSection(request));
        AddSection(sections, "LANGUAGE CONTRACT", BuildLanguageContractSection(request, languageContract));
        if (IsReadingTextRequest(request))
        {
            AddSection(sections, "PEDAGOGICAL GENERATION CONTEXT", BuildPedagogicalGenerationContextSection(request, contextBundle));
        }

        AddSection(sections, "TEACHER REQUEST", BuildTeacherRequestSection(request));
        AddSection(sections, "TEACHER FOCUS", BuildTeacherFocusSection(request));
        // Context sections are added by a helper that receives the request as well as the bundle,
        // so it can add more than one section.
        AddCompactContextSections(sections, request, contextBundle);
        AddSection(sections, "TEACHER CONSTRAINTS", BuildTeacherConstraintsSection(request));
        AddSection(sections, "OUTPUT FIELD CONTRACT", BuildOutputFieldContractSection(request));
        AddSection(sections, "OUTPUT FORMAT", BuildOutputFormatSection(request, outputMode));
        AddSection(sections, "CONTENT RULES", BuildContentRulesSection(request, contextBundle, dedicatedSkeleton, outputMode));
        if (IsReadingTextRequest(request) && AiOutputPartOptions.FromRequest(request).ShouldProduceDidacticRemarks)
        {
            AddSection(sections, "DIDACTIC REMARKS", BuildReadingTextDidacticRemarksSection(request, contextBundle));
        }

        AddSection(sections, "QUALITY CHECK BEFORE FINAL OUTPUT", BuildQualityCheckSection(request, outputMode));
        if (IsReadingTextRequest(request))
        {
            AddSection(sections, "FINAL PEDAGOGICAL CHECK", BuildFinalPedagogicalCheckSection());
        }

        return sections;
    }

    /// <summary>
    /// A shorter section set that keeps the task, priority, language contract and output format,
    /// and adds repair reasons, repair rules and the previous output, without the generation
    /// context sections.
    /// </summary>
    private static IReadOnlyList<PromptSection> BuildRepairSections(
        AiTaskRequest request,
        MaterialOutputMode outputMode,
        LanguageContract languageContract)
    {
        var sections = new List<PromptSection>();
        AddSection(sections, "TASK", BuildRepairTaskSection(request, outputMode));
        AddSection(sections, "TEACHER INSTRUCTION PRIORITY", BuildTeacherInstructionPrioritySection(request));
        AddSection(sections, "LANGUAGE CONTRACT", BuildLanguageContractSection(request, languageContract));
        AddSection(sections, "REPAIR REASONS", BuildRepairReasonsSection(request));
        AddSection(sections, "REPAIR RULES", BuildRepairRulesSection(request, outputMode));
        AddSection(sections, "OUTPUT FORMAT", BuildOutputFormatSection(request, outputMode));

        // Sources are tried in order: the parsed JSON held for patch repair, then the previous
        // invalid gap-fill output, then the previous invalid material output.
        var previousOutput = FirstNonEmpty(
            GetParameter(request, "CurrentParsedJsonForPatchRepair"),
            GetParameter(request, "PreviousInvalidFillInTheGapOutput"),
            GetParameter(request, "PreviousInvalidMaterialOutput"));
        if (!string.IsNullOrWhiteSpace(previousOutput))
        {
            // The previous output is cut to 6000 characters and framed with triple quotes on their
            // own lines; the title says plain text only for sectioned plain-text multiple choice.
            AddSection(sections, IsSectionedPlainTextMultipleChoiceRequest(request) ? "PREVIOUS PLAIN TEXT" : "PREVIOUS JSON", "\"\"\"\n" + Truncate(previousOutput, 6000) + "\n\"\"\"");
        }
        else
        {
            // When no previous output text is stored, only the summary note is added, and it may
            // be empty.
            var previousOutputSummary = GetParameter(request, "PreviousInvalidOutputSummary");
            AddSection(sections, "PREVIOUS OUTPUT NOTE", previousOutputSummary);
        }

        // The quality check is shared with fresh generation and gets the same output mode, so both
        // prompts end with matching checks.
        AddSection(sections, "QUALITY CHECK BEFORE FINAL OUTPUT", BuildQualityCheckSection(request, outputMode));
        return sections;
    }

    /// <summary>
    /// Applies only to sectioned plain-text multiple-choice requests and returns an empty string
    /// for every other request.
    /// </summary>
    private static string BuildTeacherInstructionPrioritySection(AiTaskRequest request)
    {
        if (!IsSectionedPlainTextMultipleChoiceRequest(request))
        {
            return string.Empty;
        }

        // Records in the request that the priority block was used; this happens only for requests
        // that get the block.
        request.Parameters["TeacherInstructionPriorityApplied"] = bool.TrueString;

        var lines = new List<string>
        {
            "Teacher instructions are the highest-priority task definition.",
            "Prioritize them over inferred learning objectives, curriculum notes, source metadata, differentiation labels, and automatic task-intent guesses.",
            "Follow the teacher instructions precisely unless they conflict with safety, output format, or available source constraints.",
            "Use learning objectives only as background guidance unless the teacher explicitly asks to test them."
        };

        // Repair attempts get one extra line that limits changes to what the teacher request,
        // output format and blocking repair reasons require.
        if (request.IsRepairAttempt)
        {
            lines.Add("Teacher instructions remain the highest-priority task definition. Fix only what is needed to satisfy the teacher request, output format, and blocking repair reasons.");
        }

        return string.Join(Environment.NewLine, lines);
    }
}
