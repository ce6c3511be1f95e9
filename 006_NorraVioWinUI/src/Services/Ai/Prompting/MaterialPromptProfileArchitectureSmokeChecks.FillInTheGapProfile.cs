/*
 * Runs the stage-two smoke checks for the Fill-in-the-Gap prompt profile, flipping process-wide
 * AppContext switches to prove which profile the registry resolves. It then renders prompts for
 * many request and context variants and checks them by substring. Each variant takes the same
 * path: a request builder, PromptBuildContextFactory.Create with a context fixture,
 * profile.BuildPromptSpec, and PromptRenderer.RenderUserPrompt. The test then asserts which
 * phrases must appear, which must not, and how long the prompt may be. Each passed stage adds a
 * line to the shared results list, and both switches are set back to false at the end.
 */
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Prompting.Profiles;

namespace NorraVio.WinUI.Services.Ai.Prompting;

public static partial class MaterialPromptProfileArchitectureSmokeChecks
{
    /// <summary>
    /// Appends one human-readable line per completed case to results, after that case's Require
    /// checks. The whole method shares one profile instance resolved in case C and one initial
    /// prompt rendered in case D, which many later cases reuse. The cases therefore have to run in
    /// this order.
    /// </summary>
    private static void RunStage2Checks(List<string> results)
    {
        // AppContext switches are process-wide, so both are set explicitly here instead of relying
        // on whatever an earlier check or the app left behind.
        AppContext.SetSwitch("NorraVio.EnableMaterialPromptProfiles", false);
        AppContext.SetSwitch("NorraVio.EnableFillInTheGapPromptProfile", false);
        // The same French gap request and bilingual context are used for the flag-off cases and
        // later for the rendered initial prompt. Resolution is therefore compared on identical
        // input across the switch states.
        var request = BuildFrenchGapRequest();
        var context = PromptBuildContextFactory.Create(request, BuildBilingualSourceContext());
        // Each switch state gets a freshly constructed registry, so no instance built under an
        // earlier switch state is reused for a later assertion.
        var registry = new MaterialPromptProfileRegistry();
        Require(registry.Resolve(request, context) is LegacyMaterialPromptProfile, "Feature flags off must resolve legacy.");
        results.Add("Case A: feature flags off resolve legacy.");

        // Case B separates the two switches: the global profile switch alone is expected to leave
        // Fill-in-the-Gap on the legacy profile.
        AppContext.SetSwitch("NorraVio.EnableMaterialPromptProfiles", true);
        AppContext.SetSwitch("NorraVio.EnableFillInTheGapPromptProfile", false);
        registry = new MaterialPromptProfileRegistry();
        Require(registry.Resolve(request, context) is LegacyMaterialPromptProfile, "Global on and Fill-in-the-Gap off must resolve legacy.");
        results.Add("Case B: global flag on and Fill-in-the-Gap flag off resolve legacy.");

        // Only the Fill-in-the-Gap switch changes here, and the global switch stays true from the
        // previous case, so both are on from this point.
        AppContext.SetSwitch("NorraVio.EnableFillInTheGapPromptProfile", true);
        registry = new MaterialPromptProfileRegistry();
        // This resolved profile is kept and reused for every prompt built through the rest of the
        // method, including the top-up cases.
        var profile = registry.Resolve(request, context);
        Require(profile is FillInTheGapPromptProfile, "Both flags on must resolve FillInTheGapPromptProfile.");
        // The Multiple Choice request is built inline and identified only through its WizardTitle
        // and IntendedSkeletonId parameters. It checks that the Fill-in-the-Gap switch does not
        // pull other material kinds into the Fill-in-the-Gap profile.
        var multipleChoiceRequest = new AiTaskRequest
        {
            TaskKind = AiTaskKind.MaterialDraft,
            Subject = "French",
            InstructionLanguage = "German",
            Parameters =
            {
                ["WizardTitle"] = "Multiple Choice",
                ["IntendedSkeletonId"] = "multiple-choice-v0"
            }
        };
        // An empty ContextBundle is enough here because only the profile type is asserted, not any
        // prompt content.
        Require(registry.Resolve(multipleChoiceRequest, PromptBuildContextFactory.Create(multipleChoiceRequest, new ContextBundle())) is MultipleChoicePromptProfile,
            "Multiple Choice must resolve its dedicated Production profile, never FillInTheGapPromptProfile.");
        results.Add("Case C: both flags on route Fill-in-the-Gap to its pilot profile and Multiple Choice to its dedicated profile.");

        // This spec and the prompt rendered from it are the baseline for cases D to H, H1c, H4 and
        // I. Later source-budget and policy checks read these same objects instead of rebuilding
        // them.
        var spec = profile.BuildPromptSpec(request, context);
        var prompt = new PromptRenderer().RenderUserPrompt(spec);
        // Section headings are checked by ordinal, case-sensitive substring. A heading name that
        // appears only inside some other text would still satisfy these checks.
        Require(prompt.Contains("TASK", StringComparison.Ordinal), "Profile prompt must contain TASK.");
        Require(prompt.Contains("LANGUAGES", StringComparison.Ordinal), "Profile prompt must contain LANGUAGES.");
        Require(prompt.Contains("REQUEST", StringComparison.Ordinal), "Profile prompt must contain REQUEST.");
        Require(prompt.Contains("CONTEXT", StringComparison.Ordinal), "Profile prompt must contain CONTEXT.");
        Require(prompt.Contains("DIDACTIC CONTRACT", StringComparison.Ordinal), "Profile prompt must contain DIDACTIC CONTRACT.");
        Require(prompt.Contains("FOCUS CONTRACT", StringComparison.Ordinal), "Profile prompt must contain FOCUS CONTRACT.");
        Require(prompt.Contains("TEACHER LANGUAGE", StringComparison.Ordinal), "Profile prompt must contain TEACHER LANGUAGE.");
        Require(prompt.Contains("FILL-IN-THE-GAP FORMAT", StringComparison.Ordinal), "Profile prompt must contain FILL-IN-THE-GAP FORMAT.");
        Require(prompt.Contains("RULES", StringComparison.Ordinal), "Profile prompt must contain RULES.");
        // Equal first and last index means the heading occurs exactly once. The previous check
        // already requires it to be present, so the -1 == -1 case cannot pass here.
        Require(prompt.IndexOf("FILL-IN-THE-GAP FORMAT", StringComparison.Ordinal) == prompt.LastIndexOf("FILL-IN-THE-GAP FORMAT", StringComparison.Ordinal), "Profile prompt must not duplicate section names.");
        // The check is case-sensitive on the literal EMPTY. Any uppercase occurrence in rendered
        // content, not only an empty-section placeholder, would fail it.
        Require(!prompt.Contains("EMPTY", StringComparison.Ordinal), "Profile renderer omits empty sections.");
        results.Add("Case D: compact profile prompt renders required structured sections without duplicates.");

        // The expected number pins the overgeneration margin. This baseline prompt must ask for 8
        // candidates, and case H0 expects 10 when the count is set to 8, so both checks assume the
        // requested count plus two.
        Require(prompt.Contains("Create 8 candidate items", StringComparison.Ordinal), "Requested count 6 must overgenerate to 8 candidates.");
        Require(prompt.Contains("candidate items", StringComparison.Ordinal), "Preferred prompt must request candidate items.");
        Require(prompt.Contains("\"items\"", StringComparison.Ordinal), "Preferred prompt must include items schema.");
        Require(prompt.Contains("\"focusItems\"", StringComparison.Ordinal), "Preferred prompt must include global focusItems field.");
        Require(prompt.Contains("\"itemNotes\"", StringComparison.Ordinal), "Preferred prompt must include optional global itemNotes field.");
        Require(prompt.Contains("didacticRemarks", StringComparison.Ordinal), "Preferred prompt must include global didacticRemarks field.");
        Require(prompt.Contains("sentenceWithTarget", StringComparison.Ordinal), "Preferred prompt must include sentenceWithTarget.");
        // The [[target]] marker is the contract the answer extraction depends on. Later checks
        // require answer to equal the marked text and exactly one marker per sentence.
        Require(prompt.Contains("[[target]]", StringComparison.Ordinal), "Preferred prompt must show target marker.");
        Require(prompt.Contains("answer must equal", StringComparison.Ordinal), "Preferred prompt must require answer equality.");
        // The model is asked only for a structured draft. Case G separately checks that none of
        // the direct-output wording for studentPage or solution leaks back in.
        Require(prompt.Contains("Do not write studentPage, solution, or blanks", StringComparison.Ordinal), "Preferred prompt must not ask the model to write studentPage or solution.");
        Require(prompt.Contains("not filler words", StringComparison.Ordinal), "Fill-in-the-Gap prompt must reject random filler words.");
        Require(prompt.Contains("For content tasks, choose important terms/concepts/events/causes/dates/source ideas", StringComparison.Ordinal), "Fill-in-the-Gap prompt must prefer content-subject key terms.");
        Require(prompt.Contains("Write complete short sentences", StringComparison.Ordinal), "Fill-in-the-Gap prompt must require completed-sentence fluency.");
        Require(prompt.Contains("Mark exactly one target with [[...]]", StringComparison.Ordinal), "Fill-in-the-Gap prompt must require exactly one marked target.");
        results.Add("Case E: preferred prompt is structured-draft only.");

        // Unlike its neighbours this check ignores case, so the sentence may start with a
        // capitalised or lowercase word and still pass.
        Require(prompt.Contains("[[...]] marks the final correct answer form", StringComparison.OrdinalIgnoreCase), "Grammar prompt must mark the final correct answer form.");
        Require(prompt.Contains("not the prompt/base form", StringComparison.Ordinal), "Grammar prompt must reject base-form prompt markers.");
        Require(prompt.Contains("answer = text inside [[...]]", StringComparison.Ordinal), "Grammar prompt must map answer to marked text.");
        Require(prompt.Contains("baseForm = infinitive/base form", StringComparison.Ordinal), "Grammar prompt must map baseForm to infinitive/base form.");
        // Together with the baseForm mapping above, this separates the tested inflected answer
        // from its base form. A conjugated answer must never be marked by its infinitive.
        Require(prompt.Contains("Never mark the infinitive when the tested answer is a conjugated/inflected form", StringComparison.Ordinal), "Grammar prompt must explicitly prevent infinitive markers for conjugated answers.");
        results.Add("Case F: grammar-task schema semantics are explicit.");

        // Case G is a list of negative checks, mostly case-insensitive. A single reintroduced
        // phrase, such as per-item teacherNote or the old GapPlan or self-check sections, makes
        // its Require fail.
        Require(!prompt.Contains("\"teacherNote\"", StringComparison.Ordinal), "Preferred prompt must not request per-item teacherNote.");
        Require(!prompt.Contains("OUTPUT PARTS", StringComparison.OrdinalIgnoreCase), "Structured draft prompt must not contain OUTPUT PARTS.");
        Require(!prompt.Contains("Required parts: StudentPage, Solution", StringComparison.OrdinalIgnoreCase), "Structured draft prompt must not contain direct required parts wording.");
        Require(!prompt.Contains("studentPage contains", StringComparison.OrdinalIgnoreCase), "Structured draft prompt must not require studentPage content.");
        Require(!prompt.Contains("solution contains", StringComparison.OrdinalIgnoreCase), "Structured draft prompt must not require solution content.");
        Require(!prompt.Contains("Produce studentPage", StringComparison.OrdinalIgnoreCase), "Structured draft prompt must not request studentPage.");
        Require(!prompt.Contains("Produce solution", StringComparison.OrdinalIgnoreCase), "Structured draft prompt must not request solution.");
        Require(!prompt.Contains("GapPlan", StringComparison.OrdinalIgnoreCase), "Structured draft prompt must not mention old GapPlan output.");
        Require(!prompt.Contains("The blank must replace the answer itself", StringComparison.OrdinalIgnoreCase), "Structured draft prompt must not contain old blank-placement wording.");
        Require(!prompt.Contains("Create a direct material JSON", StringComparison.OrdinalIgnoreCase), "Structured draft prompt must not request direct material JSON.");
        Require(!prompt.Contains("SELF-CHECK BEFORE FINAL JSON", StringComparison.OrdinalIgnoreCase), "Structured draft prompt must not include long self-check sections.");
        Require(!prompt.Contains("ANSWER TARGET GUIDANCE", StringComparison.OrdinalIgnoreCase), "Structured draft prompt must not include old answer-target section.");
        Require(!prompt.Contains("CONTEXT AND SOURCE USE", StringComparison.OrdinalIgnoreCase), "Structured draft prompt must not include old context/source section.");
        results.Add("Case G: legacy direct-output and verbose preferred-path wording is absent.");

        // The target sentence must come through verbatim from the teacher wording, which makes
        // this check sensitive to any rephrasing in the profile.
        Require(prompt.Contains("Create a Fill-in-the-Gap exercise for the teacher-provided target forms.", StringComparison.Ordinal), "Fill-in-the-Gap prompt must echo the teacher target wording.");
        Require(prompt.Contains("focusItems: the concrete forms, concepts, words, or skills trained", StringComparison.Ordinal), "Global didactic contract must request concrete focusItems.");
        Require(prompt.Contains("didacticRemarks: 1-2 concise teacher-facing sentences", StringComparison.Ordinal), "Global didactic contract must request concrete didacticRemarks.");
        Require(prompt.Contains("itemNotes: only for special cases", StringComparison.Ordinal), "Global didactic contract must keep itemNotes exceptional.");
        Require(prompt.Contains("Write every output field idiomatically in its required language", StringComparison.Ordinal), "Global language section must require idiomatic wording for every output field.");
        Require(prompt.Contains("Do not translate literally from English", StringComparison.Ordinal), "Global language section must reject literal translation from English.");
        Require(prompt.Contains("German output must be idiomatic German", StringComparison.Ordinal), "German language rule must require idiomatic German.");
        Require(prompt.Contains("correct case, gender, number, word order, and natural compound nouns", StringComparison.Ordinal), "German language rule must name core idiomatics.");
        // The focus items are expected to appear through the global focus contract under this
        // label, rather than in a Fill-in-the-Gap-specific section.
        Require(prompt.Contains("Teacher focus/items:", StringComparison.Ordinal), "Fill-in-the-Gap prompt must expose Focus items through the global focus contract.");
        // The neutral placeholder items let the check tell teacher-supplied focus apart from
        // invented examples. Only these six words are expected, and the following negative checks
        // reject canned subject or language examples.
        Require(prompt.Contains("alpha, beta, gamma, delta, epsilon, zeta", StringComparison.Ordinal), "Fill-in-the-Gap prompt must include Focus items without inventing examples.");
        Require(!prompt.Contains("regular -er forms such as", StringComparison.Ordinal), "Fill-in-the-Gap prompt must not add canned subject-specific target examples.");
        Require(!prompt.Contains("Avoid irregular or reflexive", StringComparison.Ordinal), "Fill-in-the-Gap prompt must not add hidden subject-specific exclusions.");
        Require(!prompt.Contains("der/die/das", StringComparison.OrdinalIgnoreCase), "Fill-in-the-Gap prompt must not add hardcoded article examples.");
        Require(!prompt.Contains("Imperialismus", StringComparison.OrdinalIgnoreCase), "Fill-in-the-Gap prompt must not add hardcoded subject examples.");
        Require(!prompt.Contains("Rivalit", StringComparison.OrdinalIgnoreCase), "Fill-in-the-Gap prompt must not add hardcoded subject examples.");
        Require(!prompt.Contains("parler", StringComparison.OrdinalIgnoreCase), "Fill-in-the-Gap prompt must not add hardcoded language examples.");
        Require(!prompt.Contains("Latin declension examples", StringComparison.OrdinalIgnoreCase), "Fill-in-the-Gap prompt must not add hardcoded declension examples.");
        // NoHints is the expected hint mode when the request does not choose one.
        Require(prompt.Contains("Hint mode: NoHints", StringComparison.Ordinal), "Default Fill-in-the-Gap hint mode must be NoHints.");
        results.Add("Case H: target focus and default NoHints guidance stay generic.");

        // A fresh request is built so that changing RequestedItemCount does not alter the request
        // behind the baseline prompt.
        var countRequest = BuildFrenchGapRequest();
        countRequest.RequestedItemCount = 8;
        var countSpec = profile.BuildPromptSpec(countRequest, PromptBuildContextFactory.Create(countRequest, BuildBilingualSourceContext()));
        string countPrompt = new PromptRenderer().RenderUserPrompt(countSpec);
        // Worked number: a requested count of 8 must produce "Create 10 candidate items", two more
        // than requested, matching the 6 to 8 expectation in case E.
        Require(countPrompt.Contains("Create 10 candidate items", StringComparison.Ordinal), "Requested count 8 must overgenerate to 10 candidates.");
        // The prompt must also tell the model that the app keeps only the first 8 valid items, so
        // surplus candidates are expected to be discarded rather than rendered.
        Require(countPrompt.Contains("render the first 8 valid items", StringComparison.Ordinal), "Prompt must say the app renders the first 8 valid items.");
        results.Add("Case H0: requested count 8 overgenerates to 10 candidates.");

        // An empty ContextBundle stands for the no-source case. The prompt must then fall back to
        // safe basic topic knowledge and stay under 4500 characters.
        var historyRequest = BuildHistoryCausesGapRequest();
        var historySpec = profile.BuildPromptSpec(historyRequest, PromptBuildContextFactory.Create(historyRequest, new ContextBundle()));
        string historyPrompt = new PromptRenderer().RenderUserPrompt(historySpec);
        // The length is written into the failure message, so a budget overrun reports the actual
        // size.
        Require(historyPrompt.Length < 4500, $"No-source Fill-in-the-Gap preferred prompt must stay under 4500 characters. Actual: {historyPrompt.Length}.");
        Require(historyPrompt.Contains("Learning objective/context", StringComparison.Ordinal), "History prompt must expose learning objective/context.");
        // The no-source line must appear even though the request carries a learning objective.
        // Objective text is not counted as usable source text.
        Require(historyPrompt.Contains("No usable source text is available", StringComparison.Ordinal), "Metadata-free History prompt must state no usable source text is available.");
        Require(historyPrompt.Contains("safe basic topic knowledge", StringComparison.Ordinal), "History prompt must use safe basic topic knowledge when no source exists.");
        Require(!historyPrompt.Contains("ENVIRONMENT", StringComparison.Ordinal), "No-source global context must avoid long environment dumps.");
        Require(!historyPrompt.Contains("Imperialismus", StringComparison.OrdinalIgnoreCase), "History prompt must not add hardcoded History examples.");
        Require(!historyPrompt.Contains("Nationalismus", StringComparison.OrdinalIgnoreCase), "History prompt must not add hardcoded History examples.");
        Require(!historyPrompt.Contains("Industrialisierung", StringComparison.OrdinalIgnoreCase), "History prompt must not add hardcoded History examples.");
        Require(!historyPrompt.Contains("Bündnissystem", StringComparison.OrdinalIgnoreCase), "History prompt must not add hardcoded History examples.");
        results.Add($"Case H1: no-source prompt is compact ({historyPrompt.Length} chars) without hardcoded History examples.");

        // Same history request as H1, but with a metadata-only context. Source entries that carry
        // metadata and no text must be treated exactly like no source at all.
        var metadataRequest = BuildHistoryCausesGapRequest();
        var metadataSpec = profile.BuildPromptSpec(metadataRequest, PromptBuildContextFactory.Create(metadataRequest, BuildMetadataOnlySourceContext()));
        string metadataPrompt = new PromptRenderer().RenderUserPrompt(metadataSpec);
        // Both wordings are checked: the honest no-source line must be present, and the claim of
        // usable source text must be absent.
        Require(metadataPrompt.Contains("No usable source text is available", StringComparison.Ordinal), "Metadata-only context prompt must not imply source text can be used.");
        Require(!metadataPrompt.Contains("Usable source text available", StringComparison.Ordinal), "Metadata-only context prompt must not claim usable source text.");
        Require(!metadataPrompt.Contains("Use selected source/context material", StringComparison.OrdinalIgnoreCase), "Metadata-only context prompt must avoid old source-use wording.");
        results.Add("Case H1b: metadata-only source context is handled honestly.");

        // The baseline prompt already used the bilingual source context, so it doubles as the
        // with-source budget case with a larger 6000-character limit.
        string sourcePrompt = prompt;
        Require(sourcePrompt.Length < 6000, $"Initial prompt with compact context must stay under 6000 characters. Actual: {sourcePrompt.Length}.");
        Require(sourcePrompt.Contains("CONTEXT", StringComparison.Ordinal), "Source prompt must include global CONTEXT.");
        Require(sourcePrompt.Contains("French classroom vocabulary list", StringComparison.Ordinal), "Source prompt must include compact source title.");
        Require(sourcePrompt.Contains("Margo se leve", StringComparison.Ordinal), "Source prompt must include compact source excerpt.");
        // The fixture's metadata boilerplate must not be copied in as if it were source text,
        // while its title and excerpt must be.
        Require(!sourcePrompt.Contains("metadata only or no preview available", StringComparison.OrdinalIgnoreCase), "Source prompt must not include metadata-only boilerplate as source text.");
        results.Add($"Case H1c: compact source context prompt stays within budget ({sourcePrompt.Length} chars).");

        // The same French request is reused for the lesson, workspace, paused, classroom and
        // material-context cases, so only the context fixture changes between them.
        var lessonRequest = BuildFrenchGapRequest();
        string lessonPrompt = new PromptRenderer().RenderUserPrompt(profile.BuildPromptSpec(lessonRequest, PromptBuildContextFactory.Create(lessonRequest, BuildMultiLessonContext())));
        Require(lessonPrompt.Contains("Grammar exercise", StringComparison.Ordinal), "Prompt context must include active lesson grammar exercise.");
        Require(lessonPrompt.Contains("Lehrbuchtext", StringComparison.Ordinal), "Prompt context must include active lesson text.");
        Require(lessonPrompt.Contains("conjuguez les verbes", StringComparison.OrdinalIgnoreCase), "Prompt context must include grammar exercise text.");
        Require(lessonPrompt.Contains("Margo parle", StringComparison.Ordinal), "Prompt context must include lesson text.");
        // The end marker is how the check proves the active lesson text was passed whole. If the
        // text were cut short at any point, the marker would be missing.
        Require(lessonPrompt.Contains("FULL_LESSON_CONTEXT_END", StringComparison.Ordinal), "Prompt context must not truncate active lesson-level text.");
        results.Add("Case H1d: all active lesson-level context items are passed.");

        // The workspace fixture also carries lesson and sequence context, so one prompt tests both
        // inclusion and the order of the three context sections.
        string workspacePrompt = new PromptRenderer().RenderUserPrompt(profile.BuildPromptSpec(lessonRequest, PromptBuildContextFactory.Create(lessonRequest, BuildWorkspaceLessonSequenceContext())));
        Require(workspacePrompt.Contains("Active workspace context", StringComparison.Ordinal), "Prompt context must include active workspace context section.");
        Require(workspacePrompt.Contains("Workspace grammar reference", StringComparison.Ordinal), "Prompt context must include active workspace context item.");
        Require(workspacePrompt.Contains("WORKSPACE_CONTEXT_END", StringComparison.Ordinal), "Prompt context must not truncate active workspace-level text.");
        Require(workspacePrompt.Contains("Active lesson context", StringComparison.Ordinal), "Prompt context must include active lesson context section.");
        Require(workspacePrompt.Contains("Relevant sequence context", StringComparison.Ordinal), "Prompt context must include relevant sequence context after workspace and lesson.");
        // IndexOf gives -1 for a missing heading, but the three checks before this one require
        // each heading, so this comparison only decides order: workspace, then lesson, then
        // sequence.
        Require(workspacePrompt.IndexOf("Active workspace context", StringComparison.Ordinal) < workspacePrompt.IndexOf("Active lesson context", StringComparison.Ordinal)
            && workspacePrompt.IndexOf("Active lesson context", StringComparison.Ordinal) < workspacePrompt.IndexOf("Relevant sequence context", StringComparison.Ordinal),
            "Prompt context order must be Workspace, Lesson, then relevant Sequence.");
        results.Add("Case H1d2: active workspace and lesson context are both included with workspace first.");

        // Only the activity state differs between the two lesson items in this fixture. Paused
        // lesson items must be filtered out before rendering.
        string pausedPrompt = new PromptRenderer().RenderUserPrompt(profile.BuildPromptSpec(lessonRequest, PromptBuildContextFactory.Create(lessonRequest, BuildPausedLessonContext())));
        Require(pausedPrompt.Contains("Active lesson note", StringComparison.Ordinal), "Prompt context must include active lesson item.");
        Require(!pausedPrompt.Contains("Paused grammar exercise", StringComparison.Ordinal), "Prompt context must exclude paused lesson item.");
        results.Add("Case H1e: paused lesson-level context is excluded.");

        // The context section is built directly with a 1200-character budget, skipping the
        // renderer. This checks that classroom items follow the bundle's existing relevance
        // selection.
        string classroomContext = GlobalMaterialPromptSections.BuildCompactContextSection(PromptBuildContextFactory.Create(lessonRequest, BuildClassroomContext()), 1200).Content;
        Require(classroomContext.Contains("Relevant classroom profile", StringComparison.Ordinal), "Global context must include relevant classroom item selected by existing bundle decisions.");
        Require(!classroomContext.Contains("Unrelated classroom profile", StringComparison.Ordinal), "Global context must not include classroom items excluded by the existing selector.");
        results.Add("Case H1f: classroom context follows existing relevance/preprocess decisions.");

        // The teacher instruction and ItemsText are both set to the sequence topic, so relevance
        // can be matched against it. A related sequence item must be kept and an unrelated one
        // dropped.
        var sequenceRequest = BuildFrenchGapRequest();
        sequenceRequest.UserInstructions = "Create a Fill-in-the-Gap exercise for verbes en -er.";
        sequenceRequest.ItemsText = "verbes en -er";
        string sequencePrompt = new PromptRenderer().RenderUserPrompt(profile.BuildPromptSpec(sequenceRequest, PromptBuildContextFactory.Create(sequenceRequest, BuildSequenceContext())));
        Require(sequencePrompt.Contains("Relevant sequence context", StringComparison.Ordinal), "Prompt context must include relevant sequence context section.");
        Require(sequencePrompt.Contains("Sequence grammar explanation", StringComparison.Ordinal), "Prompt context must include relevant sequence grammar explanation.");
        Require(sequencePrompt.Contains("verbes en -er", StringComparison.Ordinal), "Prompt context must include matching sequence grammar text.");
        Require(!sequencePrompt.Contains("Unrelated sequence overview", StringComparison.Ordinal), "Prompt context must exclude irrelevant sequence context.");
        results.Add("Case H1f2: relevant sequence context is included without dumping unrelated sequence items.");

        // A passe simple request with a grammar-heavy fixture covers two things: workspace and
        // sequence grammar references must both appear, and the advanced-grammar warnings must be
        // added.
        var passeSimpleRequest = BuildFrenchPasseSimpleGapRequest();
        string passeSimplePrompt = new PromptRenderer().RenderUserPrompt(profile.BuildPromptSpec(passeSimpleRequest, PromptBuildContextFactory.Create(passeSimpleRequest, BuildPasseSimpleGrammarContext())));
        Require(passeSimplePrompt.Contains("Workspace passe simple reference", StringComparison.Ordinal), "Passe simple prompt must include workspace grammar reference.");
        Require(passeSimplePrompt.Contains("Sequence passe simple grammar", StringComparison.Ordinal), "Passe simple prompt must include relevant sequence grammar reference.");
        Require(passeSimplePrompt.Contains("Use grammar context to choose correct target forms", StringComparison.Ordinal), "Passe simple prompt must tell the model to use grammar context for target forms.");
        Require(passeSimplePrompt.Contains("use only valid forms of the requested tense/form", StringComparison.Ordinal), "Advanced grammar prompt must require valid requested forms.");
        Require(passeSimplePrompt.Contains("Do not use forms from another language", StringComparison.Ordinal), "Advanced grammar prompt must reject forms from another language.");
        Require(passeSimplePrompt.Contains("If unsure about an advanced form", StringComparison.Ordinal), "Advanced grammar prompt must prefer known simpler correct forms.");
        results.Add("Case H1f3: passe simple grammar context and advanced grammar wording are included.");

        // The boolean passed to the material-context fixture switches between the two cases the
        // failure messages describe. Without it, ordinary generation must leave material-level
        // context out; with it, the material must appear.
        Require(!GlobalMaterialPromptSections.BuildCompactContextSection(PromptBuildContextFactory.Create(lessonRequest, BuildMaterialContext(false)), 1200).Content.Contains("Selected material draft", StringComparison.Ordinal),
            "Ordinary new material generation must not include material-level context.");
        Require(GlobalMaterialPromptSections.BuildCompactContextSection(PromptBuildContextFactory.Create(lessonRequest, BuildMaterialContext(true)), 1200).Content.Contains("Selected material draft", StringComparison.Ordinal),
            "Teacher-selected material context must remain an explicit source for ordinary generation.");
        // Setting VariationKind to Differentiation makes material-level context appear even with
        // the fixture flag false. A variation of an existing material is the case that opens this
        // gate.
        var variationRequest = BuildFrenchGapRequest();
        variationRequest.Parameters["VariationKind"] = "Differentiation";
        Require(GlobalMaterialPromptSections.BuildCompactContextSection(PromptBuildContextFactory.Create(variationRequest, BuildMaterialContext(false)), 1200).Content.Contains("Selected material draft", StringComparison.Ordinal),
            "Material variation/differentiation must include material-level context.");
        results.Add("Case H1g: material context is gated to material-specific operations.");

        // The fully qualified type names give the same types that var infers elsewhere in this
        // method.
        NorraVio.WinUI.Models.Ai.AiTaskRequest temporalRequest = BuildFrenchTimeExpressionGapRequest();
        NorraVio.WinUI.Services.Ai.Prompting.Profiles.MaterialPromptSpec temporalSpec = profile.BuildPromptSpec(temporalRequest, PromptBuildContextFactory.Create(temporalRequest, BuildBilingualSourceContext()));
        string temporalPrompt = new PromptRenderer().RenderUserPrompt(temporalSpec);
        // The time-expression target must come from the teacher wording, and none of the regular
        // -er guidance may be attached to it.
        Require(temporalPrompt.Contains("Create a Fill-in-the-Gap about teacher-provided time expressions and Uhrzeiten.", StringComparison.Ordinal), "Time-expression target must resolve from teacher wording.");
        Require(!temporalPrompt.Contains("regular -er forms such as", StringComparison.Ordinal), "Time-expression target must not receive regular -er guidance.");
        results.Add("Case H2: time-expression Fill-in-the-Gap avoids hidden subject-specific bias.");

        // The target-priority request mixes an explicit grammar target, a theme and focus items.
        // The prompt must keep all three separate, with the explicit task target as the primary
        // target.
        NorraVio.WinUI.Models.Ai.AiTaskRequest targetPriorityRequest = BuildFrenchTargetPriorityGapRequest();
        NorraVio.WinUI.Services.Ai.Prompting.Profiles.MaterialPromptSpec targetPriorityPromptSpec = profile.BuildPromptSpec(targetPriorityRequest, PromptBuildContextFactory.Create(targetPriorityRequest, BuildBilingualSourceContext()));
        string targetPriorityPrompt = new PromptRenderer().RenderUserPrompt(targetPriorityPromptSpec);
        Require(targetPriorityPrompt.Contains("Lückentext zur Grammatik", StringComparison.Ordinal), "Primary target must use the explicit teacher task target.");
        Require(targetPriorityPrompt.Contains("Tagesablauf, Uhrzeiten", StringComparison.Ordinal), "Context/theme must stay separated from the primary target.");
        Require(targetPriorityPrompt.Contains("Learning objective/context", StringComparison.Ordinal), "Target priority prompt must include learning objective/context.");
        Require(targetPriorityPrompt.Contains("arrive, écoute, regarde", StringComparison.Ordinal), "Target priority prompt must include Focus items.");
        results.Add("Case H3: target priority keeps teacher target, context, learning objective, and Focus items.");

        // These checks run on the baseline prompt, whose request is expected to have didactic
        // remarks enabled. Case H4 then turns both remark options off and expects the same phrases
        // to vanish.
        Require(prompt.Contains("\"didacticRemarks\": \"one short teacher-facing note\"", StringComparison.Ordinal), "Initial prompt with didactic remarks output option must request didacticRemarks.");
        Require(prompt.Contains("DIDACTIC TASK", StringComparison.Ordinal), "Initial prompt must include didactic planning wording.");
        Require(prompt.Contains("why these targets fit the task and level", StringComparison.Ordinal), "Initial prompt must ask for task-specific item design reasoning.");
        Require(prompt.Contains("Didactic remarks must refer to the actual task", StringComparison.Ordinal), "Initial prompt must reject generic didactic remarks.");
        Require(prompt.Contains("Ground didacticRemarks in teacher request, learning objective, context, task type, focusItems, audience/level, and typical difficulty", StringComparison.Ordinal), "Initial prompt must ground didactic remarks in task/context/level.");
        Require(prompt.Contains("Be concrete, not generic", StringComparison.Ordinal), "Initial prompt must require concrete didactic remarks.");
        Require(prompt.Contains("Write didacticRemarks in German", StringComparison.Ordinal), "Initial prompt must include compact teacher-language didactic remark instruction.");
        Require(prompt.Contains("FILL-IN-THE-GAP DIDACTIC REMARKS", StringComparison.Ordinal), "Fill-in-the-Gap prompt must include its task-specific didactic remarks unit.");
        Require(prompt.Contains("Use the proven compact didactic shape", StringComparison.Ordinal), "Fill-in-the-Gap didactic unit must follow the working compact didactic pattern.");
        Require(prompt.Contains("Purpose: connect the gaps to the learning objective through sentence-level recall/application", StringComparison.Ordinal), "Fill-in-the-Gap didactic unit must name the purpose of gap work.");
        Require(prompt.Contains("Likely stumbling block", StringComparison.Ordinal), "Fill-in-the-Gap didactic unit must prompt likely stumbling blocks.");
        Require(prompt.Contains("Differentiation/classroom use", StringComparison.Ordinal), "Fill-in-the-Gap didactic unit must include practical differentiation or classroom-use guidance.");
        Require(prompt.Contains("Ground didacticRemarks in target:", StringComparison.Ordinal), "Fill-in-the-Gap didactic unit must ground remarks in target/context/focus/audience.");
        Require(prompt.Contains("Do not write labels inside didacticRemarks", StringComparison.Ordinal), "Fill-in-the-Gap didactic unit must keep didacticRemarks as natural prose.");
        // IncludeDidacticRemarks and ProduceDidacticRemarks are both set to false together. The
        // schema field, the writing instruction and the Fill-in-the-Gap didactic unit must then
        // all be omitted.
        var noRemarksRequest = BuildFrenchGapRequest();
        noRemarksRequest.IncludeDidacticRemarks = false;
        noRemarksRequest.ProduceDidacticRemarks = false;
        string noRemarksPrompt = new PromptRenderer().RenderUserPrompt(profile.BuildPromptSpec(noRemarksRequest, PromptBuildContextFactory.Create(noRemarksRequest, BuildBilingualSourceContext())));
        Require(!noRemarksPrompt.Contains("\"didacticRemarks\"", StringComparison.Ordinal), "Initial prompt without didactic remarks output option should omit didacticRemarks schema field.");
        Require(!noRemarksPrompt.Contains("Write didacticRemarks", StringComparison.Ordinal), "Initial prompt without didactic remarks output option should omit didacticRemarks instruction.");
        Require(!noRemarksPrompt.Contains("FILL-IN-THE-GAP DIDACTIC REMARKS", StringComparison.Ordinal), "Initial prompt without didactic remarks output option should omit the Fill-in-the-Gap didactic unit.");
        results.Add("Case H4: didacticRemarks prompt contract follows selected output parts.");

        // The policies are read from the baseline spec. Full-output repair must be allowed, and
        // localized patch repair must stay off.
        Require(spec.RepairPolicy.AllowFullOutputRepair, "Repair policy must allow full-output repair.");
        Require(!spec.RepairPolicy.AllowLocalizedPatchRepair, "Repair policy must keep localized PatchRepair disabled.");
        // The validation policy is identified only by an id containing fill-in-the-gap, compared
        // without regard to case.
        Require(spec.ValidationPolicy.Id.Contains("fill-in-the-gap", StringComparison.OrdinalIgnoreCase), "Validation policy must be Fill-in-the-Gap specific.");
        results.Add("Case I: Fill-in-the-Gap validation and repair policies are declared.");

        // Top-up mode is switched on through string parameters rather than typed fields. The
        // repair flag uses bool.TrueString, the already-used answers are a comma-separated list,
        // and the target is repeated verbatim.
        var topUpRequest = BuildFrenchGapRequest();
        topUpRequest.RequestedItemCount = 3;
        topUpRequest.Parameters["FillInTheGapTopUpRepair"] = bool.TrueString;
        topUpRequest.Parameters["FillInTheGapAlreadyUsedAnswers"] = "alpha, beta, gamma, delta, epsilon";
        topUpRequest.Parameters["FillInTheGapTopUpTarget"] = "Create a Fill-in-the-Gap exercise for the teacher-provided target forms.";
        var topUpSpec = profile.BuildPromptSpec(topUpRequest, PromptBuildContextFactory.Create(topUpRequest, BuildBilingualSourceContext()));
        string topUpPrompt = new PromptRenderer().RenderUserPrompt(topUpSpec);
        // Worked number: the top-up sets RequestedItemCount to 3, and the prompt must ask for 4
        // additional candidates while still stating that at least 3 more valid items are needed.
        // That is a margin of one, not the two used for initial prompts.
        Require(topUpPrompt.Contains("Create 4 additional structured Fill-in-the-Gap candidate items", StringComparison.Ordinal), "Top-up prompt must be targeted to additional items.");
        Require(topUpPrompt.Contains("Need at least 3 more valid items", StringComparison.Ordinal), "Top-up prompt must state the missing count.");
        Require(topUpPrompt.Contains("Target: Create a Fill-in-the-Gap exercise for the teacher-provided target forms.", StringComparison.Ordinal), "Top-up prompt must keep the original teacher target.");
        // The already-used answers must be passed through so the model avoids repeating them in
        // the new candidates.
        Require(topUpPrompt.Contains("alpha, beta, gamma, delta, epsilon", StringComparison.Ordinal), "Top-up prompt must include already-used answers.");
        Require(topUpPrompt.Contains("CONTEXT", StringComparison.Ordinal), "Top-up prompt must include compact global context.");
        Require(topUpPrompt.Contains("Do not use infinitives, participles, forms from another language, or pseudo-forms as answers unless explicitly requested", StringComparison.Ordinal), "Top-up prompt must explicitly prevent unintended infinitives and invalid forms.");
        // Top-up prompts are held to 2200 characters. The negative checks below keep the full
        // initial didactic contract and the older sections out of this shorter path.
        Require(topUpPrompt.Length < 2200, $"Top-up prompt must stay short. Actual: {topUpPrompt.Length}.");
        Require(!topUpPrompt.Contains("DIDACTIC CONTRACT", StringComparison.Ordinal), "Top-up prompt must not include the full initial didactic contract.");
        Require(!topUpPrompt.Contains("full-output repair", StringComparison.OrdinalIgnoreCase), "Top-up prompt must not use full-output repair wording.");
        Require(!topUpPrompt.Contains("SUBJECT AND AUDIENCE", StringComparison.OrdinalIgnoreCase), "Top-up prompt must not include old subject/audience section.");
        Require(!topUpPrompt.Contains("DIFFERENTIATION", StringComparison.OrdinalIgnoreCase), "Top-up prompt must not include differentiation section.");
        Require(!topUpPrompt.Contains("ANSWER TARGET GUIDANCE", StringComparison.OrdinalIgnoreCase), "Top-up prompt must not include old answer guidance section.");
        Require(!topUpPrompt.Contains("CONTEXT AND SOURCE USE", StringComparison.OrdinalIgnoreCase), "Top-up prompt must not include old context/source section.");
        Require(!topUpPrompt.Contains("SELF-CHECK BEFORE FINAL JSON", StringComparison.OrdinalIgnoreCase), "Top-up prompt must not include self-check section.");
        Require(!topUpPrompt.Contains("REPAIR POLICY", StringComparison.OrdinalIgnoreCase), "Top-up prompt must not include repair policy section.");
        results.Add($"Case J: targeted top-up prompt is compact ({topUpPrompt.Length} chars) and includes used answers.");

        // Only the repair flag is set here, with no used answers or target parameters. The
        // no-source top-up must still render the honest no-source line and stay under 1600
        // characters.
        var topUpHistoryRequest = BuildHistoryCausesGapRequest();
        topUpHistoryRequest.RequestedItemCount = 3;
        topUpHistoryRequest.Parameters["FillInTheGapTopUpRepair"] = bool.TrueString;
        var topUpHistorySpec = profile.BuildPromptSpec(topUpHistoryRequest, PromptBuildContextFactory.Create(topUpHistoryRequest, new ContextBundle()));
        string topUpHistoryPrompt = new PromptRenderer().RenderUserPrompt(topUpHistorySpec);
        Require(topUpHistoryPrompt.Length < 1600, $"Top-up no-source prompt must stay under 1600 characters. Actual: {topUpHistoryPrompt.Length}.");
        Require(topUpHistoryPrompt.Contains("No usable source text is available", StringComparison.Ordinal), "Top-up no-source prompt must include honest no-source line.");
        results.Add($"Case J1: top-up no-source prompt is compact ({topUpHistoryPrompt.Length} chars).");

        // Both switches are set back to false so that the process-wide state does not carry the
        // profile flags into later checks. This runs only if every Require above lets execution
        // reach it.
        AppContext.SetSwitch("NorraVio.EnableMaterialPromptProfiles", false);
        AppContext.SetSwitch("NorraVio.EnableFillInTheGapPromptProfile", false);
    }
}
