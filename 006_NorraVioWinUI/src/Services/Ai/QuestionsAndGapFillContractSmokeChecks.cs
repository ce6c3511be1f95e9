/*
 * Runs self-contained smoke checks against the material prompt pipeline for the question-style
 * materials (Questions to the Text, Claim Check, Question Cards, Summary) and for the three typed
 * Gap Fill modes. Each public Run method builds in-memory AiTaskRequest fixtures through the
 * private factory helpers. It resolves them through MaterialPromptProfileRegistry, renders prompts
 * with PromptRenderer, and feeds hand-written outputs to the output quality guardrails and the
 * ingestion service. Every assertion goes through Require or ExpectInvalid, so the first broken
 * contract throws InvalidOperationException and no message list is returned. The only shared state
 * touched is the process-wide AppContext switch that is toggled during profile resolution.
 */
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Services.Ai.Prompting;
using NorraVio.WinUI.Services.Ai.Prompting.Profiles;
using NorraVio.WinUI.Services.Ai.Validation;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Executable smoke checks for the Questions to the Text and Fill-in-the-Gap
/// family contracts.
/// </summary>
public static class QuestionsAndGapFillContractSmokeChecks
{
    /// <summary>
    /// Runs the question-family checks in a fixed order, adding one summary message after each
    /// group. A group that fails throws before its message is added, so the caller gets either the
    /// full list or an exception.
    /// </summary>
    public static IReadOnlyList<string> RunQuestionsFamily()
    {
        List<string> messages = [];
        AssertRegistryContracts();
        messages.Add("Registry routes, parents, aliases, skeletons, and honest maturity passed.");
        AssertProfileResolution();
        messages.Add("Exact Questions/Summary profile resolution, source gate, feature flag, and no-fallback failures passed.");
        AssertPromptMarkers();
        messages.Add("JSON-only, count, source, solution-separation, and subtype prompt markers passed.");
        AssertQuestionFixtures();
        messages.Add("Valid and invalid Questions, Claim Check, Question Cards, and Summary fixtures passed.");
        AssertIngestion();
        messages.Add("Material Draft ingestion is no-throw and reports fenced Markdown normalization.");
        return messages;
    }

    /// <summary>
    /// Checks that each typed Gap Fill subtype resolves the dedicated profile and renders its own
    /// rules. It then checks that an unknown subtype is rejected, that the legacy hint-mode
    /// parameter migrates, that the guardrail flags each mode's violations, and that the feature
    /// defaults are on. After that it appends the results of the two manual test suites.
    /// </summary>
    public static IReadOnlyList<string> RunGapFillModes()
    {
        List<string> messages = [];
        MaterialTaskSubtypeId[] modes =
        [
            MaterialTaskSubtypeIds.GapFillWithWordBank,
            MaterialTaskSubtypeIds.GapFillWithoutWordBank,
            MaterialTaskSubtypeIds.GapFillGrammarFocus
        ];
        foreach (MaterialTaskSubtypeId mode in modes)
        {
            AiTaskRequest request = GapRequest(mode);
            // An empty ContextBundle is enough here, because Gap Fill resolution is expected to
            // work without any source material.
            PromptBuildContext context = PromptBuildContextFactory.Create(request, new ContextBundle());
            // A fresh registry is created for every mode, so no resolution state carries over from
            // one mode to the next.
            IMaterialTaskPromptProfile profile = new MaterialPromptProfileRegistry().Resolve(request, context);
            Require(profile is FillInTheGapPromptProfile,
                $"{mode} did not resolve FillInTheGapPromptProfile.");
            string prompt = new PromptRenderer().RenderUserPrompt(profile.BuildPromptSpec(request, context));
            // The rendered prompt must echo the exact subtype value, for example "TaskSubtypeId: "
            // followed by the GapFillWithWordBank value, so each mode's prompt can be told apart.
            Require(prompt.Contains($"TaskSubtypeId: {mode.Value}", StringComparison.Ordinal),
                $"{mode} marker missing.");
            // Each branch checks only the rule text that belongs to its own mode. Mixing up the
            // modes would still pass the marker check above but fail here.
            if (mode == MaterialTaskSubtypeIds.GapFillWithWordBank)
            {
                Require(prompt.Contains("visible shuffled word bank", StringComparison.Ordinal),
                    "Word Bank rules missing.");
            }
            if (mode == MaterialTaskSubtypeIds.GapFillWithoutWordBank)
            {
                Require(prompt.Contains("Do not render a word bank", StringComparison.Ordinal),
                    "No-Bank rules missing.");
            }
            if (mode == MaterialTaskSubtypeIds.GapFillGrammarFocus)
            {
                // GapRequest sets GapFillGrammarFocus to "present perfect" for every mode, and
                // this branch checks that Grammar Focus carries that value into the prompt.
                Require(prompt.Contains("present perfect", StringComparison.Ordinal),
                    "Grammar Focus was not preserved.");
            }
        }

        AiTaskRequest invalid = GapRequest(MaterialTaskSubtypeIds.GapFillWithoutWordBank);
        // Replaces the valid subtype with an unknown one. Resolve must throw
        // InvalidOperationException rather than fall back to some other Gap Fill profile.
        invalid.Parameters["TaskSubtypeId"] = "unknown-gap-mode";
        ExpectInvalid(() => new MaterialPromptProfileRegistry().Resolve(
            invalid, PromptBuildContextFactory.Create(invalid, new ContextBundle())),
            "unknown Gap Fill mode did not fail.");

        // Builds a request in the older shape: no TaskSubtypeId, no grammar focus, only
        // FillInTheGapHintMode. TryResolve must map WordBankBeforeExercise to GapFillWithWordBank.
        AiTaskRequest legacy = GapRequest(MaterialTaskSubtypeIds.GapFillWithoutWordBank);
        legacy.Parameters.Remove("TaskSubtypeId");
        legacy.Parameters.Remove("GapFillGrammarFocus");
        legacy.Parameters["FillInTheGapHintMode"] = "WordBankBeforeExercise";
        Require(MaterialTaskSubtypeRegistry.TryResolve(legacy, out var migrated)
                && migrated == MaterialTaskSubtypeIds.GapFillWithWordBank,
            "legacy Word Bank request did not migrate deterministically.");

        FillInTheGapOutputQualityGuardrail guard = new();
        AiTaskRequest bank = GapRequest(MaterialTaskSubtypeIds.GapFillWithWordBank);
        bank.Parameters["FillInTheGapHintMode"] = "WordBankBeforeExercise";
        // The word bank lists the six answers in a different order from the solution (gamma first,
        // while answer 1 is alpha), which is the shuffled shape the Word Bank mode expects.
        AiStructuredMaterialOutput validBank = new()
        {
            StudentPage = "Word Bank: gamma, alpha, zeta, beta, epsilon, delta\n" +
                          "1. A _____.\n2. B _____.\n3. C _____.\n4. D _____.\n5. E _____.\n6. F _____.",
            Solution = "1. alpha\n2. beta\n3. gamma\n4. delta\n5. epsilon\n6. zeta"
        };
        var bankResult = guard.Validate(validBank, bank);
        // Only reason codes starting with "TypedGapFill" are checked, so blocking codes from other
        // guardrail rules do not make this fixture fail.
        Require(!bankResult.BlockingReasonCodes.Any(code => code.StartsWith("TypedGapFill", StringComparison.Ordinal)),
            "valid shuffled Word Bank fixture failed typed mode checks.");
        // Same six words, but the bank is listed alpha to zeta, matching answers 1 to 6. The
        // guardrail must report TypedGapFillWordBankInSolutionOrder.
        Require(guard.Validate(new AiStructuredMaterialOutput
        {
            StudentPage = "Word Bank: alpha, beta, gamma, delta, epsilon, zeta\n1. A _____.\n2. B _____.\n" +
                          "3. C _____.\n4. D _____.\n5. E _____.\n6. F _____.",
            Solution = validBank.Solution
        }, bank).BlockingReasonCodes.Contains("TypedGapFillWordBankInSolutionOrder"),
            "word bank in solution order was accepted.");
        // A No-Bank request whose student page still begins with a "Word Bank:" line must produce
        // TypedGapFillUnexpectedWordBank.
        AiTaskRequest noBank = GapRequest(MaterialTaskSubtypeIds.GapFillWithoutWordBank);
        var noBankResult = guard.Validate(new AiStructuredMaterialOutput
        {
            StudentPage = "Word Bank: alpha\n1. A _____.",
            Solution = "1. alpha"
        }, noBank);
        Require(noBankResult.BlockingReasonCodes.Contains("TypedGapFillUnexpectedWordBank"),
            "No-Bank mode accepted a word bank.");
        AiTaskRequest grammar = GapRequest(MaterialTaskSubtypeIds.GapFillGrammarFocus);
        // Removing the grammar focus parameter leaves Grammar Focus mode without a target
        // structure. The guardrail must then block with TypedGapFillGrammarFocusMissing, even
        // though the fixture itself is well formed.
        grammar.Parameters.Remove("GapFillGrammarFocus");
        var grammarResult = guard.Validate(new AiStructuredMaterialOutput
        {
            StudentPage = "1. They _____ here.",
            Solution = "1. have arrived"
        }, grammar);
        Require(grammarResult.BlockingReasonCodes.Contains("TypedGapFillGrammarFocusMissing"),
            "Grammar mode accepted a missing target structure.");
        // Both options are read as static defaults, so this fails if either Gap Fill feature flag
        // ships switched off.
        Require(AiPromptArchitectureOptions.EnableFillInTheGapPromptProfile
                && AiPromptArchitectureOptions.EnableTypedGapFillModes,
            "typed Gap Fill defaults are not active.");
        messages.Add("Three exact typed modes, explicit rules, unknown-mode rejection, and legacy mode migration passed.");
        // These suites run only after every typed-mode check above has passed, and their messages
        // are appended after the summary line.
        messages.AddRange(FillInTheGapGuardrailManualTests.RunAll());
        messages.AddRange(FillInTheGapStructuredDraftManualTests.RunAll());
        return messages;
    }

    /// <summary>
    /// Asserts how four capabilities are registered: kind, maturity, parent, skeleton and validator
    /// id. It also checks that the three "comp-" aliases resolve through the registry and are
    /// flagged as alias hits.
    /// </summary>
    private static void AssertRegistryContracts()
    {
        MaterialsStudioWizardRegistry registry = new();
        // A null parent means Questions to the Text is expected to be a top-level generator. Claim
        // Check and Question Cards hang under it, and Summary hangs under create-text.
        AssertCapability(registry, "questions-to-text", MaterialCapabilityKind.MaterialGenerator,
            MaterialMaturity.Experimental, null, "questions-to-text-v1", "QuestionsToTextOutputQualityGuardrail");
        AssertCapability(registry, "claim-check-against-source", MaterialCapabilityKind.MaterialPreset,
            MaterialMaturity.Experimental, "questions-to-text", "claim-check-v0", "ClaimCheckOutputQualityGuardrail");
        AssertCapability(registry, "question-cards", MaterialCapabilityKind.MaterialPreset,
            MaterialMaturity.Experimental, "questions-to-text", "question-cards-v0", "QuestionCardsOutputQualityGuardrail");
        AssertCapability(registry, "summary-task", MaterialCapabilityKind.MaterialPreset,
            MaterialMaturity.Experimental, "create-text", "summary-task-v0", "SummaryTaskOutputQualityGuardrail");
        foreach (string alias in new[] { "comp-claim-check-against-source", "comp-question-cards", "comp-summary-task" })
        {
            // The alias must both resolve and report UsedAlias. Resolving only because the id
            // happened to match a canonical entry would fail this check.
            Require(registry.TryResolve(new MaterialTypeId(alias), out var resolved) && resolved.UsedAlias,
                $"Alias {alias} not resolved centrally.");
        }
    }

    /// <summary>
    /// Verifies that profile resolution is exact. The three Questions routes share
    /// QuestionsToTextPromptProfile, Summary has its own profile, and a missing source, wrong
    /// parent or unknown subtype fails instead of silently falling back. A display title alone and
    /// a disabled feature flag both lead to the legacy profile.
    /// </summary>
    private static void AssertProfileResolution()
    {
        (MaterialTypeId Type, MaterialSkeletonId Skeleton, MaterialTaskSubtypeId Subtype)[] routes =
        [
            (MaterialTypeIds.QuestionsToText, MaterialSkeletonIds.QuestionsToText, MaterialTaskSubtypeIds.QuestionsGeneral),
            (MaterialTypeIds.ClaimCheckAgainstSource, MaterialSkeletonIds.ClaimCheck, MaterialTaskSubtypeIds.ClaimCheckAgainstSource),
            (MaterialTypeIds.QuestionCards, MaterialSkeletonIds.QuestionCards, MaterialTaskSubtypeIds.QuestionCardsSourceBased)
        ];
        // Each route pairs a type, skeleton and subtype that belong together, and each is resolved
        // against a one-item source context.
        foreach (var route in routes)
        {
            AiTaskRequest request = QuestionRequest(route.Type, route.Skeleton, route.Subtype, 5);
            PromptBuildContext context = SourceContext(request);
            Require(new MaterialPromptProfileRegistry().Resolve(request, context) is QuestionsToTextPromptProfile,
                $"{route.Type} did not resolve Questions profile.");
        }

        AiTaskRequest summary = SummaryRequest("one-sentence");
        PromptBuildContext summaryContext = SourceContext(summary);
        Require(new MaterialPromptProfileRegistry().Resolve(summary, summaryContext) is SummaryTaskPromptProfile,
            "Summary did not resolve its dedicated profile.");

        AiTaskRequest noSource = QuestionRequest(MaterialTypeIds.ClaimCheckAgainstSource,
            MaterialSkeletonIds.ClaimCheck, MaterialTaskSubtypeIds.ClaimCheckAgainstSource, 6);
        // Resolving with no source is expected to succeed. The source gate is only enforced when
        // BuildPromptSpec runs, which is why the failure is expected from that call.
        var missing = new MaterialPromptProfileRegistry().Resolve(noSource,
            PromptBuildContextFactory.Create(noSource, new ContextBundle()));
        ExpectInvalid(() => missing.BuildPromptSpec(noSource,
            PromptBuildContextFactory.Create(noSource, new ContextBundle())),
            "source-required Claim Check accepted no source.");

        AiTaskRequest wrongParent = QuestionRequest(MaterialTypeIds.ClaimCheckAgainstSource,
            MaterialSkeletonIds.ClaimCheck, MaterialTaskSubtypeIds.ClaimCheckAgainstSource, 6);
        // Points a Claim Check request at create-text instead of its registered parent
        // questions-to-text. Resolve must throw rather than pick another profile.
        wrongParent.Parameters["WizardId"] = "create-text";
        ExpectInvalid(() => new MaterialPromptProfileRegistry().Resolve(wrongParent, SourceContext(wrongParent)),
            "wrong Questions parent silently fell back.");
        AiTaskRequest unknown = QuestionRequest(MaterialTypeIds.QuestionsToText,
            MaterialSkeletonIds.QuestionsToText, MaterialTaskSubtypeIds.QuestionsGeneral, 5);
        unknown.Parameters["TaskSubtypeId"] = "unknown-question-mode";
        ExpectInvalid(() => new MaterialPromptProfileRegistry().Resolve(unknown, SourceContext(unknown)),
            "unknown Questions subtype silently fell back.");

        // Only WizardTitle is set, and it carries a human-readable name. A display name must not
        // route to the dedicated profile, so the legacy profile is expected.
        AiTaskRequest displayNameOnly = new()
        {
            TaskKind = AiTaskKind.MaterialDraft,
            Parameters = { ["WizardTitle"] = "Questions to the Text" }
        };
        var display = new MaterialPromptProfileRegistry().Resolve(displayNameOnly,
            PromptBuildContextFactory.Create(displayNameOnly, new ContextBundle()));
        Require(display is LegacyMaterialPromptProfile, "display name resolved dedicated Questions profile.");

        // The check expects Resolve to read this switch when choosing a profile. It is
        // process-wide, so other code running at the same time would see it disabled.
        AppContext.SetSwitch("NorraVio.EnableQuestionsToTextPromptProfile", false);
        try
        {
            AiTaskRequest disabled = QuestionRequest(MaterialTypeIds.QuestionsToText,
                MaterialSkeletonIds.QuestionsToText, MaterialTaskSubtypeIds.QuestionsGeneral, 5);
            Require(new MaterialPromptProfileRegistry().Resolve(disabled, SourceContext(disabled))
                    is LegacyMaterialPromptProfile,
                "disabled Questions feature flag did not select documented legacy path.");
        }
        finally
        {
            // The finally block sets the switch back to true whatever its value was before the
            // check started.
            AppContext.SetSwitch("NorraVio.EnableQuestionsToTextPromptProfile", true);
        }
    }

    /// <summary>
    /// Renders a six-item Claim Check prompt and checks for the markers covering JSON-only output,
    /// item count, status options, keeping answers off the student page, and source grounding. It
    /// also checks that skeleton ids from other materials are absent.
    /// </summary>
    private static void AssertPromptMarkers()
    {
        AiTaskRequest request = QuestionRequest(MaterialTypeIds.ClaimCheckAgainstSource,
            MaterialSkeletonIds.ClaimCheck, MaterialTaskSubtypeIds.ClaimCheckAgainstSource, 6);
        IMaterialTaskPromptProfile profile = new MaterialPromptProfileRegistry().Resolve(request, SourceContext(request));
        // SourceContext is called twice, so resolution and prompt building each get their own
        // context built from the same request.
        string prompt = new PromptRenderer().RenderUserPrompt(profile.BuildPromptSpec(request, SourceContext(request)));
        // "exactly 6 numbered claims" follows from the count of 6 passed to QuestionRequest above.
        // The matching below ignores case.
        foreach (string marker in new[] { "Return valid JSON only", "exactly 6 numbered claims",
                                          "Supported / Contradicted / Not stated",
                                          "Never place answers", "selected source" })
        {
            Require(prompt.Contains(marker, StringComparison.OrdinalIgnoreCase), $"Claim prompt marker missing: {marker}");
        }

        Require(!prompt.Contains("multiple-choice-v0", StringComparison.OrdinalIgnoreCase)
                && !prompt.Contains("matching-v0", StringComparison.OrdinalIgnoreCase),
            "Questions prompt contains foreign material rules.");
    }

    /// <summary>
    /// Feeds valid and invalid hand-written outputs to the four question-family guardrails, using
    /// IsValid as the only signal.
    /// </summary>
    private static void AssertQuestionFixtures()
    {
        AiTaskRequest questions = QuestionRequest(MaterialTypeIds.QuestionsToText,
            MaterialSkeletonIds.QuestionsToText, MaterialTaskSubtypeIds.QuestionsShortAnswer, 5);
        // Every request that needs a source gets QuestionsSourceCount set to "1". The cards
        // request below is built without it.
        SetSourceCount(questions);
        QuestionsToTextOutputQualityGuardrail questionGuard = new();
        // Questions(5) produces lines such as "1. What source fact number 1?" up to "5. …", and
        // Answers(5) produces the matching numbered answers.
        string goodQuestions = Questions(5);
        string goodAnswers = Answers(5);
        Require(questionGuard.Validate(new() { StudentPage = goodQuestions, Solution = goodAnswers }, questions).IsValid,
            "valid 5 Short Answer fixture rejected.");
        // Mutates the shared request, so the three invalid fixtures after this line are judged
        // against a requested count of 6.
        questions.RequestedItemCount = 6;
        Require(questionGuard.Validate(new() { StudentPage = Questions(6), Solution = Answers(6) }, questions).IsValid,
            "valid 6 General/Open fixture rejected.");
        // An "Answer:" line on the student page counts as answer leakage and must make the output
        // invalid.
        Require(!questionGuard.Validate(new()
        {
            StudentPage = "1. What happened?\nAnswer: It happened.",
            Solution = "1. It happened."
        }, questions).IsValid, "answer leakage accepted.");
        Require(!questionGuard.Validate(new() { StudentPage = "What happened?", Solution = "1. It happened." }, questions).IsValid,
            "unnumbered questions accepted.");
        // Six questions paired with only five answers must be rejected as an incomplete solution.
        Require(!questionGuard.Validate(new() { StudentPage = Questions(6), Solution = Answers(5) }, questions).IsValid,
            "missing solution accepted.");

        AiTaskRequest claims = QuestionRequest(MaterialTypeIds.ClaimCheckAgainstSource,
            MaterialSkeletonIds.ClaimCheck, MaterialTaskSubtypeIds.ClaimCheckAgainstSource, 6);
        SetSourceCount(claims);
        // Each of the six claims has a Claim line, a Decision line offering the three allowed
        // statuses, and a blank Evidence line.
        var claimItems = Enumerable.Range(1, 6).Select(i => $"{i}. Claim: Source claim {i}\nDecision: Supported / Contradicted / Not stated\nEvidence: ______");
        // Uses each of the three statuses twice, so the valid fixture covers a mixed set of
        // decisions rather than a single repeated status.
        var statuses = new[] { "Supported", "Contradicted", "Not stated", "Supported", "Contradicted", "Not stated" };
        string solution = string.Join("\n", statuses.Select((s, i) => $"{i + 1}. {s}\nEvidence: source line {i + 1}\nExplanation: reason"));
        ClaimCheckOutputQualityGuardrail claimGuard = new();
        Require(claimGuard.Validate(new() { StudentPage = string.Join("\n", claimItems), Solution = solution }, claims).IsValid,
            "valid mixed Claim Check fixture rejected.");
        // "Maybe" is not one of the three allowed statuses, so this output must be invalid.
        Require(!claimGuard.Validate(new()
        {
            StudentPage = "1. Claim: X\nDecision: Maybe\nEvidence: ______",
            Solution = "1. Maybe"
        }, claims).IsValid, "unknown Claim status accepted.");
        // Keeps the student page valid but reduces each solution item to "n. Status" with no
        // Evidence line, which must be rejected.
        Require(!claimGuard.Validate(new()
        {
            StudentPage = string.Join("\n", claimItems),
            Solution = string.Join("\n", statuses.Select((s, i) => $"{i + 1}. {s}"))
        }, claims).IsValid, "Claim solution without evidence accepted.");

        AiTaskRequest cards = QuestionRequest(MaterialTypeIds.QuestionCards,
            MaterialSkeletonIds.QuestionCards, MaterialTaskSubtypeIds.QuestionCardsRevision, 8);
        // Builds eight cards whose question text differs by index. The answers on the next line
        // repeat the same card numbering so the two sides line up.
        string preview = string.Join("\n", Enumerable.Range(1, 8).Select(i => $"Card {i}:\nQuestion: What source idea {i}?"));
        string answer = string.Join("\n", Enumerable.Range(1, 8).Select(i => $"Card {i}:\nAnswer: Idea {i}"));
        QuestionCardsOutputQualityGuardrail cardGuard = new();
        Require(cardGuard.Validate(new() { StudentPage = preview, Solution = answer }, cards).IsValid,
            "valid 8-card fixture rejected.");
        // The two cards share identical question and answer text, and this output must be
        // rejected.
        Require(!cardGuard.Validate(new()
        {
            StudentPage = "Card 1:\nQuestion: Same?\nCard 2:\nQuestion: Same?",
            Solution = "Card 1:\nAnswer: A\nCard 2:\nAnswer: A"
        }, cards).IsValid, "duplicate cards accepted.");

        AiTaskRequest summary = SummaryRequest("one-sentence");
        SetSourceCount(summary);
        SummaryTaskOutputQualityGuardrail summaryGuard = new();
        Require(summaryGuard.Validate(new()
        {
            StudentPage = "Summarize the source in one sentence.",
            Solution = "The source explains one central development."
        }, summary).IsValid, "valid one-sentence summary rejected.");
        // The guided mode gets its own request, since SummaryMode is fixed when the request is
        // built.
        AiTaskRequest guided = SummaryRequest("guided");
        SetSourceCount(guided);
        Require(summaryGuard.Validate(new()
        {
            StudentPage = "Write a guided paragraph using the main idea and two details.",
            Solution = "The source presents a main idea and supports it with two relevant details."
        }, guided).IsValid, "valid guided summary rejected.");
        // "Model answer:" on the student page together with the solution text is treated as
        // leakage and must be rejected.
        Require(!summaryGuard.Validate(new()
        {
            StudentPage = "Model answer: The source explains everything.",
            Solution = "The source explains everything."
        }, summary).IsValid, "summary solution leakage accepted.");
    }

    /// <summary>
    /// Ingest is expected to report its outcome through the result object, so none of these calls
    /// is wrapped. An exception thrown here would escape the Run method.
    /// </summary>
    private static void AssertIngestion()
    {
        AiOutputIngestionService service = new();
        // The payload carries every Material Draft field, with empty strings and empty arrays
        // where there is no content, so a failure points at parsing rather than at a missing
        // field.
        string json = "{\"title\":\"T\",\"studentPage\":\"1. Q?\",\"solution\":\"1. A\",\"didacticRemarks\":\"\",\"teacherNotes\":\"\",\"vocabulary\":[],\"warnings\":[]}";
        Require(service.Ingest<AiStructuredMaterialOutput>(json, AiTaskKind.MaterialDraft).Success, "valid Material Draft JSON did not ingest.");
        // The same JSON wrapped in a json code fence must still ingest and must also set
        // WasMarkdownFenced, so the normalization is reported rather than hidden.
        var fenced = service.Ingest<AiStructuredMaterialOutput>($"```json\n{json}\n```", AiTaskKind.MaterialDraft);
        Require(fenced.Success && fenced.WasMarkdownFenced, "fenced Markdown normalization was not diagnosed.");
        Require(!service.Ingest<AiStructuredMaterialOutput>("not json", AiTaskKind.MaterialDraft).Success,
            "malformed non-JSON fixture was accepted.");
    }

    /// <summary>
    /// Asserts one registry entry field by field, checking launchability last. The failure message
    /// names the first mismatched field.
    /// </summary>
    private static void AssertCapability(MaterialsStudioWizardRegistry registry, string id,
        MaterialCapabilityKind kind, MaterialMaturity maturity, string? parent, string skeleton, string validator)
    {
        Require(registry.TryResolve(new(id), out var resolution), $"{id} missing.");
        Require(resolution.Definition.CapabilityKind == kind && resolution.Definition.Maturity == maturity,
            $"{id} kind/maturity mismatch.");
        // Null-conditional access lets a null parent match a null expectation, while an entry with
        // no parent never matches a non-null one.
        Require(resolution.Definition.ParentGeneratorId?.Value == parent, $"{id} parent mismatch.");
        Require(resolution.Definition.SkeletonId?.Value == skeleton, $"{id} skeleton mismatch.");
        Require(resolution.Definition.Contract?.ValidatorId == validator, $"{id} validator mismatch.");
        Require(resolution.Definition.IsLaunchable, $"{id} is not launchable.");
    }

    /// <summary>
    /// Builds a Material Draft request with solutions for the Questions family. WizardId is always
    /// questions-to-text, so Claim Check and Question Cards are routed through their registered
    /// parent.
    /// </summary>
    private static AiTaskRequest QuestionRequest(MaterialTypeId type, MaterialSkeletonId skeleton,
        MaterialTaskSubtypeId subtype, int count) => new()
        {
            TaskKind = AiTaskKind.MaterialDraft,
            RequestedItemCount = count,
            IncludeSolutions = true,
            Parameters =
            {
                ["WizardId"] = "questions-to-text",
                ["SourceRegistryMicroWizardId"] = type.Value,
                ["IntendedSkeletonId"] = skeleton.Value,
                ["TaskSubtypeId"] = subtype.Value,
                ["MaterialType"] = type.Value
            }
        };

    /// <summary>
    /// Summary requests set no RequestedItemCount. The mode string goes only into SummaryMode, and
    /// every other routing value is fixed to summary-task under create-text.
    /// </summary>
    private static AiTaskRequest SummaryRequest(string mode) => new()
    {
        TaskKind = AiTaskKind.MaterialDraft,
        IncludeSolutions = true,
        Parameters =
        {
            ["WizardId"] = "create-text",
            ["SourceRegistryMicroWizardId"] = "summary-task",
            ["IntendedSkeletonId"] = "summary-task-v0",
            ["TaskSubtypeId"] = "summary-task",
            ["MaterialType"] = "summary-task",
            ["SummaryMode"] = mode
        }
    };

    /// <summary>
    /// Every Gap Fill request asks for six English items and always carries "present perfect" as
    /// the grammar focus. Individual checks remove parameters when they need a different shape.
    /// </summary>
    private static AiTaskRequest GapRequest(MaterialTaskSubtypeId mode) => new()
    {
        TaskKind = AiTaskKind.FillInTheGap,
        RequestedItemCount = 6,
        IncludeSolutions = true,
        Subject = "English",
        Parameters =
        {
            ["WizardId"] = "fill-in-the-gap",
            ["SourceRegistryMicroWizardId"] = "fill-in-the-gap",
            ["IntendedSkeletonId"] = "gap-fill-cloze-v0",
            ["TaskSubtypeId"] = mode.Value,
            ["MaterialType"] = "fill-in-the-gap",
            ["GapFillGrammarFocus"] = "present perfect"
        }
    };

    /// <summary>
    /// Builds a fresh context holding one material source that is marked available and included as
    /// full content, which is what the source gate checks expect.
    /// </summary>
    private static PromptBuildContext SourceContext(AiTaskRequest request)
    {
        return PromptBuildContextFactory.Create(request, new ContextBundle
        {
            Items = new List<ContextBundleItem>(1)
            {
                new()
                {
                    ContextItemId = "source-1",
                    DisplayName = "Source",
                    Area = "material",
                    ContentStatus = "available",
                    Preview = "A short source preview.",
                    FullSourceText = "Source facts.",
                    InclusionDecision = ContextInclusionDecision.FullContent
                }
            }
        });
    }

    /// <summary>
    /// The value is stored as the string "1" because Parameters holds string values.
    /// </summary>
    private static void SetSourceCount(AiTaskRequest request) =>
        request.Parameters["QuestionsSourceCount"] = "1";
    private static string Questions(int n) => string.Join("\n", Enumerable.Range(1, n).Select(i => $"{i}. What source fact number {i}?"));
    private static string Answers(int n) => string.Join("\n", Enumerable.Range(1, n).Select(i => $"{i}. Expected source answer {i}."));

    /// <summary>
    /// Treats the action as failing correctly only if it throws InvalidOperationException. If it
    /// completes, the sentinel exception carrying the given message is not caught by the filter and
    /// propagates. Other exception types also propagate.
    /// </summary>
    private static void ExpectInvalid(Action action, string message)
    {
        try { action(); throw new InvalidOperationException(message); }
        catch (InvalidOperationException ex) when (ex.Message != message) { }
    }

    /// <summary>
    /// The single assertion primitive in this class; a failed condition throws
    /// InvalidOperationException with the given text.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
