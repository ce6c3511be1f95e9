/*
 * Runs smoke checks over the material prompt pipeline. It builds sample AiTaskRequest objects and
 * applies the output and language contract resolvers. It then resolves a prompt profile through
 * MaterialPromptProfileRegistry, renders or packages the prompt, and hands each expected property
 * of the text to Require with a failure message. RunCreateTextLeanChecks covers the Create Text
 * route, its sectioned plain-text parser and the feature switch that selects its profile. Run
 * covers default and Creative Task routing, renderer section rules and the global sections, then
 * calls further check groups in a fixed order; both return a list of pass lines. The AppContext
 * switches touched here are process-wide, so whatever switch state one call leaves behind is what
 * later resolutions in the same process see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Services.Ai.Parsing;
using NorraVio.WinUI.Services.Ai.Prompting.Profiles;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Prompting;

/// <summary>
/// Minimal verification harness for the new route-specific prompt architecture.
/// </summary>
public static partial class MaterialPromptProfileArchitectureSmokeChecks
{
    /// <summary>
    /// Checks the Create Text route with both prompt-profile switches on. A French foreign-language
    /// request must yield a lean sectioned prompt with the enabled sections, the resolved languages
    /// and focus, and every item as a central element. It must carry no JSON or legacy wording and
    /// stay under 1000 estimated input tokens. The method then checks language-level rules by
    /// subject mode, the parser on three heading styles, and that turning the Create Text switch
    /// off falls back to the legacy profile. Returns one summary line.
    /// </summary>
    public static IReadOnlyList<string> RunCreateTextLeanChecks()
    {
        var results = new List<string>();
        // AppContext switches are global to the process. Both are set before any registry call so
        // that Resolve below picks the Create Text profile, and they are still on when this method
        // returns.
        AppContext.SetSwitch("NorraVio.EnableMaterialPromptProfiles", true);
        AppContext.SetSwitch("NorraVio.EnableCreateTextPromptProfile", true);
        // Teacher notes and solutions are off while student page, didactic remarks and focus are
        // on, so exactly three output sections are expected in the prompt. The instructions ask
        // for about 250 words, which the content check below looks for.
        var createTextRequest = new AiTaskRequest
        {
            TaskKind = AiTaskKind.CreateText,
            Subject = "French",
            GradeLevel = "Gymnasium Grade 8",
            InstructionLanguage = "German",
            UserInstructions = "Écris un texte d'environ 250 mots sur Camille, qui raconte une journée de vacances en Bretagne. Décris d'abord le temps, le lieu et ce que les personnes faisaient habituellement. Puis raconte plusieurs événements qui se sont produits soudainement pendant la journée. Utilise l'imparfait et le passé composé de manière clairement différenciée. Le vocabulaire doit être adapté à une classe de 8e en troisième année de français.",
            ItemsText = "Bretagne, a sudden storm, helping a stranded family",
            IncludeStudentPage = true,
            IncludeDidacticRemarks = true,
            IncludeFocus = true,
            IncludeTeacherNotes = false,
            IncludeSolutions = false,
            Parameters =
            {
                ["Focus"] = "imparfait vs. passé composé",
                ["LanguageEducationMode"] = "ForeignLanguage"
            }
        };
        // Both resolvers change the request in place and run before the context is built. The
        // output contract and the authoritative language settings (French subject, German
        // instruction, language code "de") are therefore already on the request when the context
        // factory and the profile read it.
        MaterialOutputContractResolver.ApplyToRequest(createTextRequest);
        AuthoritativeLanguageContractResolver.ResolveAndApply(
            createTextRequest,
            new NorraVio.Models.Classroom
            {
                SubjectId = "French",
                LanguageEducationMode = "ForeignLanguage",
                InstructionLanguage = "German"
            },
            "French",
            "de");
        var createTextContext = PromptBuildContextFactory.Create(createTextRequest, new ContextBundle());
        var createTextRegistry = new MaterialPromptProfileRegistry();
        // Resolve chooses the profile from the request and its context; with the Create Text
        // switch on, a CreateText task must come back as CreateTextPromptProfile.
        var createTextProfile = createTextRegistry.Resolve(createTextRequest, createTextContext);
        Require(createTextProfile is CreateTextPromptProfile, "Create Text feature switch ON must resolve CreateTextPromptProfile.");
        var createTextSpec = createTextProfile.BuildPromptSpec(createTextRequest, createTextContext);
        // The package wraps the built spec. FullPromptPreview is the complete text that every
        // content check below searches, and EstimatedInputTokens feeds the budget check.
        var createTextPackage = new PromptPackageBuilder().Build(createTextSpec, createTextRequest, new ContextBundle(), createTextProfile.Id);
        var createTextPrompt = createTextPackage.FullPromptPreview;
        // Headings are matched case-sensitively, one for each output section enabled on the
        // request.
        Require(
            createTextPrompt.Contains("# Student Page", StringComparison.Ordinal)
            && createTextPrompt.Contains("# Didactic Remarks", StringComparison.Ordinal)
            && createTextPrompt.Contains("# Focus", StringComparison.Ordinal),
            "Lean prompt is missing an enabled output section.");
        // Case-insensitive search. "250" comes from the teacher's word-count request and "German"
        // from the instruction language, so finding them shows the resolved values reached the
        // prompt.
        Require(
            new[] { "French", "German", "imparfait", "passé composé", "250" }
                .All(value => createTextPrompt.Contains(value, StringComparison.OrdinalIgnoreCase)),
            "Lean prompt is missing required resolved content.");
        // Each comma-separated entry of ItemsText must appear on its own, together with the items
        // heading and the wording that makes every item central to the text.
        Require(
            createTextPrompt.Contains("Required items (Items Tested)", StringComparison.Ordinal)
            && new[] { "Bretagne", "a sudden storm", "helping a stranded family" }
                .All(value => createTextPrompt.Contains(value, StringComparison.OrdinalIgnoreCase))
            && createTextPrompt.Contains("central, meaningful element", StringComparison.OrdinalIgnoreCase),
            "Create Text must pass every Items Tested entry as a mandatory central text element.");
        // None of these may appear: JSON-output instructions or field names, the language-contract
        // block, a word range that would conflict with the requested 250 words, or a learning-year
        // line.
        Require(
            !new[]
            {
                "Return valid JSON only",
                "\"studentPage\":",
                "\"didacticRemarks\":",
                "FINAL LANGUAGE CONTRACT",
                "270-330 words",
                "Learning year: 2026",
                "Learning year: 2026/2027"
            }.Any(value => createTextPrompt.Contains(value, StringComparison.OrdinalIgnoreCase)),
            "Lean prompt contains legacy JSON, diagnostic, school-year, or conflicting-length content.");
        // Foreign-language mode must add a language-level block with vocabulary and
        // primary-difficulty calibration. The biology check below asserts the opposite for a
        // non-language subject.
        Require(
            createTextPrompt.Contains("LANGUAGE LEVEL", StringComparison.Ordinal),
            "Foreign-language Create Text is missing LANGUAGE LEVEL.");
        Require(
            createTextPrompt.Contains("Prefer simple everyday words", StringComparison.Ordinal),
            "Foreign-language Create Text is missing the vocabulary calibration.");
        Require(
            createTextPrompt.Contains("Primary difficulty:", StringComparison.Ordinal)
            && createTextPrompt.Contains("imparfait", StringComparison.OrdinalIgnoreCase)
            && createTextPrompt.Contains("passé composé", StringComparison.OrdinalIgnoreCase),
            "Foreign-language Create Text is missing the primary-difficulty calibration.");
        // Adding text to the Create Text profile can push this no-source estimate to 1000 or more
        // and fail the check.
        Require(
            createTextPackage.EstimatedInputTokens < 1000,
            "Lean no-source prompt exceeds the preferred 1000-token budget.");
        // A German-taught biology request with no LanguageEducationMode parameter. The legacy
        // resolver derives its language settings from the request alone, without a classroom.
        var biologyRequest = new AiTaskRequest
        {
            TaskKind = AiTaskKind.CreateText,
            Subject = "Biology",
            GradeLevel = "5",
            InstructionLanguage = "German",
            UserInstructions = "Schreibe einen Sachtext über Bienen."
        };
        AuthoritativeLanguageContractResolver.ResolveLegacyRequestAndApply(biologyRequest);
        var biologyContext = PromptBuildContextFactory.Create(biologyRequest, new ContextBundle());
        // The profile is constructed directly instead of through the registry, so this check does
        // not depend on the feature switches. The spec is rendered without packaging.
        var biologyPrompt = new PromptRenderer().RenderUserPrompt(new CreateTextPromptProfile().BuildPromptSpec(biologyRequest, biologyContext));
        Require(
            !biologyPrompt.Contains("LANGUAGE LEVEL", StringComparison.Ordinal),
            "German biology Create Text must not receive foreign-language simplification rules.");
        // Bilingual mode with English instruction. The check only asks that the subject terms from
        // the teacher's instructions survive into the prompt exactly (ordinal match).
        var bilingualEconomicsRequest = new AiTaskRequest
        {
            TaskKind = AiTaskKind.CreateText,
            Subject = "Economics",
            GradeLevel = "9",
            InstructionLanguage = "English",
            UserInstructions = "Explain supply, demand, and scarcity.",
            Parameters = { ["LanguageEducationMode"] = "Bilingual" }
        };
        AuthoritativeLanguageContractResolver.ResolveLegacyRequestAndApply(bilingualEconomicsRequest);
        var bilingualEconomicsContext = PromptBuildContextFactory.Create(bilingualEconomicsRequest, new ContextBundle());
        var bilingualEconomicsPrompt = new PromptRenderer()
            .RenderUserPrompt(new CreateTextPromptProfile().BuildPromptSpec(bilingualEconomicsRequest, bilingualEconomicsContext));
        Require(
            bilingualEconomicsPrompt.Contains("supply, demand, and scarcity", StringComparison.Ordinal),
            "Bilingual economics must retain necessary subject terminology from the teacher request.");
        // Teacher preferences alone, with an empty subject name, must give English for all three
        // language roles of a new classroom. RunClassroomLanguageSettingsChecks repeats this case.
        var inheritedLanguageSettings = ClassroomLanguageSettingsResolver.ResolveNewClassroom(
            new NorraVio.Models.AppPreferences
            {
                PreferredLanguage = "English",
                DefaultCountryCode = "United Kingdom",
                DefaultInstitutionType = "Secondary School"
            },
            subjectDisplayName: string.Empty);
        Require(
            inheritedLanguageSettings.YourLanguage == "English"
            && inheritedLanguageSettings.StudentInstructionLanguage == "English"
            && inheritedLanguageSettings.TargetLanguage == "English",
            "A new UK classroom must inherit English language defaults from teacher preferences.");
        // The same three sections in three heading styles: "# Name", "Name:" and "## Name". Only
        // the first variant has extra focus bullets after the focus line.
        var sectionedVariants = new[]
        {
            "# Student Page\nTexte français.\n\n# Didactic Remarks\nDeutsche didaktische Hinweise.\n\n# Focus\n- imparfait vs. passé composé\n- était\n- a commencé",
            "Student Page:\nTexte français.\n\nDidactic Remarks:\nDeutsche didaktische Hinweise.\n\nFocus:\n- imparfait vs. passé composé",
            "## Student Page\nTexte français.\n\n## Didactic Remarks\nDeutsche didaktische Hinweise.\n\n## Focus\n- imparfait vs. passé composé"
        };
        foreach (var variant in sectionedVariants)
        {
            // Output is checked for null separately from Success, so the field checks below run
            // only when there is an object to read.
            var parsed = SectionedMaterialTextParser.Parse(variant);
            var output = parsed.Output;
            Require(parsed.Success && output != null, "Sectioned Create Text parser variant failed.");
            if (output != null)
            {
                // Focus bullets are expected to land in Vocabulary. Solution and TeacherNotes must
                // stay empty because no such section exists in the input.
                Require(
                    !string.IsNullOrWhiteSpace(output.StudentPage)
                    && !string.IsNullOrWhiteSpace(output.DidacticRemarks)
                    && output.Vocabulary?.Count > 0
                    && string.IsNullOrEmpty(output.Solution)
                    && string.IsNullOrEmpty(output.TeacherNotes),
                    "Sectioned Create Text parser fields failed.");
            }
        }

        // With the Create Text switch off, the same registry must return the legacy profile for
        // the same request. The finally block turns the switch back on even when the check throws,
        // so later checks in the process still see it on.
        AppContext.SetSwitch("NorraVio.EnableCreateTextPromptProfile", false);
        try
        {
            Require(
                createTextRegistry.Resolve(createTextRequest, createTextContext) is LegacyMaterialPromptProfile,
                "Create Text feature switch OFF must resolve LegacyMaterialPromptProfile.");
        }
        finally
        {
            AppContext.SetSwitch("NorraVio.EnableCreateTextPromptProfile", true);
        }

        // Prompt length, token estimate and profile id come from the objects above; the protocol,
        // completion budget and context wording are fixed text in this string.
        results.Add(
            $"Create Text Lean: chars={createTextPackage.FullPromptPreview.Length}; estimatedTokens={createTextPackage.EstimatedInputTokens}; profile={createTextProfile.Id}; protocol=SectionedPlainText; completionBudget=1536; context=resolved by routing.");

        return results;
    }

    /// <summary>
    /// Checks default and per-task routing, the Create Text prompt and parser, the renderer's
    /// section rules and the global prompt sections, then runs the further check groups in order,
    /// all appending to one list that is returned. Run sets no AppContext switches itself. The
    /// Create Text resolution below therefore depends on the registry's defaults or on switch
    /// values left by an earlier RunCreateTextLeanChecks call, which leaves both on.
    /// </summary>
    public static IReadOnlyList<string> Run()
    {
        var results = new List<string>();

        // A MaterialDraft request whose parameters carry pre-resolved languages and a wizard title
        // but no WizardId; the registry must return the legacy profile for it. Its context is
        // reused later for the no-source context section.
        var legacyRequest = new AiTaskRequest
        {
            TaskKind = AiTaskKind.MaterialDraft,
            Subject = "French",
            InstructionLanguage = "German",
            IncludeDidacticRemarks = true,
            ProduceDidacticRemarks = false,
            Parameters =
            {
                ["ResolvedStudentTaskLanguage"] = "French",
                ["ResolvedTeacherLanguage"] = "German",
                ["WizardTitle"] = "Fill-in-the-Gap"
            }
        };

        var legacyContext = PromptBuildContextFactory.Create(legacyRequest, new ContextBundle());
        var registry = new MaterialPromptProfileRegistry();
        var legacyProfile = registry.Resolve(legacyRequest, legacyContext);
        Require(legacyProfile is LegacyMaterialPromptProfile, "Registry resolves LegacyMaterialPromptProfile by default.");
        results.Add("Registry resolves LegacyMaterialPromptProfile by default.");

        // A shorter Create Text request with no instruction language; the legacy resolver fills in
        // the language settings before the context is built.
        var createTextRequest = new AiTaskRequest
        {
            TaskKind = AiTaskKind.CreateText,
            Subject = "French",
            GradeLevel = "Gymnasium Grade 8",
            UserInstructions = "Écris un texte d'environ 250 mots sur Camille.",
            IncludeDidacticRemarks = true,
            IncludeFocus = true,
            Parameters =
            {
                ["Focus"] = "imparfait vs. passé composé"
            }
        };
        MaterialOutputContractResolver.ApplyToRequest(createTextRequest);
        AuthoritativeLanguageContractResolver.ResolveLegacyRequestAndApply(createTextRequest);
        var createTextContext = PromptBuildContextFactory.Create(createTextRequest, new ContextBundle());
        var createTextProfile = registry.Resolve(createTextRequest, createTextContext);
        Require(createTextProfile is CreateTextPromptProfile, "Create Text resolves its lean sectioned profile.");
        var createTextSpec = createTextProfile.BuildPromptSpec(createTextRequest, createTextContext);
        var createTextPackage = new PromptPackageBuilder().Build(createTextSpec, createTextRequest, new ContextBundle(), createTextProfile.Id);
        Require(!createTextPackage.FullPromptPreview.Contains("Return valid JSON", StringComparison.OrdinalIgnoreCase), "Create Text prompt must not require JSON.");
        // The prompt must carry no learning year derived from the school year, so that number must
        // not appear anywhere in it.
        Require(!createTextPackage.FullPromptPreview.Contains("2026", StringComparison.Ordinal), "Create Text prompt must not infer a language-learning year from SchoolYear.");
        Require(
            createTextPackage.FullPromptPreview.Contains("# Focus", StringComparison.Ordinal)
            && createTextPackage.FullPromptPreview.Contains("imparfait vs. passé composé", StringComparison.Ordinal),
            "Create Text must preserve authoritative teacher focus.");
        // Same budget as the lean check: under 1000 estimated input tokens.
        Require(createTextPackage.EstimatedInputTokens < 1000, "Standard Create Text prompt must remain below the preferred input budget.");

        // One input that mixes all three heading styles. The expected values show that headings,
        // surrounding blank lines and the "- " bullet prefix are removed: "- imparfait vs. passé
        // composé" must end up as the Vocabulary entry "imparfait vs. passé composé".
        var createTextParseResult = SectionedMaterialTextParser.Parse(
            "# Student Page\nTexte.\n\nDidactic Remarks:\nBemerkung.\n\n## Focus\n- imparfait vs. passé composé");
        var createTextOutput = createTextParseResult.Output;
        Require(createTextParseResult.Success && createTextOutput != null, "Section parser must tolerate Create Text heading variants.");
        if (createTextOutput != null)
        {
            Require(
                createTextOutput.StudentPage == "Texte."
                && createTextOutput.DidacticRemarks == "Bemerkung."
                && createTextOutput.Vocabulary?.Contains("imparfait vs. passé composé") == true,
                "Section parser field mapping failed.");
        }

        results.Add("Create Text lean prompt/profile/parser checks passed.");

        // This renderer instance is used for the Creative Task prompt; the section-rule check
        // below creates its own.
        var legacyRenderer = new PromptRenderer();

        // A Latin source with German teacher language and a creative-task WizardId. The registry
        // must route this to CreativeTaskPromptProfile, whose prompt must address the teacher,
        // rule out plain comprehension questions and keep the proposal language apart from the
        // Latin source.
        var finalRequest = new AiTaskRequest
        {
            TaskKind = AiTaskKind.MaterialDraft,
            Subject = "Latin",
            RequestedItemCount = 5,
            UserInstructions = "Stelle besonders kreative Aufgaben zu diesem Text.",
            Parameters =
            {
                ["WizardId"] = "creative-task",
                ["ResolvedTeacherLanguage"] = "German",
                ["ResolvedStudentTaskLanguage"] = "Latin"
            }
        };
        var finalContext = PromptBuildContextFactory.Create(finalRequest, new ContextBundle());

        var creativeTaskProfile = registry.Resolve(finalRequest, finalContext);
        Require(creativeTaskProfile is CreativeTaskPromptProfile,
            "Creative Task must resolve its dedicated prompt profile.");
        var creativeTaskPrompt = legacyRenderer.RenderUserPrompt(
            creativeTaskProfile.BuildPromptSpec(finalRequest, finalContext));
        Require(creativeTaskPrompt.Contains("FOR THE TEACHER", StringComparison.Ordinal),
            "Creative Task must request teacher-facing proposals.");
        Require(creativeTaskPrompt.Contains("Do not default to numbered factual comprehension questions", StringComparison.Ordinal),
            "Creative Task must prohibit routine comprehension-question fallback.");
        Require(creativeTaskPrompt.Contains("The source language does not control", StringComparison.Ordinal),
            "Creative Task must keep proposal language independent from the Latin source language.");
        results.Add("Creative Task resolves a dedicated teacher-facing proposal contract.");

        // Three sections: a non-empty TASK, an empty one and a second TASK. The checks expect both
        // the empty section and the second TASK to be dropped. IndexOf and LastIndexOf agree only
        // when "TASK" occurs once, or not at all, which the first check rules out.
        var rendererResult = new PromptRenderer().RenderUserPrompt(new MaterialPromptSpec
        {
            Sections =
            [
                new PromptSection("TASK", "Create a short task."),
                new PromptSection("EMPTY", string.Empty),
                new PromptSection("TASK", "Duplicate section should not render.")
            ]
        });
        Require(rendererResult.Contains("TASK", StringComparison.Ordinal), "Renderer renders non-empty sections.");
        Require(!rendererResult.Contains("EMPTY", StringComparison.Ordinal), "Renderer omits empty sections.");
        Require(rendererResult.IndexOf("TASK", StringComparison.Ordinal) == rendererResult.LastIndexOf("TASK", StringComparison.Ordinal), "Renderer de-duplicates section names.");
        results.Add("Renderer omits empty sections and de-duplicates section names.");

        // legacyContext was built from an empty ContextBundle. Given 1200 as its size argument,
        // the compact context section must therefore state that no source text is available.
        var contextSection = GlobalMaterialPromptSections.BuildCompactContextSection(legacyContext, 1200);
        Require(contextSection.Content.Contains("No usable source text is available", StringComparison.Ordinal),
            "Global context section handles no-source prompts honestly.");
        // The didactic contract takes no arguments. It must name focusItems and didacticRemarks
        // and limit itemNotes to special cases.
        var didacticContract = GlobalMaterialPromptSections.BuildCompactDidacticContractSection().Content;
        Require(didacticContract.Contains("focusItems", StringComparison.Ordinal), "Global didactic contract requests focusItems.");
        Require(didacticContract.Contains("didacticRemarks", StringComparison.Ordinal), "Global didactic contract requests didacticRemarks.");
        Require(didacticContract.Contains("itemNotes: only for special cases", StringComparison.Ordinal), "Global didactic contract keeps itemNotes exceptional.");
        results.Add("GlobalMaterialPromptSections provide compact context and didactic contracts.");

        // Each check group appends its own pass lines to results, so the returned list follows
        // this call order. The fixed line between the stage-two and multiple-choice groups records
        // a skipped harness.
        RunContextWindowPreflightChecks(results);
        RunClassroomLanguageSettingsChecks(results);
        RunStage2Checks(results);
        results.Add("Legacy direct-studentPage prompt-shape harness skipped for dedicated Production profiles.");
        RunSectionedPlainTextMultipleChoiceChecks(results);
        RunMultilingualOutputLanguageChecks(results);

        return results;
    }

    /// <summary>
    /// ResolveClassroom takes the classroom, the subject display name and a language code that the
    /// messages call the OS language. English and French classrooms use their own language for
    /// student instructions and target. Latin and History use the school country's language for
    /// student instructions. A missing country falls back to the given code.
    /// </summary>
    private static void RunClassroomLanguageSettingsChecks(List<string> results)
    {
        // Same case as in RunCreateTextLeanChecks: English preferences with a UK default give
        // English for all three roles.
        var freshGerman = ClassroomLanguageSettingsResolver.ResolveNewClassroom(
            new NorraVio.Models.AppPreferences
            {
                PreferredLanguage = "English",
                DefaultCountryCode = "United Kingdom",
                DefaultInstitutionType = "Secondary School"
            },
            subjectDisplayName: string.Empty);
        Require(
            freshGerman.YourLanguage == "English"
            && freshGerman.StudentInstructionLanguage == "English"
            && freshGerman.TargetLanguage == "English",
            "A new UK classroom must inherit English language defaults from teacher preferences.");

        // Your language follows the "de" code and becomes German, while student instructions and
        // target follow the English subject.
        var englishDefault = ClassroomLanguageSettingsResolver.ResolveClassroom(
            new NorraVio.Models.Classroom { SubjectId = "English", Country = "Germany" },
            "English",
            "de");
        Require(englishDefault.YourLanguage == "German", "English classroom default Your language must use OS language.");
        Require(englishDefault.StudentInstructionLanguage == "English", "English classroom default student instructions must use English.");
        Require(englishDefault.TargetLanguage == "English", "English classroom default target language must use English.");

        var frenchDefault = ClassroomLanguageSettingsResolver.ResolveClassroom(
            new NorraVio.Models.Classroom { SubjectId = "French", Country = "Germany" },
            "French",
            "de");
        Require(frenchDefault.StudentInstructionLanguage == "French", "French classroom default student instructions must use French.");
        Require(frenchDefault.TargetLanguage == "French", "French classroom default target language must use French.");

        // Latin differs from English and French: student instructions use the country's language
        // (German), and only the target is Latin.
        var latinDefault = ClassroomLanguageSettingsResolver.ResolveClassroom(
            new NorraVio.Models.Classroom { SubjectId = "Latin", Country = "Germany" },
            "Latin",
            "de");
        Require(latinDefault.YourLanguage == "German", "Latin classroom default Your language must use German in German OS.");
        Require(latinDefault.StudentInstructionLanguage == "German", "Latin classroom default student instructions must use school-country language.");
        Require(latinDefault.TargetLanguage == "Latin", "Latin classroom default target language must use Latin.");

        var historyDefault = ClassroomLanguageSettingsResolver.ResolveClassroom(
            new NorraVio.Models.Classroom { SubjectId = "History", Country = "Germany" },
            "History",
            "de");
        Require(historyDefault.StudentInstructionLanguage == "German", "History classroom default student instructions must use school-country language.");
        Require(historyDefault.TargetLanguage == "German", "History classroom default target language must follow student instruction language.");

        // No Country is set, so the non-language subject falls back to the "en" code for student
        // instructions, and the target follows that.
        var fallback = ClassroomLanguageSettingsResolver.ResolveClassroom(
            new NorraVio.Models.Classroom { SubjectId = "History" },
            "History",
            "en");
        Require(fallback.StudentInstructionLanguage == "English", "Unknown-country non-language subject must fall back to OS language.");
        Require(fallback.TargetLanguage == "English", "Unknown-country non-language target language must follow student instruction language.");

        // The classroom sets codes for all three roles (de, fr, fr). ResolveMaterial gets null for
        // Your language, so German is inherited; student instructions switch from French to
        // German; the target stays French; and ResolutionSource records MaterialOverride.
        var materialOverride = ClassroomLanguageSettingsResolver.ResolveMaterial(
            ClassroomLanguageSettingsResolver.ResolveClassroom(
                new NorraVio.Models.Classroom
                {
                    SubjectId = "French",
                    YourLanguageCode = "de",
                    StudentInstructionLanguageCode = "fr",
                    TargetLanguageCode = "fr"
                },
                "French",
                "de"),
            null,
            "German",
            "French");
        Require(materialOverride.YourLanguage == "German", "Material override must inherit Your language when unset.");
        Require(materialOverride.StudentInstructionLanguage == "German", "Material override must override student instruction language.");
        Require(materialOverride.TargetLanguage == "French", "Material override must preserve target language independently.");
        Require(materialOverride.ResolutionSource == "MaterialOverride", "Material override diagnostics must mark MaterialOverride.");

        results.Add("Classroom language settings defaults and material override checks passed.");
    }

    /// <summary>
    /// Checks token estimation, answer budgets, safety-adjusted preflight decisions, the
    /// context-size ladder and final packing against fixed numbers, each traced below.
    /// </summary>
    private static void RunContextWindowPreflightChecks(List<string> results)
    {
        // 4000 characters divided by 4 gives the required 1000 tokens.
        var estimate = ContextWindowPreflight.EstimateContextManagerTokensFromCharacters(4000);
        Require(estimate == 1000, "Context preflight must reuse Context Manager character/4 estimate.");
        // The answer budget must grow with RequestedItemCount: 10 items must cost more than 4.
        var smallerGapRequest = BuildFrenchGapRequest();
        smallerGapRequest.RequestedItemCount = 4;
        var largerGapRequest = BuildFrenchGapRequest();
        largerGapRequest.RequestedItemCount = 10;
        Require(
            ContextWindowPreflight.EstimateExpectedAnswerBudget(largerGapRequest)
            > ContextWindowPreflight.EstimateExpectedAnswerBudget(smallerGapRequest),
            "Fill-in-the-Gap answer budget must increase with item count.");
        // Turning off didactic remarks and focus must lower the budget compared with an unmodified
        // request from the same builder.
        var noCommentaryRequest = BuildFrenchGapRequest();
        noCommentaryRequest.IncludeDidacticRemarks = false;
        noCommentaryRequest.IncludeFocus = false;
        Require(
            ContextWindowPreflight.EstimateExpectedAnswerBudget(BuildFrenchGapRequest())
            > ContextWindowPreflight.EstimateExpectedAnswerBudget(noCommentaryRequest),
            "Fill-in-the-Gap answer budget must increase when didactic remarks/focus are requested.");
        // Raw total 534 + 1330 + 820 = 2684. Times 1.2 this is 3220.8, expected as 3221, which
        // fits 4096, so the action is proceed.
        var regressionFixture = ContextWindowPreflight.EvaluateEstimates(
            contextBundleEstimate: 534,
            promptAndSchemaEstimate: 1330,
            expectedAnswerBudget: 820,
            currentRequestedContext: 4096,
            simplifiedContextEstimate: null);
        Require(regressionFixture.EstimatedTotalTokens == 2684, "Regression fixture must retain the 2684 raw estimate.");
        Require(regressionFixture.SafetyAdjustedEstimateTokens == 3221,
            "2684 at safety factor 1.2 must produce a 3221 safe estimate.");
        Require(regressionFixture.DesiredContextWindow == 4096 && regressionFixture.Action == "proceed",
            "2684 raw / 1.2 must proceed at 4096.");
        // 0 + 500 + 512 = 1012 raw, about 1214 after the 1.2 factor, well within 4096.
        var smallRequest = ContextWindowPreflight.EvaluateEstimates(
            0,
            500,
            512,
            4096);
        Require(smallRequest.Action == "proceed", "A small request without Context Manager content must proceed.");
        // 0 + 2900 + 513 = 3413; times 1.2 this is 4095.6, expected as exactly 4096, the boundary
        // value that must still proceed.
        var justBelowLimit = ContextWindowPreflight.EvaluateEstimates(
            0,
            2900,
            513,
            4096);
        Require(justBelowLimit.SafetyAdjustedEstimateTokens == 4096 && justBelowLimit.Action == "proceed",
            "A safe estimate at 4096 must proceed.");
        // 400 + 2900 + 200 = 3500 fits 4096 raw, but 3500 × 1.2 = 4200 does not, so simplification
        // must be attempted.
        var exceedsOnlyBecauseOfSafetyMargin = ContextWindowPreflight.EvaluateEstimates(
            400,
            2900,
            200,
            4096,
            simplifiedContextEstimate: 200);
        Require(exceedsOnlyBecauseOfSafetyMargin.SimplificationAttempted,
            "A request above 4096 must attempt context simplification.");
        // 5000 raw, 6000 safe. The expected outcome matches the simplified 1000 taking the place
        // of the 2000 bundle: 1000 + 2000 + 1000 = 4000, or 4800 after the factor. That is above
        // 4096 but within 8192, hence reload 8192.
        var reducedToEightKSafety = ContextWindowPreflight.EvaluateEstimates(
            2000,
            2000,
            1000,
            4096,
            simplifiedContextEstimate: 1000);
        Require(reducedToEightKSafety.DesiredContextWindow == 8192
                && reducedToEightKSafety.Action == "reload 8192",
            "A simplified request between 4097 and 8192 must reload 8192 and proceed.");
        // 9000 raw, 10800 safe. With the bundle simplified to 1500 the sum is 6500, or 7800 safe,
        // which fits 8192.
        var exceedsEightKButFitsAfterSimplification = ContextWindowPreflight.EvaluateEstimates(
            4000,
            4000,
            1000,
            4096,
            simplifiedContextEstimate: 1500);
        Require(exceedsEightKButFitsAfterSimplification.DesiredContextWindow == 8192
                && exceedsEightKButFitsAfterSimplification.Action == "reload 8192",
            "A request initially above 8192 but aggressively simplified below it must proceed at 8192.");
        // 10000 raw. Even simplified to 500 the sum is 8500, or 10200 safe, still above 8192, so
        // the next tier, 16384, is chosen and ShouldReject stays false.
        var exceedsEightKEvenAfterSimplification = ContextWindowPreflight.EvaluateEstimates(
            2000,
            7000,
            1000,
            4096,
            simplifiedContextEstimate: 500);
        Require(exceedsEightKEvenAfterSimplification.DesiredContextWindow == 16384
                && !exceedsEightKEvenAfterSimplification.ShouldReject,
            "A request above 8192 must select a larger runtime context instead of application rejection.");
        // The ladder rounds up to the next tier, starting at 4096 and doubling: 2684 gives 4096,
        // 5100 gives 8192, 9800 gives 16384 and 18000 gives 32768.
        Require(ContextWindowPreflight.RoundUpToContextStep(2684) == 4096,
            "4096 is the preferred context class.");
        Require(ContextWindowPreflight.RoundUpToContextStep(5100) == 8192,
            "8192 is the supported fallback class.");
        Require(ContextWindowPreflight.RoundUpToContextStep(9800) == 16384,
            "16384 is a supported context tier.");
        Require(ContextWindowPreflight.RoundUpToContextStep(18000) == 32768,
            "The context ladder must continue past 16k.");
        // The builder lambda returns a fixed package of 5320 characters, which is 1330 tokens at
        // four characters each. That matches the prompt estimate the preflight accepted at 4096,
        // so packing must report Fits.
        var packingService = new FinalPromptPackingService();
        Require(
            packingService.Pack(
                BuildFrenchGapRequest(),
                new ContextBundle(),
                regressionFixture.DesiredContextWindow,
                regressionFixture.ExpectedAnswerBudgetTokens,
                "regression",
                _ => new PromptPackage { EstimatedInputTokens = 1330, FullPromptPreview = new string('x', 5320) }).Fits,
            "Final packing must not re-reject a request that passed the 4096 preflight.");

        // A 20000-character, 5000-token prompt plus a 512-token answer cannot fit 4096. Packing
        // must report no fit and ask for at least 8192 in its evidence.
        var oversizedFinalPrompt = packingService.Pack(
            BuildFrenchGapRequest(),
            new ContextBundle(),
            4096,
            512,
            "regression",
            _ => new PromptPackage { EstimatedInputTokens = 5000, FullPromptPreview = new string('x', 20_000) });
        Require(!oversizedFinalPrompt.Fits && oversizedFinalPrompt.Evidence.RequiredContextWindow >= 8192,
            "Mandatory prompt overflow must request a larger runtime context instead of defining 4096 as the model maximum.");
        // Repacking the same prompt with the window the evidence requested must then fit, so both
        // calls agree on the required size.
        Require(
            packingService.Pack(
                BuildFrenchGapRequest(),
                new ContextBundle(),
                oversizedFinalPrompt.Evidence.RequiredContextWindow,
                512,
                "regression",
                _ => new PromptPackage { EstimatedInputTokens = 5000, FullPromptPreview = new string('x', 20_000) }).Fits,
            "The larger context requested by final packing must allow the mandatory prompt to run.");

        results.Add("ContextWindowPreflight uses an adaptive 4k-128k context ladder, safe simplification, and no application hard rejection.");
    }
}
