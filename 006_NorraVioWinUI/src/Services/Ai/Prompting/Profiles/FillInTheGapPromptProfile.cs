/*
 * Turns a typed gap-fill material request into a full prompt specification. CanHandle checks a
 * feature option, the task kind and the subtype registry. BuildPromptSpec checks the subtype
 * again, writes routing markers into the request's Parameters, and then picks one of two section
 * lists: a compact top-up list or the full structured-draft list. It can append a form-insertion
 * contract, then wraps the sections with fixed input, parser, validation, repair, renderer and
 * diagnostics contracts. The model is asked for sentences that each carry one [[marked]] target,
 * and the spec states that the app renders the student page and the solution itself.
 */
using System.Linq;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai.Prompting.Profiles;

public sealed class FillInTheGapPromptProfile : IMaterialTaskPromptProfile
{
    public string Id => MaterialPromptProfileIds.FillInTheGap.Value;

    /// <summary>
    /// Accepts a request only when all three hold: the gap-fill option is on, the task kind is
    /// Material, MaterialDraft or FillInTheGap, and the registry treats the request as a canonical
    /// gap-fill whose resolved subtype is a gap-fill mode.
    /// </summary>
    public bool CanHandle(AiTaskRequest request, PromptBuildContext context)
    {
        // The `is not A and not B and not C` pattern is true only when the kind matches none of
        // the three, so any other kind returns false.
        if (!AiPromptArchitectureOptions.EnableFillInTheGapPromptProfile ||
            (request.TaskKind is not AiTaskKind.Material and not AiTaskKind.MaterialDraft and not AiTaskKind.FillInTheGap))
        {
            return false;
        }

        // The && chain short-circuits, so TryResolve runs only for canonical gap-fill requests.
        return MaterialTaskSubtypeRegistry.IsCanonicalGapFillRequest(request) &&
            MaterialTaskSubtypeRegistry.TryResolve(request, out var subtype) &&
            MaterialTaskSubtypeRegistry.IsGapFillMode(subtype);
    }

    public MaterialPromptSpec BuildPromptSpec(AiTaskRequest request, PromptBuildContext context)
    {
        // The subtype check is repeated because this method can be called without CanHandle. It
        // does not re-check the option flag or the task kind, only the subtype.
        if (!MaterialTaskSubtypeRegistry.TryResolve(request, out var subtype) || !MaterialTaskSubtypeRegistry.IsGapFillMode(subtype))
        {
            throw new InvalidOperationException("FillInTheGapPromptProfile requires a registered typed Gap Fill mode.");
        }

        // These writes overwrite any existing values in the caller's request, so the request is
        // changed as a side effect. Both keys receive the same subtype value.
        request.Parameters["TaskSubtypeId"] = subtype.Value;
        request.Parameters["GapFillMode"] = subtype.Value;
        request.Parameters["PromptArchitecturePath"] = "DedicatedTypedGapFillProfile";

        // The target contract is built after the parameter writes above, so the request it
        // receives already carries the routing markers.
        var targetContract = FillInTheGapTargetContractResolver.Build(request);
        // The top-up path is chosen only when the FillInTheGapTopUpRepair parameter reads "true"
        // in any letter case. Every other request gets the full draft sections.
        var sections = IsTopUpRepair(request)
            ? BuildTopUpSections(request, context, targetContract)
            : BuildStructuredDraftSections(request, context, targetContract);

        // This reads through QuestionsToTextPromptProfile's helper, not the local GetParameter.
        // Any non-empty value adds the section, which is appended after all other sections on both
        // paths.
        var insertionMode = QuestionsToTextPromptProfile.GetParameter(request, "FormInsertionMode");
        if (!string.IsNullOrEmpty(insertionMode))
        {
            sections.Add(new PromptSection(
                "FORM INSERTION CONTRACT",
                insertionMode == "inflection"
                    ? "Test only the grammatical ending or word-form fragment. Keep the lexical stem visible and mark only the missing affix, e.g. Ils parl[[ent]] français.; answer: ent. Do not mark or answer the whole word. This applies to affixes and inflections in any selected language. In this mode the affix is the final answer form; it overrides generic whole-word and finite-form examples above. The completed word, rather than the affix alone, must have the requested grammatical tense or form."
                    : "Test a full grammatical word in context, e.g. Nous [[allons]] au cinéma.; answer: allons. Mark the complete word and leave a whole-word blank. Follow the selected language and grammar focus."));
        }

        // The input contract accepts source context but no student data. The parser, renderer and
        // diagnostics contracts are fixed literals that do not depend on the request.
        return new MaterialPromptSpec
        {
            InputContract = new MaterialInputContract
            {
                Id = "fill-in-the-gap-input-v1",
                Description = "Teacher request plus optional included teacher-side source context and explicit target controls.",
                RequiredInputs = ["task identity", "student task language", "requested item count"],
                OptionalInputs =
                [
                    "teacher instructions", "learning objective", "focus items", "source context", "target form"
                ],
                AcceptsSourceContext = true,
                AcceptsStudentData = false
            },
            SystemPrompt = BuildSystemPrompt(request),
            DeveloperPrompt = BuildDeveloperPrompt(),
            Sections = sections,
            OutputContract = BuildOutputContract(context),
            ParserContract = new MaterialParserContract
            {
                Id = "fill-in-the-gap-structured-json-no-throw-v1",
                Description = "Structured candidates are ingested through the existing no-throw structured-output boundary.",
                IngestionBoundary = "IAiOutputIngestionService<FillInTheGapStructuredDraft>",
                NoThrowRequired = true
            },
            ValidationPolicy = BuildValidationPolicy(),
            RepairPolicy = BuildRepairPolicy(),
            RendererContract = new MaterialRendererContract
            {
                Id = "fill-in-the-gap-deterministic-renderer-v1",
                Description = "The app renders studentPage and solution deterministically from validated marked-target candidates.",
                ProducedMaterialParts =
                [
                    "StudentPage", "Solution",
                    "Focus", "DidacticRemarks"
                ]
            },
            DiagnosticsContract = new MaterialProfileDiagnosticsContract
            {
                Id = "fill-in-the-gap-metadata-safe-diagnostics-v1",
                Description = "Only profile IDs, counts, token estimates, validation reasons, and section sizes are retained.",
                MetadataSafeFields =
                [
                    "profileId", "contractIds", "itemCount", "validationReasons",
                    "approximateTokenCount", "largestSectionSizes"
                ],
                RawPromptOrOutputAllowed = false
            }
        };
    }

    /// <summary>
    /// The endings-only block is appended only when FormInsertionMode is exactly "inflection". The
    /// local GetParameter turns a blank value into null, so a blank mode adds nothing here.
    /// </summary>
    private static string BuildSystemPrompt(AiTaskRequest request) =>
        "Create compact structured Fill-in-the-Gap candidate JSON only." + "\n" +
        "The app renders final studentPage and solution." +
        (GetParameter(request, "FormInsertionMode") == "inflection"
            ? "\n" + "FORM INSERTION: ENDINGS ONLY. Keep the lexical stem OUTSIDE [[...]]; answer is ONLY the ending. Example in German: Ich spiel[[e]] gern.; answer=e. Example in French: Ils parl[[ent]] français.; answer=ent. Use the selected student language. Never produce [[spiele]], [[spielen]], [[lernt]], or other whole-word targets in this mode. Generic whole-word/finite-form examples apply to the completed word, not the marked ending. Student instructions must ask for missing endings, not complete conjugated words."
            : string.Empty);

    private static string BuildDeveloperPrompt() =>
        "Follow teacher request, languages, source availability, and schema." + "\n" +
        "Do not include private student information.";

    /// <summary>
    /// Full-draft section order: task, languages, request, typed mode, context, didactic contract,
    /// gap-fill remarks, focus, teacher language, output format, and rules last. The context
    /// section gets 1200 here, while the top-up path passes 600.
    /// </summary>
    private List<PromptSection> BuildStructuredDraftSections(
        AiTaskRequest request,
        PromptBuildContext context,
        FillInTheGapTargetContract targetContract)
    {
        return
        [
            BuildTaskSection(request),
            BuildLanguagesSection(context),
            BuildRequestSection(request, context, targetContract),
            BuildModeSection(request, targetContract),
            GlobalMaterialPromptSections.BuildCompactContextSection(
                context,
                1200),
            GlobalMaterialPromptSections.BuildCompactDidacticContractSection(context),
            BuildFillInTheGapDidacticRemarksSection(context, targetContract),
            GlobalMaterialPromptSections.BuildCompactFocusContractSection(context),
            GlobalMaterialPromptSections.BuildCompactTeacherLanguageSection(context),
            BuildFillInTheGapFormatSection(context),
            BuildRulesSection()
        ];
    }

    /// <summary>
    /// The top-up prompt asks only for extra items. It sends the already-used answers so the model
    /// can avoid duplicates, and it carries its own short rule list instead of the separate rules
    /// and format sections.
    /// </summary>
    private List<PromptSection> BuildTopUpSections(
        AiTaskRequest request,
        PromptBuildContext context,
        FillInTheGapTargetContract targetContract)
    {
        // The needed count is clamped to at least 1, while ResolveCandidateCount treats a
        // non-positive count as 8. For example, RequestedItemCount 0 gives "at least 1 more" but
        // asks for 9 candidates (8+1), and RequestedItemCount 5 asks for 6 candidates.
        var requestedCount = Math.Max(1, request.RequestedItemCount);
        var candidateCount = ResolveCandidateCount(request);
        // A missing or whitespace-only parameter becomes the literal text "None." in the prompt.
        var usedAnswers = GetParameter(request, "FillInTheGapAlreadyUsedAnswers") ?? "None.";
        // The first non-blank value wins, trimmed. An explicit top-up target beats the objective,
        // item text, instructions and contract target, and if all of them are blank the Target
        // line is empty.
        var target = FirstNonEmpty(
            GetParameter(request, "FillInTheGapTopUpTarget"),
            request.LearningObjective,
            request.ItemsText,
            request.UserInstructions,
            targetContract.PrimaryTestTarget);

        return
        [
            new PromptSection("TASK",
                $$"""
                Return JSON only.

                Create {{candidateCount}} additional structured Fill-in-the-Gap candidate items. Need at least {{requestedCount}} more valid items.

                Student sentences: {{context.StudentTaskLanguage}}.
                Teacher-facing text: {{context.TeacherFacingLanguage}}.
                Subject/topic: {{FirstNonEmpty(request.Subject, context.SubjectName, "General")}}
                Target: {{target}}
                Already used answers: {{usedAnswers}}
                """),
            GlobalMaterialPromptSections.BuildCompactContextSection(
                context,
                600),
            new PromptSection("FORMAT",
                """
                Return:
                {
                  "items": [
                    {
                      "sentenceWithTarget": "sentence with exactly one [[target]]",
                      "answer": "same text as target",
                      "baseForm": "",
                      "targetDescription": ""
                    }
                  ],
                  "warnings": []
                }

                Rules:
                - Mark exactly one target with [[...]].
                - answer must equal the marked text.
                - Avoid duplicate answers.
                - For grammar tasks, [[...]] marks the final correct answer form, not the prompt/base form.
                - For grammar tasks, answer = text inside [[...]]; baseForm = infinitive/base form.
                - Never mark the infinitive when the tested answer is a conjugated/inflected form.
                - For grammar tasks with a requested tense/form, use only valid finite forms of that requested tense/form as marked answers.
                - Do not use infinitives, participles, forms from another language, or pseudo-forms as answers unless explicitly requested.
                - If unsure about an advanced form, choose a simpler verb whose correct form you know.
                - Context may provide names, topics, and sentence content, but the teacher request controls the grammatical answer target.
                - Do not write studentPage, solution, or blanks.
                - Keep JSON compact.
                """)
        ];
    }

    private static PromptSection BuildTaskSection(AiTaskRequest request)
    {
        // A non-positive count falls back to 8. For example, RequestedItemCount 10 asks for 12
        // candidates and tells the model the first 10 valid ones are rendered.
        var requestedCount = request.RequestedItemCount > 0 ? request.RequestedItemCount : 8;
        var candidateCount = ResolveCandidateCount(request);
        return new PromptSection(
            "TASK",
            $"Create compact structured Fill-in-the-Gap candidate JSON only.\nThe app renders final studentPage and solution.\n\nCreate {candidateCount} candidate items. The app will render the first {requestedCount} valid items.");
    }

    private static PromptSection BuildLanguagesSection(PromptBuildContext context) =>
        new(
            "LANGUAGES",
            $"Student sentences: {context.StudentTaskLanguage}.\nTeacher-facing text: {context.TeacherFacingLanguage}.");

    /// <summary>
    /// The request asks for more candidates than needed so that invalid ones can be dropped: 2
    /// extra on the full-draft path and 1 extra on the top-up path, both based on the same default
    /// of 8.
    /// </summary>
    private static int ResolveCandidateCount(AiTaskRequest request)
    {
        var requestedCount = request.RequestedItemCount > 0 ? request.RequestedItemCount : 8;
        return IsTopUpRepair(request) ? requestedCount + 1 : requestedCount + 2;
    }

    /// <summary>
    /// bool.TrueString is "True", and the comparison ignores case, so "true" and "TRUE" match while
    /// "1" or "yes" do not.
    /// </summary>
    private static bool IsTopUpRepair(AiTaskRequest request) =>
        string.Equals(GetParameter(request, "FillInTheGapTopUpRepair"), bool.TrueString, StringComparison.OrdinalIgnoreCase);

    private static PromptSection BuildRequestSection(
        AiTaskRequest request,
        PromptBuildContext context,
        FillInTheGapTargetContract targetContract)
    {
        // Each line falls back to a fixed default when every candidate value is blank. HintMode is
        // printed as is, with no fallback.
        var lines = new List<string>
        {
            "Subject: " + FirstNonEmpty(request.Subject, context.SubjectName, "General"),
            "Audience: " + FirstNonEmpty(context.TargetAudienceSummary, "Unspecified classroom group"),
            "Teacher request: " + FirstNonEmpty(request.UserInstructions, context.TaskIntentSummary, "Create Fill-in-the-Gap items."),
            "Learning objective/context: " + FirstNonEmpty(request.LearningObjective, targetContract.ContextTheme, "No separate learning objective provided."),
            $"Hint mode: {targetContract.HintMode}"

        };
        return new PromptSection("REQUEST", string.Join(Environment.NewLine, lines));
    }

    private static PromptSection BuildModeSection(AiTaskRequest request, FillInTheGapTargetContract targetContract)
    {
        // The TryResolve result is ignored here. On the BuildPromptSpec path the subtype has
        // already resolved as a gap-fill mode before these sections are built.
        MaterialTaskSubtypeRegistry.TryResolve(request, out var subtype);
        // A word-bank subtype gets the shuffled-bank rule, and grammar focus gets the focus rule.
        // Every other gap-fill subtype gets the no-bank, single-answer rule.
        var rendererRule = subtype == MaterialTaskSubtypeIds.GapFillWithWordBank
            ? "Render a visible shuffled word bank. Every answer occurs in the bank exactly as often as needed; do not add distractors unless explicitly supported. The bank order must differ from solution order."
            : subtype == MaterialTaskSubtypeIds.GapFillGrammarFocus
                ? $"Every gap must test the explicit grammar focus: {QuestionsToTextPromptProfile.GetParameter(request, "GapFillGrammarFocus") ?? targetContract.PrimaryTestTarget}. Use the final inflected/conjugated form as answer; do not create vocabulary-only gaps."
                : "Do not render a word bank. Each blank must have one contextually constrained answer; list explicit accepted alternatives only when the teacher allows them.";

        return new PromptSection(
            "TYPED GAP FILL MODE",
            $"TaskSubtypeId: {subtype.Value}.{Environment.NewLine}{rendererRule}");
    }

    private static PromptSection BuildFillInTheGapDidacticRemarksSection(
        PromptBuildContext context,
        FillInTheGapTargetContract targetContract)
    {
        // When remarks are off, the section keeps its title but has an empty body instead of being
        // left out of the list.
        if (!context.OutputParts.IncludeDidacticRemarks)
        {
            return new PromptSection("FILL-IN-THE-GAP DIDACTIC REMARKS", string.Empty);
        }

        // The remarks prompt draws its target, theme and focus items from the target contract, and
        // it tells the model to write in the teacher-facing language.
        return new PromptSection(
            "FILL-IN-THE-GAP DIDACTIC REMARKS",
            $$"""
            Use the proven compact didactic shape: purpose, likely stumbling block, and one practical differentiation/classroom-use hint.
            Purpose: connect the gaps to the learning objective through sentence-level recall/application, not isolated guessing.
            Likely stumbling block: name a likely issue such as sentence context, target form choice, hint mode, distractors, or grammar-vs-content focus.
            Differentiation/classroom use: include one practical scaffold, extension, or use suggestion only when it fits.
            Ground didacticRemarks in target: {{targetContract.PrimaryTestTarget}}; context/theme: {{targetContract.ContextTheme}}; focus/items: {{targetContract.FocusItemsText}}; audience/level: {{FirstNonEmpty(context.TargetAudienceSummary, "unspecified classroom group")}}.
            Write didacticRemarks in {{context.TeacherFacingLanguage}}.
            Do not write labels inside didacticRemarks; write 1-2 natural teacher-facing sentences.
            """);
    }

    private static PromptSection BuildFillInTheGapFormatSection(PromptBuildContext context)
    {
        // The didacticRemarks line is added to the JSON template only when remarks are requested.
        // Otherwise the placeholder becomes an empty string.
        var didacticRemarksPart = context.OutputParts.IncludeDidacticRemarks
            ? Environment.NewLine + "  \"didacticRemarks\": \"one short teacher-facing note\","
            : string.Empty;
        return new PromptSection(
            "FILL-IN-THE-GAP FORMAT",
            $$"""
            {
              "title": "string",
              "studentInstruction": "string",
              "focusItems": [],
              "items": [
                {
                  "sentenceWithTarget": "sentence with exactly one [[target]]",
                  "answer": "same text as target",
                  "baseForm": "",
                  "targetDescription": ""
                }
              ],
            {{didacticRemarksPart}}
              "itemNotes": [],
              "warnings": []
            }
            """);
    }

    /// <summary>
    /// These rules ask that the answer always equal the marked text, and that grammar items mark
    /// the final inflected form while baseForm carries the infinitive.
    /// </summary>
    private static PromptSection BuildRulesSection() =>
        new(
            "RULES",
            """
            - Mark exactly one target with [[...]].
            - answer must equal the text inside [[...]].
            - Do not write studentPage, solution, or blanks.
            - Write complete short sentences.
            - For content tasks, choose important terms/concepts/events/causes/dates/source ideas, not filler words.
            - For content tasks, studentInstruction is neutral: tell learners to complete the gaps with suitable words. Do not add generic grammar-accuracy reminders.
            - Mention grammatical accuracy only when the teacher request, learning objective, selected subtype, required transformations, or language-learning contract explicitly makes form accuracy the target.
            - For grammar tasks: sentenceWithTarget must be the completed correct sentence.
            - For grammar tasks, [[...]] marks the final correct answer form, not the prompt/base form.
            - For grammar tasks, answer = text inside [[...]].
            - For grammar tasks, baseForm = infinitive/base form.
            - Never mark the infinitive when the tested answer is a conjugated/inflected form.
            - Never put the infinitive in answer unless the infinitive itself is the tested form.
            - For grammar tasks with a requested tense or form, use only valid forms of the requested tense/form as marked answers.
            - Do not use forms from another language.
            - If unsure about an advanced form, choose a simpler verb whose correct form you know.
            - Context may provide names, topics, and sentence content, but the teacher request controls the grammatical answer target.
            - Keep JSON compact.
            """);

    /// <summary>
    /// The required and optional parts are copied from the context's output-part settings, so they
    /// change with each request.
    /// </summary>
    private static MaterialOutputContract BuildOutputContract(PromptBuildContext context) =>
        new()
        {
            Id = "fill-in-the-gap-structured-draft-json-v1",
            Description = "Internal structured Fill-in-the-Gap / Cloze draft JSON. items[] holds complete sentences with exactly one [[marked target]]; the app renders studentPage and solution.",
            RequiredParts = context.OutputParts.RequiredParts,
            OptionalParts = context.OutputParts.OptionalParts,
            RequiresStructuredJson = true
        };

    /// <summary>
    /// Hard failures reject the output outright, while the warning-only reasons flag an issue but
    /// keep a usable draft.
    /// </summary>
    private static MaterialValidationPolicy BuildValidationPolicy() =>
        new()
        {
            Id = "fill-in-the-gap-validation-policy-v1",
            Description = "Preferred path validates structured sentence-target items before deterministic rendering, then runs existing final MaterialDraft sanity guardrails. Existing direct-material fallback remains in force.",
            HardFailureReasons =
            [
                "unrecoverable JSON", "no usable structured items", "missing required final studentPage after rendering",
                "missing required final solution after rendering", "zero rendered blanks", "unsafe/private content",
                "severe source/privacy violation", "model refusal"
            ],
            WarningOnlyReasons =
            [
                "one wrong-language item if otherwise usable",
                "one invalid structured item when enough valid items remain",
                "duplicate answers explicitly requested or required by the teacher-provided target",
                "minor numbering drift", "imperfect didacticRemarks language",
                "source/context not used perfectly when task remains usable"
            ]
        };

    /// <summary>
    /// Full-output repair is enabled, and localized patch repair is always false here, whatever the
    /// repair options say. The priorities list the repair concerns in order.
    /// </summary>
    private static MaterialRepairPolicy BuildRepairPolicy() =>
        new()
        {
            Id = "fill-in-the-gap-repair-policy-v1",
            Description = "Full-output structured-draft repair remains the stable path. Localized PatchRepair remains disabled by default.",
            AllowFullOutputRepair = true,
            AllowLocalizedPatchRepair = false,
            RepairPriorities =
            [
                "invalid or missing [[marked target]]", "several wrong-language/code-switched sentenceWithTarget items",
                "answer field mismatch with marked target", "missing sentenceWithTarget in one or more items",
                "duplicate answers not explicitly requested", "malformed numbering that prevents reliable mapping",
                "missing required solution when solutions requested", "preserve valid classroom-usable content where safe"
            ]
        };

    /// <summary>
    /// Returns null when the key is missing or its value is blank. A non-blank value is returned
    /// untrimmed.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key) =>
        request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;


    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when none exists. For
    /// example, (" ", " Math ", "General") returns "Math".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}
