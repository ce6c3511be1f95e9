/*
 * Checks the plain-text Multiple-Choice Test route from request to stored summary. Each case
 * builds an AiTaskRequest, renders it with AiPromptBuilder and then asserts on two things: the
 * prompt text, and the diagnostic entries that building writes back into the request's Parameters.
 * Later cases run the same kind of checks on SectionedMaterialTextParser output, on the two
 * guardrails, on repair prompts, on AiModelRoutingPolicy tier advice, on MaterialSummaryV0Builder
 * metadata and on the wizard registry. The first request is built again with different contexts,
 * so its diagnostics always show the most recent build. Each assertion therefore has to stay next
 * to the build it describes.
 */
using NorraVio.Models;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;
using NorraVio.WinUI.Services.Ai.Parsing;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Validation;
using NorraVio.WinUI.Services.Materials;

namespace NorraVio.WinUI.Services.Ai.Prompting;

public static partial class MaterialPromptProfileArchitectureSmokeChecks
{
    /// <summary>
    /// Runs every Multiple-Choice Test case in one fixed sequence and appends a single summary line
    /// to results after the last check. Most cases build a fresh request, but several objects are
    /// shared by later cases: the baseline request, the transcript context, the parsed output, the
    /// guardrail source request and the guardrail instances. Moving a block can therefore change
    /// what a later case sees. Each Require pairs a condition with a message that states the rule
    /// being checked.
    /// </summary>
    private static void RunSectionedPlainTextMultipleChoiceChecks(List<string> results)
    {
        // Baseline request. BuildMaterialSkeletonRequest takes a skeleton id, a material type, a
        // language or subject string and two counts. The last count is the option count: the route
        // case below passes 4 and expects "exactly 4 visible lettered options". The eight-question
        // cases pass 8 just before it. This request is built again later with a transcript context
        // and with a metadata-only context, and it is also handed to guardrail calls near the end.
        AiTaskRequest sectionedPlainTextMcRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "German",
            2,
            3);
        // These three routing keys are set here and set again on the route, priority and
        // long-source requests. Most other cases pass only the skeleton id and material type and
        // still get prompts with the sectioned headings and rules they check.
        sectionedPlainTextMcRequest.Parameters["SourceRegistryMicroWizardId"] = "multiple-choice-test";
        sectionedPlainTextMcRequest.Parameters["WizardId"] = "multiple-choice";
        sectionedPlainTextMcRequest.Parameters["MaterialType"] = "Multiple Choice";
        // A learning year and a differentiation label are present in Parameters. The checks below
        // still require the prompt to leave both out, so the mere presence of these keys must not
        // add prompt text.
        sectionedPlainTextMcRequest.Parameters["LearningYear"] = "2025/2026";
        sectionedPlainTextMcRequest.Parameters["ResolvedProficiencyProfileLabel"] = "Standard";
        sectionedPlainTextMcRequest.Parameters["ResolvedDifferentiationProfile"] = "Normal/Mixed";
        // The performance level is Mixed and focus is enabled. The prompt built from this request
        // is expected to carry the "# Focus Words" line rule, and no differentiation block.
        sectionedPlainTextMcRequest.PerformanceLevel = "Mixed";
        sectionedPlainTextMcRequest.IncludeFocus = true;

        // The prompt is built against an empty ContextBundle, and FullPromptPreview gives the text
        // the checks search. BuildPrompt also writes diagnostic entries into this request's
        // Parameters, such as LearningYearIncluded and QualityCheckSectionCount. These keys are
        // read below but were never set beforehand, so the checks must come after this call.
        string sectionedPlainTextMcPrompt = new AiPromptBuilder()
            .BuildPrompt(sectionedPlainTextMcRequest, new ContextBundle())
            .FullPromptPreview;
        // All Contains checks here use ordinal comparison, so the builder's wording must match
        // exactly, including case and punctuation. Rewording a phrase in the builder breaks the
        // matching check even when the meaning stays the same.
        Require(sectionedPlainTextMcPrompt.Contains("Follow the teacher request, target audience, source material, and requested output format.", StringComparison.Ordinal), "Sectioned MC prompt must use slim route-specific top-level boilerplate.");
        Require(!sectionedPlainTextMcPrompt.Contains("Follow the teacher's request, the subject context", StringComparison.Ordinal), "Sectioned MC prompt must not use old verbose global boilerplate.");
        Require(!sectionedPlainTextMcPrompt.Contains("Learning year:", StringComparison.Ordinal), "Sectioned MC prompt must omit learning year by default.");
        // Diagnostic flags are compared with bool.FalseString and OrdinalIgnoreCase, so the
        // builder may store "False" or "false". The second check wants the exact reason token
        // "NotRelevantForTask".
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["LearningYearIncluded"], bool.FalseString, StringComparison.OrdinalIgnoreCase), "Sectioned MC diagnostics must mark learning year omitted by default.");
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["LearningYearOmittedReason"], "NotRelevantForTask", StringComparison.Ordinal), "Sectioned MC diagnostics must explain learning year omission.");
        // Differentiation stays out here even though PerformanceLevel and
        // ResolvedDifferentiationProfile are set. The concrete-instruction case below is the
        // positive counterpart: there, an explicit instruction does produce the block.
        Require(!sectionedPlainTextMcPrompt.Contains("DIFFERENTIATION", StringComparison.Ordinal), "Sectioned MC prompt must omit differentiation block for default/internal categories.");
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["DifferentiationBlockIncluded"], bool.FalseString, StringComparison.OrdinalIgnoreCase), "Sectioned MC diagnostics must mark differentiation omitted.");
        Require(!sectionedPlainTextMcPrompt.Contains("Resolved classroom profile", StringComparison.Ordinal), "Sectioned MC prompt must not show internal differentiation labels.");
        Require(!sectionedPlainTextMcPrompt.Contains("Normal/Mixed", StringComparison.Ordinal), "Sectioned MC prompt must not show internal Normal/Mixed label.");
        // With no context items and no student data, the privacy and metadata-only reminders must
        // be absent. The privacy case and the metadata-only context case later require them to
        // appear, so both directions of the same rule are covered.
        Require(!sectionedPlainTextMcPrompt.Contains("Do not include private student information.", StringComparison.Ordinal), "Sectioned MC prompt must omit private-info reminder when no privacy-relevant context exists.");
        Require(!sectionedPlainTextMcPrompt.Contains("Do not claim to have read metadata-only files.", StringComparison.Ordinal), "Sectioned MC prompt must omit metadata-only reminder when no metadata-only context exists.");
        // These flags record which slimming rules the builder applied. The checks confirm that
        // omitted reminders are also reported as omitted in the diagnostics, not just missing from
        // the text.
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["PromptSlimmingV04Applied"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Sectioned MC diagnostics must mark v0.4 prompt slimming.");
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["MetadataOnlyRuleIncluded"], bool.FalseString, StringComparison.OrdinalIgnoreCase), "Sectioned MC diagnostics must mark metadata rule omitted.");
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["PrivateInfoRuleIncluded"], bool.FalseString, StringComparison.OrdinalIgnoreCase), "Sectioned MC diagnostics must mark private-info rule omitted.");
        // The teacher-priority section has to state three things: that teacher instructions come
        // first, that they outrank inferred objectives, and that learning objectives serve as
        // background unless the teacher asks otherwise. The grammar-intent cases later depend on
        // this same priority order.
        Require(sectionedPlainTextMcPrompt.Contains("TEACHER INSTRUCTION PRIORITY", StringComparison.Ordinal), "Sectioned MC prompt must include teacher-instruction priority section.");
        Require(sectionedPlainTextMcPrompt.Contains("Teacher instructions are the highest-priority task definition.", StringComparison.Ordinal), "Sectioned MC prompt must state teacher-instruction priority.");
        Require(sectionedPlainTextMcPrompt.Contains("Prioritize them over inferred learning objectives", StringComparison.Ordinal), "Sectioned MC prompt must prioritize teacher instructions over inferred objectives.");
        Require(sectionedPlainTextMcPrompt.Contains("The following teacher instructions define what to create.", StringComparison.Ordinal), "Sectioned MC prompt must strengthen TEACHER REQUEST wording.");
        Require(sectionedPlainTextMcPrompt.Contains("Use learning objectives only as background guidance unless the teacher instruction explicitly asks", StringComparison.Ordinal), "Sectioned MC prompt must keep learning objectives background-only by default.");
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["TeacherInstructionPriorityApplied"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Sectioned MC diagnostics must mark teacher-instruction priority applied.");
        // For an ordinary German subject with no resolved language keys set, all three language
        // roles come out as German. The legacy "Resolved language roles:" label must not appear.
        // NeedsDetailedLanguageContract is still true, so even the plain case carries explicit
        // per-role lines.
        Require(sectionedPlainTextMcPrompt.Contains("LANGUAGE CONTRACT", StringComparison.Ordinal), "Sectioned MC prompt must include language contract.");
        Require(sectionedPlainTextMcPrompt.Contains("Your language: German.", StringComparison.Ordinal), "Ordinary German sectioned MC prompt must include Your language.");
        Require(sectionedPlainTextMcPrompt.Contains("Student instruction language: German.", StringComparison.Ordinal), "Ordinary German sectioned MC prompt must include Student instruction language.");
        Require(sectionedPlainTextMcPrompt.Contains("Target language: German.", StringComparison.Ordinal), "Ordinary German sectioned MC prompt must include Target language.");
        Require(!sectionedPlainTextMcPrompt.Contains("Resolved language roles:", StringComparison.Ordinal), "Ordinary content sectioned MC prompt must not emit legacy role labels.");
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["NeedsDetailedLanguageContract"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Ordinary sectioned MC diagnostics must mark explicit language settings contract.");
        // These negative checks use OrdinalIgnoreCase, so any capitalisation of the hardcoded
        // German/English phrases fails. The language rules must stay generic and role-based rather
        // than naming specific languages.
        Require(!sectionedPlainTextMcPrompt.Contains("Do not mix English with German", StringComparison.OrdinalIgnoreCase), "Sectioned MC prompt must not contain awkward hardcoded English/German mix rule.");
        Require(!sectionedPlainTextMcPrompt.Contains("Do not copy German or English words", StringComparison.OrdinalIgnoreCase), "Sectioned MC prompt must not hardcode German/English copy rule.");
        Require(!sectionedPlainTextMcPrompt.Contains("German explanations", StringComparison.OrdinalIgnoreCase), "Sectioned MC prompt must not hardcode German explanations.");
        Require(!sectionedPlainTextMcPrompt.Contains("bilingual vocabulary", StringComparison.OrdinalIgnoreCase), "Sectioned MC prompt must avoid old bilingual vocabulary wording.");
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["LanguageContractRoleBased"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Sectioned MC diagnostics must mark role-based language contract.");
        // The output contract is plain text with "#" headings, and JSON is forbidden. The
        // JSON-only footer check further down covers the same contract from the other side.
        Require(sectionedPlainTextMcPrompt.Contains("Return plain text only.", StringComparison.Ordinal), "Multiple-Choice Test prompt must request plain text.");
        Require(sectionedPlainTextMcPrompt.Contains("Do not return JSON.", StringComparison.Ordinal), "Multiple-Choice Test prompt must forbid JSON.");
        Require(sectionedPlainTextMcPrompt.Contains("# Title", StringComparison.Ordinal), "Multiple-Choice Test prompt must include # Title heading.");
        Require(sectionedPlainTextMcPrompt.Contains("# Student Page", StringComparison.Ordinal), "Multiple-Choice Test prompt must include # Student Page heading.");
        Require(sectionedPlainTextMcPrompt.Contains("# Solutions", StringComparison.Ordinal), "Multiple-Choice Test prompt must include # Solutions heading.");
        // "# Warnings" is conditional. The prompt must explain when to use it and must not list it
        // directly after "# Focus Words" as a normal section. Both CRLF and LF joins are checked,
        // so the rule holds whichever line ending the builder uses.
        Require(sectionedPlainTextMcPrompt.Contains("Use # Warnings only if there is a real limitation", StringComparison.Ordinal), "Multiple-Choice Test prompt must make # Warnings conditional.");
        Require(sectionedPlainTextMcPrompt.Contains("If there is no real warning, omit # Warnings completely.", StringComparison.Ordinal), "Multiple-Choice Test prompt must omit # Warnings when not needed.");
        Require(!sectionedPlainTextMcPrompt.Contains("# Focus Words\r\n# Warnings", StringComparison.Ordinal) && !sectionedPlainTextMcPrompt.Contains("# Focus Words\n# Warnings", StringComparison.Ordinal), "Multiple-Choice Test prompt must not list # Warnings as a normal requested section.");
        // The didactic-remarks rule must ask for classroom use, with a concrete suggestion such as
        // pair comparison, and the focus-words rule must ask for one item per line. The repair
        // prompt checks further down require matching wording.
        Require(sectionedPlainTextMcPrompt.Contains("# Didactic Remarks must be practical classroom guidance, not just a description of what the test checks.", StringComparison.Ordinal), "Didactic Remarks prompt must require practical classroom guidance.");
        Require(sectionedPlainTextMcPrompt.Contains("individual work followed by pair comparison", StringComparison.Ordinal), "Didactic Remarks prompt must include concrete use suggestions.");
        Require(sectionedPlainTextMcPrompt.Contains("# Focus Words contains one relevant item per line.", StringComparison.Ordinal), "Focus Words prompt must require one relevant item per line.");
        // The option-quality block covers duplicate options, real grammar forms and scripts from
        // unrelated languages. The guardrail checks later detect the same three problems in
        // generated output.
        Require(sectionedPlainTextMcPrompt.Contains("OPTION QUALITY RULES", StringComparison.Ordinal), "Sectioned MC prompt must include compact option-quality rules.");
        Require(sectionedPlainTextMcPrompt.Contains("Avoid duplicate or near-duplicate answer options within the same question.", StringComparison.Ordinal), "Sectioned MC prompt must discourage duplicate options.");
        Require(sectionedPlainTextMcPrompt.Contains("For grammar tasks, the correct answer must be a real, idiomatic form.", StringComparison.Ordinal), "Sectioned MC prompt must discourage invented grammar forms.");
        Require(sectionedPlainTextMcPrompt.Contains("Do not use characters, words, or scripts from unrelated languages", StringComparison.Ordinal), "Sectioned MC prompt must discourage unrelated scripts.");
        Require(!sectionedPlainTextMcPrompt.Contains("Return valid JSON only.", StringComparison.Ordinal), "Multiple-Choice Test prompt must not use JSON-only footer.");
        // CountOccurrences must return exactly 1 for both markers. A builder that adds a second
        // quality-check block fails here even if both copies are correct.
        Require(CountOccurrences(sectionedPlainTextMcPrompt, "QUALITY CHECK BEFORE FINAL OUTPUT") == 1, "Sectioned MC prompt must contain exactly one quality-check section.");
        Require(CountOccurrences(sectionedPlainTextMcPrompt, "Before returning the plain text, silently check:") == 1, "Sectioned MC prompt must contain exactly one silent quality-check block.");
        // With 3 options requested, the long "Each question must have exactly 3 answer options."
        // sentence must be suppressed as a repeated rule. The route case with 4 options checks the
        // compact wording that replaces it.
        Require(!sectionedPlainTextMcPrompt.Contains("Each question must have exactly 3 answer options.", StringComparison.Ordinal), "Sectioned MC prompt must suppress duplicate equivalent option-count rule.");
        // The diagnostic count is stored as the string "1" and compared ordinally, so any other
        // format of the number fails.
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["QualityCheckSectionCount"], "1", StringComparison.Ordinal), "Sectioned MC diagnostics must count one quality-check section.");
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["RepeatedRuleSuppressionApplied"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Sectioned MC diagnostics must mark repeated rule suppression.");

        // A fresh request with a ConcreteDifferentiationInstruction made of two items joined by a
        // semicolon. The block must appear, and at least the first item must appear after a dash.
        // This is the case where differentiation is included.
        AiTaskRequest concreteDifferentiationRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "German",
            2,
            3);
        concreteDifferentiationRequest.Parameters["ConcreteDifferentiationInstruction"] = "Use short, clear question stems; Keep answer options easy to compare";
        string concreteDifferentiationPrompt = new AiPromptBuilder()
            .BuildPrompt(concreteDifferentiationRequest, new ContextBundle())
            .FullPromptPreview;
        Require(concreteDifferentiationPrompt.Contains("DIFFERENTIATION", StringComparison.Ordinal), "Sectioned MC prompt must include concrete differentiation block.");
        Require(concreteDifferentiationPrompt.Contains("- Use short, clear question stems", StringComparison.Ordinal), "Sectioned MC differentiation block must include task-usable support wording.");
        Require(string.Equals(concreteDifferentiationRequest.Parameters["DifferentiationBlockIncluded"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Sectioned MC diagnostics must mark concrete differentiation included.");

        // Only internal labels and counts are supplied: a profile count and a multi-line summary
        // with learner totals. These must not create a DIFFERENTIATION block or leak into the
        // prompt. The reason token "OmittedNoConcreteInstructions" tells this case apart from a
        // plain default omission.
        AiTaskRequest noisyDifferentiationRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "German",
            2,
            3);
        noisyDifferentiationRequest.PerformanceLevel = "Mixed";
        noisyDifferentiationRequest.Parameters["ResolvedDifferentiationProfile"] = "Standard: 6";
        noisyDifferentiationRequest.Parameters["StudentDifferentiationSummary"] =
            "Recorded individual differentiation profiles: 6 of 6 learners.\nProfile mix: Standard: 6.\nNames and raw support notes are not included in this prompt.";
        string noisyDifferentiationPrompt = new AiPromptBuilder()
            .BuildPrompt(noisyDifferentiationRequest, new ContextBundle())
            .FullPromptPreview;
        Require(!noisyDifferentiationPrompt.Contains("DIFFERENTIATION", StringComparison.Ordinal), "Sectioned MC prompt must omit differentiation block when only internal labels/counts exist.");
        Require(!noisyDifferentiationPrompt.Contains("Profile mix: Standard: 6", StringComparison.Ordinal), "Sectioned MC prompt must suppress internal differentiation profile counts.");
        Require(!noisyDifferentiationPrompt.Contains("Recorded individual differentiation profiles", StringComparison.Ordinal), "Sectioned MC prompt must suppress internal differentiation summaries.");
        Require(string.Equals(noisyDifferentiationRequest.Parameters["DifferentiationBlockIncluded"], bool.FalseString, StringComparison.OrdinalIgnoreCase), "Sectioned MC diagnostics must mark noisy differentiation omitted.");
        Require(string.Equals(noisyDifferentiationRequest.Parameters["DifferentiationBlockReason"], "OmittedNoConcreteInstructions", StringComparison.Ordinal), "Sectioned MC diagnostics must explain no concrete differentiation instructions.");
        Require(string.Equals(noisyDifferentiationRequest.Parameters["DifferentiationInternalLabelsSuppressed"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Sectioned MC diagnostics must mark internal differentiation labels suppressed.");

        // English subject with German instruction and teacher settings. Even though
        // ResolvedInstructionLanguage is German, the prompt must say the student instruction
        // language is English. LanguageEducationMode is not set, so the mode is taken from the
        // subject, as the "DefaultFromSubject" source shows.
        AiTaskRequest pdfLanguageRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "English",
            2,
            3);
        pdfLanguageRequest.Parameters["ResolvedStudentTaskLanguage"] = "English";
        pdfLanguageRequest.Parameters["ResolvedInstructionLanguage"] = "German";
        pdfLanguageRequest.Parameters["ResolvedTeacherLanguage"] = "German";
        string pdfLanguagePrompt = new AiPromptBuilder()
            .BuildPrompt(pdfLanguageRequest, new ContextBundle())
            .FullPromptPreview;
        // Here the heading is "LANGUAGE SETTINGS", whereas the German baseline case checks
        // "LANGUAGE CONTRACT". Each heading is asserted only in its own case.
        Require(pdfLanguagePrompt.Contains("LANGUAGE SETTINGS", StringComparison.Ordinal), "Foreign-language sectioned MC prompt must emit detailed language settings.");
        Require(pdfLanguagePrompt.Contains("Student instruction language: English.", StringComparison.Ordinal), "English foreign-language sectioned MC prompt must default student instructions to target language.");
        Require(pdfLanguagePrompt.Contains("Target language: English.", StringComparison.Ordinal), "Sectioned MC prompt must include resolved target language.");
        Require(pdfLanguagePrompt.Contains("Your language: German.", StringComparison.Ordinal), "Sectioned MC prompt must include resolved teacher language.");
        // Teacher-facing sections must follow "Your language" (German here), while solutions
        // follow the student exercise language, as the solution-language diagnostic records.
        Require(pdfLanguagePrompt.Contains("# Didactic Remarks and real # Warnings use Your language.", StringComparison.Ordinal), "Sectioned MC prompt must keep teacher-facing sections in teacher language.");
        Require(string.Equals(pdfLanguageRequest.Parameters["SolutionLanguageDefaultedToStudentExerciseLanguage"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Sectioned MC diagnostics must mark solution language default.");
        Require(string.Equals(pdfLanguageRequest.Parameters["LanguageEducationModeSource"], "DefaultFromSubject", StringComparison.Ordinal), "Sectioned MC diagnostics must mark foreign-language default source.");
        // Even though German is the teacher language in this request, the generic content rules
        // must not mention German by name. Only the per-role language lines may name it.
        Require(!pdfLanguagePrompt.Contains("German explanations", StringComparison.OrdinalIgnoreCase), "Sectioned MC generic rules must not say German explanations.");
        Require(!pdfLanguagePrompt.Contains("German may appear only", StringComparison.OrdinalIgnoreCase), "Sectioned MC generic rules must not say German may appear only.");
        Require(!pdfLanguagePrompt.Contains("Do not write student task content in German or English", StringComparison.OrdinalIgnoreCase), "Sectioned MC generic rules must not hardcode German/English task-content rule.");

        // Same settings as the case above, plus the legacy InstructionLanguage value "Classroom
        // language". The student instruction line must still read English, so the legacy property
        // must not win over the stored resolved values.
        AiTaskRequest legacyLanguageRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "English",
            2,
            3);
        legacyLanguageRequest.InstructionLanguage = "Classroom language";
        legacyLanguageRequest.Parameters["ResolvedStudentTaskLanguage"] = "English";
        legacyLanguageRequest.Parameters["ResolvedInstructionLanguage"] = "German";
        legacyLanguageRequest.Parameters["ResolvedTeacherLanguage"] = "German";
        Require(new AiPromptBuilder().BuildPrompt(legacyLanguageRequest, new ContextBundle()).FullPromptPreview.Contains("Student instruction language: English.", StringComparison.Ordinal), "Legacy classroom-language instruction setting must not override stored modern foreign-language student instruction default.");

        // The LanguageEducationMode key set to MotherTongue, with English teacher and instruction
        // settings. The prompt must use the explicit role lines and not the legacy role label.
        AiTaskRequest blankSelectionLanguageRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "English",
            2,
            3);
        blankSelectionLanguageRequest.Parameters["LanguageEducationMode"] = "MotherTongue";
        blankSelectionLanguageRequest.Parameters["ResolvedTeacherLanguage"] = "English";
        blankSelectionLanguageRequest.Parameters["ResolvedInstructionLanguage"] = "English";
        string blankSelectionLanguagePrompt = new AiPromptBuilder()
            .BuildPrompt(blankSelectionLanguageRequest, new ContextBundle())
            .FullPromptPreview;
        Require(blankSelectionLanguagePrompt.Contains("Student instruction language: English.", StringComparison.Ordinal), "English mother-tongue prompt must use explicit English language settings.");
        Require(!blankSelectionLanguagePrompt.Contains("Resolved language roles:", StringComparison.Ordinal), "English mother-tongue prompt must not emit legacy role labels.");

        // Three questions, learning year "1", and an instruction that names present tense.
        // Together these must add a LEARNER LEVEL block naming English, the anti-translation rule
        // and the correctness check. The grammar objective is detected from the instruction text,
        // as GrammarObjectiveDetected shows.
        AiTaskRequest beginnerLanguageRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "English",
            3,
            3);
        beginnerLanguageRequest.Parameters["ResolvedStudentTaskLanguage"] = "English";
        beginnerLanguageRequest.Parameters["ResolvedInstructionLanguage"] = "German";
        beginnerLanguageRequest.Parameters["ResolvedTeacherLanguage"] = "German";
        beginnerLanguageRequest.Parameters["LearningYear"] = "1";
        beginnerLanguageRequest.UserInstructions = "Create a beginner grammar multiple-choice test about present tense verbs.";
        string beginnerLanguagePrompt = new AiPromptBuilder()
            .BuildPrompt(beginnerLanguageRequest, new ContextBundle())
            .FullPromptPreview;
        Require(beginnerLanguagePrompt.Contains("LEARNER LEVEL", StringComparison.Ordinal), "Beginner foreign-language prompt must include learner-level block.");
        Require(beginnerLanguagePrompt.Contains("The students are first-year learners of English.", StringComparison.Ordinal), "Beginner learner contract must name target language.");
        Require(beginnerLanguagePrompt.Contains("Avoid advanced question forms or complex syntax unless explicitly requested.", StringComparison.Ordinal), "Beginner learner contract must discourage advanced forms without language-specific bans.");
        // "va-t-il" must not appear in this English prompt. The beginner block has to stay
        // language-neutral instead of carrying examples from another language.
        Require(!beginnerLanguagePrompt.Contains("va-t-il", StringComparison.OrdinalIgnoreCase), "Beginner learner contract must not hardcode French inversion examples.");
        Require(beginnerLanguagePrompt.Contains("Do not turn the task into a translation exercise unless the teacher explicitly requested translation", StringComparison.Ordinal), "Foreign-language prompt must prevent translation drift.");
        Require(beginnerLanguagePrompt.Contains("Before final output, check that all student-facing sentences are grammatically correct, idiomatic, and natural", StringComparison.Ordinal), "Language-learning prompt must include grammatical/idiomatic correctness rule.");
        Require(beginnerLanguagePrompt.Contains("use that form as the main practice focus", StringComparison.Ordinal), "Grammar objective prompt rule must be included.");
        Require(string.Equals(beginnerLanguageRequest.Parameters["LearnerStagePromptIncluded"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Beginner learner diagnostics must mark learner-stage block included.");
        Require(string.Equals(beginnerLanguageRequest.Parameters["GrammarObjectiveDetected"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Grammar objective diagnostics must detect present tense.");
        Require(string.Equals(beginnerLanguageRequest.Parameters["GrammarObjectivePromptRuleIncluded"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Grammar objective diagnostics must mark prompt rule included.");

        // Latin, with a short practice instruction and an AcI objective.
        // ResolvedStudentTaskLanguage is not set, yet the target language must come out as Latin,
        // so it is derived from the subject. Either of two grammar intents is accepted, but the
        // shape must be SentenceBasedPractice, sourced from the teacher instruction.
        AiTaskRequest latinGrammarRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "Latin",
            3,
            4);
        latinGrammarRequest.Parameters["ResolvedInstructionLanguage"] = "German";
        latinGrammarRequest.Parameters["ResolvedTeacherLanguage"] = "German";
        latinGrammarRequest.UserInstructions = "AcI ueben";
        latinGrammarRequest.LearningObjective = "AcI / Akkusativ mit Infinitiv";
        string latinGrammarPrompt = new AiPromptBuilder()
            .BuildPrompt(latinGrammarRequest, new ContextBundle())
            .FullPromptPreview;
        Require(latinGrammarPrompt.Contains("Student instruction language: German.", StringComparison.Ordinal), "Latin prompt must keep student instructions in classroom language.");
        Require(latinGrammarPrompt.Contains("Target language: Latin.", StringComparison.Ordinal), "Latin prompt must keep exercise content in Latin.");
        Require(latinGrammarPrompt.Contains("Your language: German.", StringComparison.Ordinal), "Latin prompt must keep didactic remarks in teacher language.");
        // The intent check accepts GrammarAnalysis or GrammarFormRecognition. Only the shape,
        // which is checked separately, decides which grammar block is rendered.
        Require(string.Equals(latinGrammarRequest.Parameters["MultipleChoiceTestIntent"], "GrammarAnalysis", StringComparison.Ordinal) ||
                string.Equals(latinGrammarRequest.Parameters["MultipleChoiceTestIntent"], "GrammarFormRecognition", StringComparison.Ordinal), "Latin grammar request must resolve grammar MC intent.");
        Require(string.Equals(latinGrammarRequest.Parameters["TeacherInstructionSpecificity"], "SpecificGrammarTask", StringComparison.Ordinal), "Latin grammar request must be classified as explicit teacher grammar task.");
        Require(string.Equals(latinGrammarRequest.Parameters["SpecializedIntentSource"], "TeacherInstruction", StringComparison.Ordinal), "Latin grammar intent must come from teacher instruction.");
        Require(string.Equals(latinGrammarRequest.Parameters["GrammarIntentIncluded"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Latin grammar request must include grammar intent.");
        Require(string.Equals(latinGrammarRequest.Parameters["GrammarIntentSuppressedReason"], "None", StringComparison.Ordinal), "Latin grammar request must not suppress grammar intent.");
        Require(string.Equals(latinGrammarRequest.Parameters["GrammarMultipleChoiceShape"], "SentenceBasedPractice", StringComparison.Ordinal), "Latin AcI practice must default to sentence-based practice.");
        Require(string.Equals(latinGrammarRequest.Parameters["GrammarShapeSource"], "TeacherInstruction", StringComparison.Ordinal), "Latin AcI practice shape must come from teacher instruction.");
        Require(latinGrammarPrompt.Contains("GRAMMAR PRACTICE MULTIPLE-CHOICE", StringComparison.Ordinal), "Latin AcI practice prompt must include grammar practice shape.");
        Require(!latinGrammarPrompt.Contains("GRAMMAR ANALYSIS MULTIPLE-CHOICE", StringComparison.Ordinal), "Latin AcI practice prompt must not include technical analysis shape by default.");
        // The classical-language block is added on top of the practice shape. It warns against
        // word order as the only distinguishing criterion and prefers short sentence-based form
        // choices.
        Require(latinGrammarPrompt.Contains("CLASSICAL LANGUAGE GRAMMAR PRACTICE", StringComparison.Ordinal), "Latin grammar MC prompt must include classical practice safeguards.");
        Require(latinGrammarPrompt.Contains("Do not use word order alone as the distinguishing criterion", StringComparison.Ordinal), "Latin grammar MC prompt must discourage word-order-only distinctions.");
        Require(latinGrammarPrompt.Contains("prefer short sentence-based form choices by default", StringComparison.Ordinal), "Latin grammar practice prompt must prefer short sentence-based form choices.");

        // Same subject, objective and counts as the Latin practice case. Only the instruction
        // differs: it explicitly asks to analyse and identify accusative and infinitive. That
        // alone switches the shape to TechnicalAnalysis, swaps the practice block for the analysis
        // block and adds the justification phrase.
        AiTaskRequest latinGrammarAnalysisRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "Latin",
            3,
            4);
        latinGrammarAnalysisRequest.Parameters["ResolvedInstructionLanguage"] = "German";
        latinGrammarAnalysisRequest.Parameters["ResolvedTeacherLanguage"] = "German";
        latinGrammarAnalysisRequest.UserInstructions = "Analysiere den AcI und bestimme Akkusativ und Infinitiv.";
        latinGrammarAnalysisRequest.LearningObjective = "AcI / Akkusativ mit Infinitiv";
        string latinGrammarAnalysisPrompt = new AiPromptBuilder()
            .BuildPrompt(latinGrammarAnalysisRequest, new ContextBundle())
            .FullPromptPreview;
        Require(string.Equals(latinGrammarAnalysisRequest.Parameters["GrammarMultipleChoiceShape"], "TechnicalAnalysis", StringComparison.Ordinal), "Explicit Latin AcI analysis must use technical-analysis shape.");
        Require(latinGrammarAnalysisPrompt.Contains("GRAMMAR ANALYSIS MULTIPLE-CHOICE", StringComparison.Ordinal), "Explicit Latin analysis prompt must include analysis shape.");
        Require(!latinGrammarAnalysisPrompt.Contains("GRAMMAR PRACTICE MULTIPLE-CHOICE", StringComparison.Ordinal), "Explicit Latin analysis prompt must suppress sentence-practice shape.");
        Require(latinGrammarAnalysisPrompt.Contains("because the teacher explicitly requested analysis", StringComparison.Ordinal), "Explicit Latin analysis prompt must justify technical analysis.");
        Require(latinGrammarAnalysisPrompt.Contains("CLASSICAL LANGUAGE ANALYSIS", StringComparison.Ordinal), "Explicit Latin analysis prompt must include classical analysis guidance.");

        // The subject string "German A1" with AdditionalLanguage mode and CefrLevel A1. No
        // learning year is set, yet the LEARNER LEVEL block must still appear, so the CEFR level
        // alone is enough to mark beginners.
        AiTaskRequest additionalLanguageRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "German A1",
            3,
            3);
        additionalLanguageRequest.Parameters["LanguageEducationMode"] = "AdditionalLanguage";
        additionalLanguageRequest.Parameters["ResolvedStudentTaskLanguage"] = "German";
        additionalLanguageRequest.Parameters["ResolvedInstructionLanguage"] = "German";
        additionalLanguageRequest.Parameters["ResolvedTeacherLanguage"] = "German";
        additionalLanguageRequest.Parameters["CefrLevel"] = "A1";
        string additionalLanguagePrompt = new AiPromptBuilder()
            .BuildPrompt(additionalLanguageRequest, new ContextBundle())
            .FullPromptPreview;
        Require(additionalLanguagePrompt.Contains("LANGUAGE SETTINGS", StringComparison.Ordinal), "Additional-language prompt must use detailed contract.");
        Require(additionalLanguagePrompt.Contains("Keep additional-language instructions simple, scaffolded", StringComparison.Ordinal), "Additional-language prompt must include scaffolding emphasis.");
        Require(additionalLanguagePrompt.Contains("LEARNER LEVEL", StringComparison.Ordinal), "German A1 additional-language prompt must include beginner learner contract.");

        // No setting in this request is German: the teacher and instruction roles are French and
        // the target is English. The final check searches case-insensitively for "German" anywhere
        // in the prompt, so any fixed German mention in boilerplate would fail it.
        AiTaskRequest russianRoleRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "English",
            2,
            3);
        russianRoleRequest.InstructionLanguage = "French";
        russianRoleRequest.Parameters["ResolvedYourLanguage"] = "French";
        russianRoleRequest.Parameters["ResolvedStudentTaskLanguage"] = "English";
        russianRoleRequest.Parameters["ResolvedInstructionLanguage"] = "French";
        russianRoleRequest.Parameters["ResolvedTeacherLanguage"] = "French";
        string russianRolePrompt = new AiPromptBuilder()
            .BuildPrompt(russianRoleRequest, new ContextBundle())
            .FullPromptPreview;
        Require(russianRolePrompt.Contains("Your language: French.", StringComparison.Ordinal), "Sectioned MC prompt must honor non-German teacher-facing language.");
        Require(!russianRolePrompt.Contains("German", StringComparison.OrdinalIgnoreCase), "Sectioned MC prompt must not mention German when no resolved setting is German.");

        // Four options requested. The option count must appear once in the compact "visible
        // lettered options" form, and the long per-question sentence must not repeat it.
        AiTaskRequest plainTextRouteRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "German",
            2,
            4);
        plainTextRouteRequest.Parameters["SourceRegistryMicroWizardId"] = "multiple-choice-test";
        plainTextRouteRequest.Parameters["WizardId"] = "multiple-choice";
        plainTextRouteRequest.Parameters["MaterialType"] = "Multiple Choice";
        string plainTextRoutePrompt = new AiPromptBuilder()
            .BuildPrompt(plainTextRouteRequest, new ContextBundle())
            .FullPromptPreview;
        Require(plainTextRoutePrompt.Contains("exactly 4 visible lettered options", StringComparison.Ordinal), "Multiple-Choice Test prompt must state requested option count once compactly.");
        Require(!plainTextRoutePrompt.Contains("Each question must have exactly 4 answer options.", StringComparison.Ordinal), "Multiple-Choice Test prompt must not repeat equivalent four-option rules.");

        // A transcript context whose first line is a generated-transcript header followed by the
        // source sentences. The second and third arguments are null, so only this transcript is
        // available as a source. The same context is reused by the source-reprint case.
        ContextBundle transcriptSourceContext = BuildSectionedTranscriptContext(
            "--- Selected area 1 processed on 19.06.2026 15:37 --- AI-generated selected-area transcript - teacher review required Source: crop from Screenshot\nAnna bestellt Suppe. Ben nimmt Wasser. Danach bezahlen sie gemeinsam.",
            null,
            null);
        // The baseline request is built again with the transcript context. Its Parameters are
        // overwritten by this build, so the source diagnostics checked next refer to this build.
        // The metadata-only build below overwrites them again.
        string sectionedPromptWithTranscriptSource = new AiPromptBuilder()
            .BuildPrompt(sectionedPlainTextMcRequest, transcriptSourceContext)
            .FullPromptPreview;
        // The source must be framed as the factual basis and not reprinted. Because the teacher
        // has not asked for reprinting, the diagnostics record "DefaultSuppressed".
        Require(sectionedPromptWithTranscriptSource.Contains("PRIMARY SOURCE MATERIAL", StringComparison.Ordinal), "Sectioned MC prompt must render a primary source material block.");
        Require(sectionedPromptWithTranscriptSource.Contains("Use this as the factual basis for the questions. Do not reprint this source in the student output unless explicitly requested.", StringComparison.Ordinal), "Sectioned MC prompt must mark source as factual basis and suppress reprint.");
        Require(sectionedPromptWithTranscriptSource.Contains("do not copy or reprint the source text in # Student Page", StringComparison.OrdinalIgnoreCase), "Sectioned MC content rules must suppress source text reprint.");
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["StudentPageSourceReprintAllowed"], bool.FalseString, StringComparison.OrdinalIgnoreCase), "Sectioned MC diagnostics must suppress source reprint by default.");
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["StudentPageSourceReprintReason"], "DefaultSuppressed", StringComparison.Ordinal), "Sectioned MC diagnostics must explain default source reprint suppression.");
        // A separate supporting-context section must appear, with rules against copying task
        // wording and against treating generated exercises as the factual source. The checks here
        // run against the prompt built with the transcript context above.
        Require(sectionedPromptWithTranscriptSource.Contains("SUPPORTING CLASSROOM CONTEXT", StringComparison.Ordinal), "Sectioned MC prompt must render supporting classroom context separately.");
        Require(sectionedPromptWithTranscriptSource.Contains("Do not copy questions, answer options, or task wording from supporting materials.", StringComparison.Ordinal), "Sectioned MC supporting context must block copying task wording.");
        Require(sectionedPromptWithTranscriptSource.Contains("Do not treat supporting generated exercises as the primary factual source.", StringComparison.Ordinal), "Sectioned MC supporting context must not be treated as primary factual source.");
        // The transcript body must be present, and the header line must become the review note
        // about an image or crop transcript. Because no related summaries exist, neither a
        // summaries subsection nor a placeholder may appear.
        Require(sectionedPromptWithTranscriptSource.Contains("Anna bestellt Suppe", StringComparison.Ordinal), "Sectioned MC prompt must include actual transcript content.");
        Require(sectionedPromptWithTranscriptSource.Contains("AI-generated transcript from an image/crop", StringComparison.Ordinal), "Sectioned MC prompt must include review note for AI transcript.");
        Require(!sectionedPromptWithTranscriptSource.Contains("Related material summaries:", StringComparison.Ordinal), "Sectioned MC prompt must omit related summaries subsection when none exist.");
        Require(!sectionedPromptWithTranscriptSource.Contains("No summaries available", StringComparison.OrdinalIgnoreCase), "Sectioned MC prompt must not add no-summary placeholders.");
        // The source kind is recorded as AiTranscript. PrimarySourceIncluded and
        // PrimarySourceSelectionReason repeat the same inclusion result under alias keys that the
        // metadata-only case reads after its own build.
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["SectionedPlainTextSourceIncluded"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Sectioned MC source diagnostics must mark included source.");
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["SectionedPlainTextSourceKind"], "AiTranscript", StringComparison.Ordinal), "Sectioned MC source diagnostics must mark AI transcript source kind.");
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["PrimarySourceIncluded"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Sectioned MC primary-source alias diagnostics must mark included source.");
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["PrimarySourceSelectionReason"], "SelectedContextItem", StringComparison.Ordinal), "Sectioned MC primary-source diagnostics must explain selected context item.");

        // Generic teacher instruction with a multi-line objective that mixes history, vocabulary,
        // pronunciation and simple past, plus a transcript source. The intent must stay
        // SourceInterpretation, with grammar suppressed for the reason "LearningObjectiveOnly". A
        // grammar line that appears only in the objective must not turn this into a grammar test.
        AiTaskRequest pilgrimGrammarRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "English",
            3,
            3);
        pilgrimGrammarRequest.Parameters["ResolvedYourLanguage"] = "German";
        pilgrimGrammarRequest.Parameters["ResolvedStudentInstructionLanguage"] = "English";
        pilgrimGrammarRequest.Parameters["ResolvedTargetLanguage"] = "English";
        pilgrimGrammarRequest.Parameters["ResolvedStudentTaskLanguage"] = "English";
        pilgrimGrammarRequest.Parameters["ResolvedInstructionLanguage"] = "English";
        pilgrimGrammarRequest.Parameters["ResolvedTeacherLanguage"] = "German";
        pilgrimGrammarRequest.UserInstructions = "Create material for the topic: Multiple-Choice";
        pilgrimGrammarRequest.LearningObjective = "Learn about the history of the United States and strengthen vocabulary.\r\nLearn how to pronounce years.\r\nPractice simple past.";
        string pilgrimGrammarPrompt = new AiPromptBuilder()
            .BuildPrompt(
                pilgrimGrammarRequest,
                BuildSectionedTranscriptContext(
                    "The Pilgrims sailed on the Mayflower in 1620. They arrived in North America. Their first winter was hard.",
                    null,
                    null))
            .FullPromptPreview;
        Require(string.Equals(pilgrimGrammarRequest.Parameters["MultipleChoiceTestIntent"], "SourceInterpretation", StringComparison.Ordinal), "Pilgrims source task must remain source interpretation despite background grammar objective.");
        Require(string.Equals(pilgrimGrammarRequest.Parameters["TeacherInstructionSpecificity"], "EmptyOrGeneric", StringComparison.Ordinal), "Generic Pilgrims teacher instruction must not become a grammar task.");
        Require(string.Equals(pilgrimGrammarRequest.Parameters["SpecializedIntentSource"], "None", StringComparison.Ordinal), "Pilgrims source task must not use a specialized grammar source.");
        Require(string.Equals(pilgrimGrammarRequest.Parameters["GrammarIntentIncluded"], bool.FalseString, StringComparison.OrdinalIgnoreCase), "Pilgrims source task must suppress grammar intent.");
        Require(string.Equals(pilgrimGrammarRequest.Parameters["GrammarIntentSuppressedReason"], "LearningObjectiveOnly", StringComparison.Ordinal), "Pilgrims source task must report learning-objective-only grammar suppression.");
        Require(!pilgrimGrammarPrompt.Contains("GRAMMAR PRACTICE MULTIPLE-CHOICE", StringComparison.Ordinal), "Pilgrims source prompt must not include grammar practice block.");
        Require(!pilgrimGrammarPrompt.Contains("GRAMMAR ANALYSIS MULTIPLE-CHOICE", StringComparison.Ordinal), "Pilgrims source prompt must not include grammar analysis block.");
        // Teacher language is German, but the student-instruction role is English. The older
        // "Student-facing instruction language: German" wording must not appear, and the new role
        // lines must name English, English and German.
        Require(!pilgrimGrammarPrompt.Contains("Student-facing instruction language: German", StringComparison.Ordinal), "Pilgrims prompt must not render German as the student-facing instruction language.");
        Require(pilgrimGrammarPrompt.Contains("Student instruction language: English.", StringComparison.Ordinal), "Pilgrims prompt must keep student instructions in English.");
        Require(pilgrimGrammarPrompt.Contains("Target language: English.", StringComparison.Ordinal), "Pilgrims prompt must keep exercise content in English.");
        Require(pilgrimGrammarPrompt.Contains("Your language: German.", StringComparison.Ordinal), "Pilgrims prompt must keep didactic remarks in German.");
        // A grammar objective that is suppressed still leaves guidance behind: it is treated as
        // background, and at most one incidental grammar-awareness item is allowed.
        Require(pilgrimGrammarPrompt.Contains("Treat background grammar objectives as background language guidance only.", StringComparison.Ordinal), "Pilgrims prompt must keep grammar objective as background guidance.");
        Require(pilgrimGrammarPrompt.Contains("At most one incidental grammar-awareness item may appear", StringComparison.Ordinal), "Pilgrims prompt must limit incidental grammar awareness.");

        // Same transcript context as before, but the instruction asks for the source text above
        // the questions. That flips StudentPageSourceReprintAllowed to true with the reason
        // "ExplicitTeacherRequest" and removes the suppressing content rule.
        AiTaskRequest sourceReprintRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "German",
            2,
            3);
        sourceReprintRequest.UserInstructions = "Include the source text above the questions.";
        string sourceReprintPrompt = new AiPromptBuilder()
            .BuildPrompt(sourceReprintRequest, transcriptSourceContext)
            .FullPromptPreview;
        Require(string.Equals(sourceReprintRequest.Parameters["StudentPageSourceReprintAllowed"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Explicit source-text request must allow student-page source reprint.");
        Require(string.Equals(sourceReprintRequest.Parameters["StudentPageSourceReprintReason"], "ExplicitTeacherRequest", StringComparison.Ordinal), "Explicit source-text request must set diagnostic reason.");
        Require(!sourceReprintPrompt.Contains("do not copy or reprint the source text in # Student Page", StringComparison.OrdinalIgnoreCase), "Explicit source-text request must not include suppressing content rule.");

        // The baseline request is built a third time, now with a metadata-only context titled
        // "Metadata scan". The metadata honesty reminder that was absent earlier must now appear.
        // The primary-source diagnostics on the same request now read false and "FilteredOut",
        // replacing the values from the transcript build.
        ContextBundle metadataOnlySourceContext = BuildSectionedMetadataOnlyContext();
        string metadataOnlyPrompt = new AiPromptBuilder()
            .BuildPrompt(sectionedPlainTextMcRequest, metadataOnlySourceContext)
            .FullPromptPreview;
        Require(metadataOnlyPrompt.Contains("Do not claim to have read metadata-only files.", StringComparison.Ordinal), "Metadata-only honesty language must appear when metadata-only context exists.");
        Require(metadataOnlyPrompt.Contains("Metadata-only primary source: \"Metadata scan\". Use title/type only; do not claim to know its contents.", StringComparison.Ordinal), "Sectioned MC metadata-only source must remain honest.");
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["PrimarySourceIncluded"], bool.FalseString, StringComparison.OrdinalIgnoreCase), "Metadata-only source must mark primary source omitted.");
        Require(string.Equals(sectionedPlainTextMcRequest.Parameters["PrimarySourceSelectionReason"], "FilteredOut", StringComparison.Ordinal), "Metadata-only source omission reason must be explicit.");

        // History subject, a factual instruction and a grammar objective. The teacher request must
        // win: intent FactualComprehension, specificity SpecificFactualOrSourceTask, and grammar
        // suppressed for the reason "TeacherInstructionRequestedFactualTask". The pilgrim case
        // differs in that its instruction is generic.
        AiTaskRequest tiaIntentRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "History",
            3,
            3);
        tiaIntentRequest.UserInstructions = "Create multiple-choice questions about historical facts.";
        tiaIntentRequest.LearningObjective = "Practice simple past as a background grammar objective.";
        string tiaIntentPrompt = new AiPromptBuilder()
            .BuildPrompt(
                tiaIntentRequest,
                new ContextBundle())
            .FullPromptPreview;
        Require(string.Equals(tiaIntentRequest.Parameters["MultipleChoiceTestIntent"], "FactualComprehension", StringComparison.Ordinal), "Explicit factual teacher request must win over background grammar objective.");
        Require(string.Equals(tiaIntentRequest.Parameters["MultipleChoiceTestIntentReason"], "TeacherRequest", StringComparison.Ordinal), "Factual MC intent reason must be teacher request.");
        Require(string.Equals(tiaIntentRequest.Parameters["TeacherInstructionSpecificity"], "SpecificFactualOrSourceTask", StringComparison.Ordinal), "Explicit factual teacher request must be classified as factual/source.");
        Require(string.Equals(tiaIntentRequest.Parameters["GrammarIntentIncluded"], bool.FalseString, StringComparison.OrdinalIgnoreCase), "Explicit factual teacher request must suppress grammar intent.");
        Require(string.Equals(tiaIntentRequest.Parameters["GrammarIntentSuppressedReason"], "TeacherInstructionRequestedFactualTask", StringComparison.Ordinal), "Explicit factual teacher request must explain grammar suppression.");
        Require(!tiaIntentPrompt.Contains("GRAMMAR PRACTICE MULTIPLE-CHOICE", StringComparison.Ordinal), "Explicit factual prompt must not include grammar practice block.");
        Require(!tiaIntentPrompt.Contains("GRAMMAR ANALYSIS MULTIPLE-CHOICE", StringComparison.Ordinal), "Explicit factual prompt must not include grammar analysis block.");

        // French grammar practice named in the instruction itself. The specialized source is
        // TeacherInstruction, and the shape defaults to sentence practice because the instruction
        // asks for practice and not analysis.
        AiTaskRequest explicitGrammarRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "French",
            3,
            3);
        explicitGrammarRequest.Parameters["ResolvedStudentTaskLanguage"] = "French";
        explicitGrammarRequest.UserInstructions = "Create a grammar multiple-choice test to practise passe simple verb forms.";
        string explicitGrammarPrompt = new AiPromptBuilder()
            .BuildPrompt(explicitGrammarRequest, new ContextBundle())
            .FullPromptPreview;
        Require(explicitGrammarPrompt.Contains("GRAMMAR PRACTICE MULTIPLE-CHOICE", StringComparison.Ordinal), "Explicit tense-practice request must include grammar practice block.");
        Require(!explicitGrammarPrompt.Contains("GRAMMAR ANALYSIS MULTIPLE-CHOICE", StringComparison.Ordinal), "Explicit tense-practice request must not include grammar analysis block by default.");
        Require(string.Equals(explicitGrammarRequest.Parameters["TeacherInstructionSpecificity"], "SpecificGrammarTask", StringComparison.Ordinal), "Explicit tense-practice request must be classified as grammar.");
        Require(string.Equals(explicitGrammarRequest.Parameters["SpecializedIntentSource"], "TeacherInstruction", StringComparison.Ordinal), "Explicit tense-practice request must use teacher instruction as specialized source.");
        Require(string.Equals(explicitGrammarRequest.Parameters["GrammarIntentIncluded"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Explicit tense-practice request must include grammar intent.");
        Require(string.Equals(explicitGrammarRequest.Parameters["GrammarMultipleChoiceShape"], "SentenceBasedPractice", StringComparison.Ordinal), "Explicit tense-practice request must default to sentence-based practice.");

        // Generic instruction ("Multiple-Choice Test"), no source and an objective that is only
        // about verb conjugation. Here the grammar intent is taken from the objective as
        // "LearningObjectiveFallback". The pilgrim case, which has a source and a mixed objective,
        // reports the objective as background only.
        AiTaskRequest genericGrammarObjectiveRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "French",
            3,
            3);
        genericGrammarObjectiveRequest.UserInstructions = "Multiple-Choice Test";
        genericGrammarObjectiveRequest.LearningObjective = "Practice conjugation of regular -er verbs.";
        string genericGrammarObjectivePrompt = new AiPromptBuilder()
            .BuildPrompt(genericGrammarObjectiveRequest, new ContextBundle())
            .FullPromptPreview;
        Require(genericGrammarObjectivePrompt.Contains("GRAMMAR PRACTICE MULTIPLE-CHOICE", StringComparison.Ordinal), "Generic request with clear grammar objective must include grammar practice block.");
        Require(!genericGrammarObjectivePrompt.Contains("GRAMMAR ANALYSIS MULTIPLE-CHOICE", StringComparison.Ordinal), "Generic grammar-objective fallback must not infer technical analysis.");
        Require(string.Equals(genericGrammarObjectiveRequest.Parameters["TeacherInstructionSpecificity"], "EmptyOrGeneric", StringComparison.Ordinal), "Generic objective fallback request must be classified as generic teacher instruction.");
        Require(string.Equals(genericGrammarObjectiveRequest.Parameters["SpecializedIntentSource"], "LearningObjectiveFallback", StringComparison.Ordinal), "Generic request grammar intent must come from learning-objective fallback.");
        Require(string.Equals(genericGrammarObjectiveRequest.Parameters["GrammarIntentIncluded"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Generic clear grammar objective must include grammar intent.");
        Require(string.Equals(genericGrammarObjectiveRequest.Parameters["GrammarMultipleChoiceShape"], "SentenceBasedPractice", StringComparison.Ordinal), "Generic grammar-objective fallback must use sentence-based practice.");

        // A one-word German instruction and a German objective on a French subject, with French
        // student roles and a German teacher. The practice shape must be chosen, sentence-frame
        // safeguards rendered, and the analysis fragment recorded as suppressed.
        AiTaskRequest frenchGrammatiktestRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "French",
            3,
            3);
        frenchGrammatiktestRequest.Parameters["ResolvedYourLanguage"] = "German";
        frenchGrammatiktestRequest.Parameters["ResolvedStudentInstructionLanguage"] = "French";
        frenchGrammatiktestRequest.Parameters["ResolvedTargetLanguage"] = "French";
        frenchGrammatiktestRequest.Parameters["ResolvedStudentTaskLanguage"] = "French";
        frenchGrammatiktestRequest.Parameters["ResolvedInstructionLanguage"] = "French";
        frenchGrammatiktestRequest.Parameters["ResolvedTeacherLanguage"] = "German";
        frenchGrammatiktestRequest.UserInstructions = "Grammatiktest";
        frenchGrammatiktestRequest.LearningObjective = "Verben im Praesens auf -er";
        string frenchGrammatiktestPrompt = new AiPromptBuilder()
            .BuildPrompt(frenchGrammatiktestRequest, new ContextBundle())
            .FullPromptPreview;
        Require(string.Equals(frenchGrammatiktestRequest.Parameters["GrammarMultipleChoiceShape"], "SentenceBasedPractice", StringComparison.Ordinal), "French Grammatiktest must default to sentence-based practice.");
        Require(frenchGrammatiktestPrompt.Contains("GRAMMAR PRACTICE MULTIPLE-CHOICE", StringComparison.Ordinal), "French Grammatiktest prompt must include practice shape.");
        Require(!frenchGrammatiktestPrompt.Contains("GRAMMAR ANALYSIS MULTIPLE-CHOICE", StringComparison.Ordinal), "French Grammatiktest prompt must not include analysis shape.");
        // These safeguards ask for short target-language sentences, complete grammatical sentences
        // for every correct option, complement patterns and reflexive pronouns. The sentence-frame
        // guardrail checks later flag output that breaks the complement and reflexive rules.
        Require(frenchGrammatiktestPrompt.Contains("Use short natural target-language sentences.", StringComparison.Ordinal), "French Grammatiktest prompt must favor short target-language sentences.");
        Require(frenchGrammatiktestPrompt.Contains("Student instruction language: French.", StringComparison.Ordinal), "French Grammatiktest prompt must use French student instructions.");
        Require(frenchGrammatiktestPrompt.Contains("Target language: French.", StringComparison.Ordinal), "French Grammatiktest prompt must use French target content.");
        Require(frenchGrammatiktestPrompt.Contains("Every correct option must produce a complete, grammatical, idiomatic sentence.", StringComparison.Ordinal), "French Grammatiktest prompt must require complete valid sentence frames.");
        Require(frenchGrammatiktestPrompt.Contains("Respect verb complement patterns and required function words.", StringComparison.Ordinal), "French Grammatiktest prompt must guard complement patterns.");
        Require(frenchGrammatiktestPrompt.Contains("For reflexive verbs, include the required reflexive pronoun", StringComparison.Ordinal), "French Grammatiktest prompt must guard reflexive pronouns.");
        // The diagnostics name the fragment that was rendered and the one that was suppressed. In
        // the explicit French analysis case that follows, the two values are swapped.
        Require(string.Equals(frenchGrammatiktestRequest.Parameters["GrammarShapePromptFragment"], "SentenceBasedPractice", StringComparison.Ordinal), "French Grammatiktest diagnostics must mark rendered sentence-practice fragment.");
        Require(string.Equals(frenchGrammatiktestRequest.Parameters["GrammarShapeConflictingFragmentsSuppressed"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "French Grammatiktest diagnostics must mark conflicting grammar fragments suppressed.");
        Require(string.Equals(frenchGrammatiktestRequest.Parameters["SuppressedGrammarShapeFragments"], "TechnicalAnalysis", StringComparison.Ordinal), "French Grammatiktest diagnostics must report suppressed analysis fragment.");

        // Same French subject, but the instruction asks for analysis questions about verb endings.
        // The shape becomes TechnicalAnalysis, and both the sentence-practice block and the
        // immersive "MODERN FOREIGN-LANGUAGE PRACTICE" fragment must be dropped.
        AiTaskRequest explicitFrenchAnalysisRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "French",
            3,
            3);
        explicitFrenchAnalysisRequest.UserInstructions = "Erstelle Analysefragen zu den Endungen der -er-Verben.";
        string explicitFrenchAnalysisPrompt = new AiPromptBuilder()
            .BuildPrompt(explicitFrenchAnalysisRequest, new ContextBundle())
            .FullPromptPreview;
        Require(string.Equals(explicitFrenchAnalysisRequest.Parameters["GrammarMultipleChoiceShape"], "TechnicalAnalysis", StringComparison.Ordinal), "Explicit French analysis request must use technical-analysis shape.");
        Require(explicitFrenchAnalysisPrompt.Contains("GRAMMAR ANALYSIS MULTIPLE-CHOICE", StringComparison.Ordinal), "Explicit French analysis prompt must include analysis shape.");
        Require(!explicitFrenchAnalysisPrompt.Contains("GRAMMAR PRACTICE MULTIPLE-CHOICE", StringComparison.Ordinal), "Explicit French analysis prompt must suppress sentence-practice shape.");
        Require(!explicitFrenchAnalysisPrompt.Contains("MODERN FOREIGN-LANGUAGE PRACTICE", StringComparison.Ordinal), "Explicit French analysis prompt must suppress immersive sentence-practice fragment.");
        Require(string.Equals(explicitFrenchAnalysisRequest.Parameters["GrammarShapePromptFragment"], "TechnicalAnalysis", StringComparison.Ordinal), "Explicit French analysis diagnostics must mark rendered analysis fragment.");
        Require(string.Equals(explicitFrenchAnalysisRequest.Parameters["SuppressedGrammarShapeFragments"], "SentenceBasedPractice", StringComparison.Ordinal), "Explicit French analysis diagnostics must report suppressed sentence-practice fragment.");

        // The only change from a default request is ContainsStudentData set to true. That alone
        // must bring back the private-information reminder that the baseline case requires to be
        // absent.
        AiTaskRequest privacyRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "German",
            2,
            3);
        privacyRequest.ContainsStudentData = true;
        Require(new AiPromptBuilder().BuildPrompt(privacyRequest, new ContextBundle()).FullPromptPreview.Contains("Do not include private student information.", StringComparison.Ordinal), "Private-info reminder must appear when privacy-relevant request exists.");

        // All three source slots are filled: an AI transcript, extracted text, and a
        // teacher-reviewed transcript with a header line. The reviewed text must be used and the
        // raw AI transcript dropped. The reviewed sentence must occur exactly once, so it may not
        // be echoed outside the primary source block.
        AiTaskRequest colonSafeRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "German",
            2,
            3);
        colonSafeRequest.Parameters["SourceRegistryMicroWizardId"] = "multiple-choice-test";
        colonSafeRequest.Parameters["WizardId"] = "multiple-choice";
        colonSafeRequest.Parameters["MaterialType"] = "Multiple Choice";
        string colonSafePrompt = new AiPromptBuilder()
            .BuildPrompt(
                colonSafeRequest,
                BuildSectionedTranscriptContext(
                    "AI raw transcript should lose priority.",
                    "Deterministic extracted text should lose to reviewed transcript.",
                    "[Teacher-reviewed transcript based on AI transcription]\nReviewed transcript wins here."))
            .FullPromptPreview;
        Require(colonSafePrompt.Contains("Reviewed transcript wins here.", StringComparison.Ordinal), "Teacher-reviewed transcript must win source priority.");
        Require(!colonSafePrompt.Contains("AI raw transcript should lose priority.", StringComparison.Ordinal), "Lower-priority AI transcript must not replace teacher-reviewed transcript.");
        Require(CountOccurrences(colonSafePrompt, "Reviewed transcript wins here.") == 1, "Primary source text must not be duplicated outside primary source block.");

        // The source is 13,000 "x" characters between two marker sentences. This must trigger the
        // truncation marker in the prompt and the SectionedPlainTextSourceTruncated diagnostic.
        AiTaskRequest sourceLongRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "German",
            2,
            3);
        sourceLongRequest.Parameters["SourceRegistryMicroWizardId"] = "multiple-choice-test";
        sourceLongRequest.Parameters["WizardId"] = "multiple-choice";
        sourceLongRequest.Parameters["MaterialType"] = "Multiple Choice";
        string sourceLongPrompt = new AiPromptBuilder()
            .BuildPrompt(
                sourceLongRequest,
                BuildSectionedTranscriptContext(
                    "Start of long transcript. " + new string('x', 13000) + " End of long transcript.",
                    null,
                    null))
            .FullPromptPreview;
        Require(sourceLongPrompt.Contains("[Source excerpt truncated for prompt budget.]", StringComparison.Ordinal), "Sectioned MC prompt must include truncation marker.");
        Require(string.Equals(sourceLongRequest.Parameters["SectionedPlainTextSourceTruncated"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Sectioned MC diagnostics must mark source truncation.");

        // The context holds only one supporting material, and it has no summary. The prompt must
        // still render a PRIMARY SOURCE MATERIAL block, must not include the raw student-page
        // text, and must count the material under SupportingContextMaterialsOmittedNoSummary as
        // "1".
        AiTaskRequest foundationSupportRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "German",
            2,
            3);
        ContextBundle foundationSupportOnlyContext = BuildSectionedSupportingMaterialContext(
            ("old-generated-no-summary", "Old Open Questions", "Old generated student page must not leak. 1. What happened? A) copied", null));
        string foundationSupportPrompt = new AiPromptBuilder()
            .BuildPrompt(foundationSupportRequest, foundationSupportOnlyContext)
            .FullPromptPreview;
        Require(foundationSupportPrompt.Contains("PRIMARY SOURCE MATERIAL", StringComparison.Ordinal), "Sectioned MC no-summary context must still include primary source.");
        Require(!foundationSupportPrompt.Contains("Old generated student page must not leak", StringComparison.Ordinal), "Supporting generated material without summary must not leak raw studentPage text.");
        Require(!foundationSupportPrompt.Contains("Related material summaries:", StringComparison.Ordinal), "No-summary supporting material must not create related summaries section.");
        Require(string.Equals(foundationSupportRequest.Parameters["SupportingContextMaterialsOmittedNoSummary"], "1", StringComparison.Ordinal), "No-summary supporting material must be counted as omitted.");
        Require(string.Equals(foundationSupportRequest.Parameters["SupportingContextRawGeneratedMaterialExcerptSuppressed"], bool.TrueString, StringComparison.OrdinalIgnoreCase), "Raw generated supporting excerpt suppression diagnostic must be true.");

        // Both supporting materials share this same summary string, so only the first is included.
        // The second is counted under SupportingContextMaterialsOmittedDuplicate. The summary is
        // rendered after the material title, as "Open Questions: Task type: ...".
        string sharedPass2Summary = "Task type: Open Questions. Tested content/items: Anna orders soup. Avoid repeating identical stems.";
        AiTaskRequest summarySupportRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "German",
            2,
            3);
        string summarySupportPrompt = new AiPromptBuilder()
            .BuildPrompt(
                summarySupportRequest,
                BuildSectionedSupportingMaterialContext(
                    ("summary-1", "Open Questions", "Raw old Open Questions student page must not leak.", sharedPass2Summary),
                    ("summary-2", "Open Questions Copy", "Raw duplicate student page must not leak.", sharedPass2Summary)))
            .FullPromptPreview;
        Require(summarySupportPrompt.Contains("Related material summaries:", StringComparison.Ordinal), "Supporting material with MaterialSummary v0 must render related summaries section.");
        Require(summarySupportPrompt.Contains("Open Questions: Task type: Open Questions.", StringComparison.Ordinal), "Supporting material summary must be included compactly.");
        Require(!summarySupportPrompt.Contains("Raw old Open Questions student page must not leak", StringComparison.Ordinal), "Summary-backed support must not include raw old generated page.");
        Require(string.Equals(summarySupportRequest.Parameters["SupportingContextSummariesIncluded"], "1", StringComparison.Ordinal), "Duplicate summaries must include once.");
        Require(string.Equals(summarySupportRequest.Parameters["SupportingContextMaterialsOmittedDuplicate"], "1", StringComparison.Ordinal), "Duplicate summaries must be counted.");

        // Six materials with distinct summaries. Five are included and one is counted under
        // SupportingContextMaterialsOmittedBudget, so the count cap applies after duplicates are
        // removed.
        AiTaskRequest budgetSupportRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "German",
            2,
            3);
        string budgetSupportPrompt = new AiPromptBuilder()
            .BuildPrompt(
                budgetSupportRequest,
                BuildSectionedSupportingMaterialContext(
                    ("budget-1", "Summary 1", "Raw 1", "Unique summary one about source details."),
                    ("budget-2", "Summary 2", "Raw 2", "Unique summary two about source details."),
                    ("budget-3", "Summary 3", "Raw 3", "Unique summary three about source details."),
                    ("budget-4", "Summary 4", "Raw 4", "Unique summary four about source details."),
                    ("budget-5", "Summary 5", "Raw 5", "Unique summary five about source details."),
                    ("budget-6", "Summary 6", "Raw 6", "Unique summary six about source details.")))
            .FullPromptPreview;
        Require(budgetSupportPrompt.Contains("Related material summaries:", StringComparison.Ordinal), "Budgeted summaries must render related summaries.");
        Require(string.Equals(budgetSupportRequest.Parameters["SupportingContextSummariesIncluded"], "5", StringComparison.Ordinal), "Related summaries must be capped at maximum count.");
        Require(string.Equals(budgetSupportRequest.Parameters["SupportingContextMaterialsOmittedBudget"], "1", StringComparison.Ordinal), "Over-budget summaries must be counted.");

        // A complete sectioned answer with Title, Student Page, Solutions and Didactic Remarks,
        // parsed with the manual title "MC Test". The parsed output is kept as parsedSectioned and
        // is reused later by the guardrail check and the summary builder.
        SectionedMaterialTextParseResult parsedSectionedPlainText = SectionedMaterialTextParser.Parse(
            "# Title\r\nAnna im Restaurant - Multiple-Choice-Test\r\n\r\n# Student Page\r\nWahle aus.\r\n\r\n1. Wo ist Anna?\r\nA) Im Garten\r\nB) In der Schule\r\nC) Im Restaurant\r\n\r\n2. Was liest Anna?\r\nA) Eine Speisekarte\r\nB) Eine Zeitung\r\nC) Ein Buch\r\n\r\n# Solutions\r\n1. C\r\n2. A\r\n\r\n# Didactic Remarks\r\nTrainiert genaues Lesen.",
            "MC Test");
        Require(parsedSectionedPlainText.Success && parsedSectionedPlainText.Output != null, "Sectioned parser must split valid sections.");
        // The null-forgiving operator relies on the Success-and-Output check just before it.
        AiStructuredMaterialOutput parsedSectioned = parsedSectionedPlainText.Output!;
        // When a manual title is passed, it replaces the "# Title" section. The title text must
        // not spill into StudentPage, and "!= true" lets a null StudentPage pass that check. The
        // mapping checks use "?? false", so a null section fails them.
        Require(string.Equals(parsedSectioned.Title, "MC Test", StringComparison.Ordinal), "Manual sectioned title must override parsed # Title.");
        Require(parsedSectioned.StudentPage?.Contains("Wo ist Anna?", StringComparison.Ordinal) ?? false, "Sectioned parser must map Student Page.");
        Require(parsedSectioned.StudentPage?.Contains("Anna im Restaurant", StringComparison.Ordinal) != true, "Parsed # Title must not appear in StudentPage.");
        Require(parsedSectioned.Solution?.Contains("1. C", StringComparison.Ordinal) ?? false, "Sectioned parser must map Solutions.");
        Require(parsedSectioned.DidacticRemarks?.Contains("Trainiert", StringComparison.Ordinal) ?? false, "Sectioned parser must map Didactic Remarks.");

        // Every warning here is a placeholder, a generic line, a fragment or a restatement of the
        // task. Count == 0 needs a non-null empty list: a null Warnings makes the comparison false
        // and fails the check.
        SectionedMaterialTextParseResult placeholderSectionedPlainText = SectionedMaterialTextParser.Parse(
            "# Student Page\r\nWahle aus.\r\n\r\n1. Wo ist Anna?\r\nA) Im Garten\r\nB) In der Schule\r\nC) Im Restaurant\r\n\r\n# Warnings\r\n- No warnings.\r\n- None\r\n- The test focuses\r\n- This is a multiple-choice test.",
            null);
        Require(placeholderSectionedPlainText.Success
            && placeholderSectionedPlainText.Output?.Warnings?.Count == 0, "Sectioned parser must suppress empty, generic, incomplete, and task-restatement warnings.");

        // Three concrete limitations: truncation, too few questions, and a request conflict. All
        // three must survive the warning filter, so the filter keeps real causes and drops filler.
        SectionedMaterialTextParseResult factualSectionedWarnings = SectionedMaterialTextParser.Parse(
            "# Student Page\r\nWahle aus.\r\n\r\n1. Wo ist Anna?\r\nA) Im Garten\r\nB) In der Schule\r\nC) Im Restaurant\r\n\r\n# Warnings\r\n- Source excerpt was truncated for prompt budget.\r\n- Fewer questions than requested because the source was insufficient.\r\n- Teacher request conflict: requested six options, but only three source-faithful options were possible.",
            null);
        Require(factualSectionedWarnings.Success
            && factualSectionedWarnings.Output?.Warnings?.Count == 3, "Sectioned parser must preserve real truncation, insufficiency, and conflict warnings.");

        // With a null manual title, the "# Title" section text becomes the material title
        // unchanged.
        SectionedMaterialTextParseResult titleSectionedPlainText = SectionedMaterialTextParser.Parse(
            "# Title\r\nAnna im Restaurant - Multiple-Choice-Test\r\n\r\n# Student Page\r\nWahle aus.\r\n\r\n1. Wo ist Anna?\r\nA) Im Garten\r\nB) In der Schule\r\nC) Im Restaurant",
            null);
        Require(titleSectionedPlainText.Success && string.Equals(titleSectionedPlainText.Output?.Title, "Anna im Restaurant - Multiple-Choice-Test", StringComparison.Ordinal), "Sectioned parser must map # Title to material title when no manual title exists.");

        // Title, Didactic Remarks, Focus Words and Warnings are missing. Parsing must still
        // succeed with only Student Page and Solutions.
        SectionedMaterialTextParseResult optionalSectionsPlainText = SectionedMaterialTextParser.Parse(
            "# Student Page\r\nWahle aus.\r\n\r\n1. Wo ist Anna?\r\nA) Im Garten\r\nB) In der Schule\r\nC) Im Restaurant\r\n\r\n# Solutions\r\n1. C",
            null);
        Require(optionalSectionsPlainText.Success, "Sectioned parser must accept missing optional sections.");

        // Input without any section heading must produce Success false. Reaching the Require at
        // all shows that Parse returned normally instead of throwing.
        SectionedMaterialTextParseResult json = SectionedMaterialTextParser.Parse("not sectioned at all", null);
        Require(!json.Success, "Malformed sectioned output must fail without throwing.");

        // The Multiple-Choice guardrail instance is reused by every output check below, with
        // different requests. The generic draft guardrail is used once, for the addressing-style
        // case.
        SectionedPlainTextMultipleChoiceGuardrail sectionedPlainTextMcGuard = new SectionedPlainTextMultipleChoiceGuardrail();
        GenericMaterialDraftQualityGuardrail sectionedPlainTextInstructionAddressingGuard = new GenericMaterialDraftQualityGuardrail();
        // The student page mixes two French forms of address in its instructions. The generic
        // guardrail must move InstructionAddressingStyleInconsistent into SuppressedReasonCodes,
        // keep it out of ReasonCodes, and still report the output as valid.
        AiOutputQualityGuardrailResult sectionedInstructionAddressingResult = sectionedPlainTextInstructionAddressingGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "Choisis la bonne reponse. Choisissez la forme correcte.\r\n\r\n1. Quelle forme convient?\r\nA) je parle\r\nB) tu parles\r\nC) il parle",
                Solution = "1. C"
            },
            BuildMaterialSkeletonRequest("multiple-choice-test-plain-v0", "Multiple-Choice Test", "French", 1, 3));
        Require(!sectionedInstructionAddressingResult.ReasonCodes.Contains("InstructionAddressingStyleInconsistent", StringComparer.OrdinalIgnoreCase), "Sectioned MC must suppress obsolete French addressing warning.");
        Require(sectionedInstructionAddressingResult.SuppressedReasonCodes.Contains("InstructionAddressingStyleInconsistent", StringComparer.OrdinalIgnoreCase), "Sectioned MC must record obsolete addressing warning as suppressed diagnostics.");
        Require(sectionedInstructionAddressingResult.IsValid, "Suppressed addressing warning must not mark sectioned MC output incomplete.");

        // The source excerpt is placed straight into Parameters, with reprinting disallowed, so
        // the guardrail has source text to compare without a prompt build. This request is also
        // reused for the duplicate-option and cross-question checks.
        AiTaskRequest sectionedGuardrailSourceRequest = BuildMaterialSkeletonRequest("multiple-choice-test-plain-v0", "Multiple-Choice Test", "German", 2, 3);
        sectionedGuardrailSourceRequest.Parameters["StudentPageSourceReprintAllowed"] = bool.FalseString;
        sectionedGuardrailSourceRequest.Parameters["SectionedPlainTextPrimarySourceExcerptForGuardrail"] =
            "The first pilgrims sailed to North America on the Mayflower in 1620. The first winter was very hard, and many people became ill.";
        // The student page opens with the full excerpt, and it is flagged as
        // SourceTextReprintedInStudentPage with repair recommended.
        AiOutputQualityGuardrailResult copiedSourceResult = sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "Text: The first pilgrims sailed to North America on the Mayflower in 1620. The first winter was very hard, and many people became ill.\r\n\r\n1. What ship did the Pilgrims sail on?\r\nA) Santa Maria\r\nB) Mayflower\r\nC) Titanic\r\n\r\n2. When did they sail?\r\nA) 1492\r\nB) 1776\r\nC) 1620",
                Solution = "1. B\n2. C"
            },
            sectionedGuardrailSourceRequest);
        Require(copiedSourceResult.ReasonCodes.Contains("SourceTextReprintedInStudentPage", StringComparer.OrdinalIgnoreCase), "Sectioned MC guardrail must flag copied source block in Student Page.");
        Require(copiedSourceResult.RepairRecommended, "Sectioned MC source reprint must be repairable.");
        // Same excerpt, copied from the disallowed request so that only the reprint flag differs.
        // With reprinting allowed, an identical leading excerpt must not raise the reprint code.
        AiTaskRequest allowedSourceReprintRequest = BuildMaterialSkeletonRequest("multiple-choice-test-plain-v0", "Multiple-Choice Test", "German", 2, 3);
        allowedSourceReprintRequest.Parameters["StudentPageSourceReprintAllowed"] = bool.TrueString;
        allowedSourceReprintRequest.Parameters["SectionedPlainTextPrimarySourceExcerptForGuardrail"] = sectionedGuardrailSourceRequest.Parameters["SectionedPlainTextPrimarySourceExcerptForGuardrail"];
        Require(!sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = $"{sectionedGuardrailSourceRequest.Parameters["SectionedPlainTextPrimarySourceExcerptForGuardrail"]}\n\n1. What ship did the Pilgrims sail on?\nA) Santa Maria\nB) Mayflower\nC) Titanic\n\n2. When did they sail?\nA) 1492\nB) 1776\nC) 1620",
                Solution = "1. B\n2. C"
            },
            allowedSourceReprintRequest).ReasonCodes.Contains("SourceTextReprintedInStudentPage", StringComparer.OrdinalIgnoreCase), "Sectioned MC guardrail must allow source text when explicitly requested.");
        // The questions reuse source facts, and one option repeats a short phrase from the
        // excerpt. Short overlaps like this must not count as a reprint; only a copied source
        // block does.
        Require(!sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "Choose the correct answer.\r\n\r\n1. What ship did the Pilgrims sail on?\r\nA) Santa Maria\r\nB) Mayflower\r\nC) Titanic\r\n\r\n2. What happened during the first winter?\r\nA) Many people became ill\r\nB) They found gold\r\nC) They returned immediately",
                Solution = "1. B\n2. A"
            },
            sectionedGuardrailSourceRequest).ReasonCodes.Contains("SourceTextReprintedInStudentPage", StringComparer.OrdinalIgnoreCase), "Sectioned MC guardrail must allow normal question stems using source facts.");

        // Didactic remarks are switched off both on the request properties and in the Parameters
        // strings. The output below has no DidacticRemarks, so it is judged under that setting.
        AiTaskRequest realWarningPolicyRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "German",
            1,
            4);
        realWarningPolicyRequest.IncludeDidacticRemarks = false;
        realWarningPolicyRequest.ProduceDidacticRemarks = false;
        realWarningPolicyRequest.Parameters["IncludeDidacticRemarks"] = bool.FalseString;
        realWarningPolicyRequest.Parameters["DidacticRemarksRequested"] = bool.FalseString;
        // Options A and B are identical and the answer is C, so only wrong distractors are
        // duplicated. The expected result is a non-blocking Warning with question number "1", not
        // an ambiguous correct answer, not "all or most the same" with two of four equal, not
        // escalated to incomplete, and repairable with the distinct-option instruction.
        AiOutputQualityGuardrailResult duplicateWarningResult = sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "Choose the correct answer.\r\n\r\n1. What happened?\r\nA) il prit le pouvoir\r\nB) il prit le pouvoir\r\nC) il perdit le pouvoir\r\nD) il resta au pouvoir",
                Solution = "1. C"
            },
            realWarningPolicyRequest);
        Require(duplicateWarningResult.ReasonCodes.Contains("DuplicateMultipleChoiceOptions", StringComparer.OrdinalIgnoreCase), "Sectioned MC guardrail must detect duplicate options.");
        Require(duplicateWarningResult.IsValid, "Sectioned MC duplicate options must remain usable with a warning.");
        Require(!duplicateWarningResult.BlockingReasonCodes.Contains("DuplicateMultipleChoiceOptions", StringComparer.OrdinalIgnoreCase), "Sectioned MC duplicate options must not be blocking.");
        Require(duplicateWarningResult.DuplicateMultipleChoiceOptionsDetected, "Sectioned MC duplicate diagnostics must mark duplicates detected.");
        Require(string.Equals(duplicateWarningResult.DuplicateMultipleChoiceOptionsQuestionNumbers, "1", StringComparison.Ordinal), "Sectioned MC duplicate diagnostics must report local question number.");
        Require(string.Equals(duplicateWarningResult.DuplicateMultipleChoiceOptionsSeverity, "Warning", StringComparison.Ordinal), "Sectioned MC duplicate diagnostics must mark warning severity.");
        Require(!duplicateWarningResult.DuplicateMultipleChoiceOptionsAmbiguousCorrectAnswer, "Sectioned MC duplicate diagnostics must not mark duplicate wrong distractors as ambiguous correct answers.");
        Require(!duplicateWarningResult.DuplicateMultipleChoiceOptionsAllOrMostOptionsSame, "Sectioned MC duplicate diagnostics must not mark a two-option duplicate as all/most same.");
        Require(!duplicateWarningResult.DuplicateMultipleChoiceOptionsEscalatedToIncomplete, "Sectioned MC duplicate diagnostics must not escalate to incomplete.");
        Require(duplicateWarningResult.RepairRecommended, "Sectioned MC duplicate options must be repairable.");
        Require(duplicateWarningResult.SuggestedRepairInstruction.Contains("every question has distinct answer options", StringComparison.Ordinal), "Sectioned MC duplicate repair must include targeted distinct-option instruction.");

        // Options A, B and D are identical and the answer is A, so the correct answer itself is
        // duplicated and three of four options match. Severity rises to RepairCandidate with both
        // flags set, but the output must not be marked as generic incomplete, and the repair asks
        // for exactly one best answer.
        AiTaskRequest damagedDuplicateRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "French",
            1,
            4);
        damagedDuplicateRequest.IncludeDidacticRemarks = false;
        damagedDuplicateRequest.ProduceDidacticRemarks = false;
        damagedDuplicateRequest.Parameters["IncludeDidacticRemarks"] = bool.FalseString;
        damagedDuplicateRequest.Parameters["DidacticRemarksRequested"] = bool.FalseString;
        AiOutputQualityGuardrailResult damagedDuplicateResult = sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "Choisis.\r\n\r\n1. Quelle forme convient?\r\nA) nous jouons\r\nB) nous jouons\r\nC) nous jouez\r\nD) nous jouons",
                Solution = "1. A"
            },
            damagedDuplicateRequest);
        Require(damagedDuplicateResult.ReasonCodes.Contains("DuplicateMultipleChoiceOptions", StringComparer.OrdinalIgnoreCase), "Sectioned MC guardrail must detect damaged duplicate options.");
        Require(string.Equals(damagedDuplicateResult.DuplicateMultipleChoiceOptionsSeverity, "RepairCandidate", StringComparison.Ordinal), "Damaged duplicate options must be repair-candidate severity.");
        Require(damagedDuplicateResult.DuplicateMultipleChoiceOptionsAmbiguousCorrectAnswer, "Damaged duplicate options must mark ambiguous correct answer.");
        Require(damagedDuplicateResult.DuplicateMultipleChoiceOptionsAllOrMostOptionsSame, "Damaged duplicate options must mark all/most options same.");
        Require(!damagedDuplicateResult.SectionedPlainTextOutputIncomplete, "Damaged duplicate options must not be mislabeled as generic incomplete output.");
        Require(damagedDuplicateResult.SuggestedRepairInstruction.Contains("Each question must have exactly one best answer.", StringComparison.Ordinal), "Damaged duplicate repair must request one best answer.");

        // "travaillez" and "Travaillez!" differ only in case and a trailing exclamation mark, so
        // option comparison must normalise both before testing for duplicates.
        Require(sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "Choisis.\r\n\r\n1. Quelle forme convient?\r\nA) Parlez\r\nB) travaillez\r\nC) Travaillez!",
                Solution = "1. B"
            },
            sectionedGuardrailSourceRequest).ReasonCodes.Contains("DuplicateMultipleChoiceOptions", StringComparer.OrdinalIgnoreCase), "Sectioned MC guardrail must detect near-duplicate options that differ only by case/punctuation.");
        // "at seven o'clock" appears in both questions, but duplicate detection only compares
        // options within the same question.
        Require(!sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "Choose.\r\n\r\n1. What is the first time?\r\nA) at seven o'clock\r\nB) at eight o'clock\r\nC) at nine o'clock\r\n\r\n2. What is the second time?\r\nA) at seven o'clock\r\nB) at ten o'clock\r\nC) at eleven o'clock",
                Solution = "1. A\n2. A"
            },
            sectionedGuardrailSourceRequest).ReasonCodes.Contains("DuplicateMultipleChoiceOptions", StringComparer.OrdinalIgnoreCase), "Sectioned MC guardrail must ignore duplicate-like options across different questions.");
        // Four different conjugated forms of one verb share a stem but differ in ending. They must
        // not count as near-duplicates.
        Require(!sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "Choisis.\r\n\r\n1. Quelle forme convient?\r\nA) je parle\r\nB) tu parles\r\nC) il parle\r\nD) nous parlons",
                Solution = "1. C"
            },
            BuildMaterialSkeletonRequest("multiple-choice-test-plain-v0", "Multiple-Choice Test", "French", 1, 4)).ReasonCodes.Contains("DuplicateMultipleChoiceOptions", StringComparer.OrdinalIgnoreCase), "Sectioned MC guardrail must not treat legitimate similar grammar forms as duplicate options.");

        // English target and instruction roles, but the student page has a German instruction and
        // a German stem over English options. Both the instruction-language code and the
        // stem-language code must be raised.
        AiTaskRequest wrongStudentInstructionRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "English",
            1,
            3);
        wrongStudentInstructionRequest.Parameters["ResolvedYourLanguage"] = "German";
        wrongStudentInstructionRequest.Parameters["ResolvedStudentInstructionLanguage"] = "English";
        wrongStudentInstructionRequest.Parameters["ResolvedTargetLanguage"] = "English";
        wrongStudentInstructionRequest.Parameters["ResolvedInstructionLanguage"] = "English";
        wrongStudentInstructionRequest.Parameters["ResolvedStudentTaskLanguage"] = "English";
        AiOutputQualityGuardrailResult wrongStudentInstructionLanguage = sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "Bitte wähle die beste Antwort.\r\n\r\n1. Warum verließen die Pilger England?\r\nA) They wanted religious freedom.\r\nB) They wanted to find gold.\r\nC) They wanted to fight France.",
                Solution = "1. A"
            },
            wrongStudentInstructionRequest);
        Require(wrongStudentInstructionLanguage.ReasonCodes.Contains("WrongStudentInstructionLanguage", StringComparer.OrdinalIgnoreCase), "Sectioned MC guardrail must detect wrong student instruction language.");
        Require(wrongStudentInstructionLanguage.ReasonCodes.Contains("WrongStudentQuestionStemLanguage", StringComparer.OrdinalIgnoreCase), "Sectioned MC guardrail must detect wrong student question-stem language.");

        // French roles, with German words inside a French stem. The guardrail must report
        // MixedStudentFacingLanguage for a frame that mixes both languages.
        AiTaskRequest mixedStudentLanguageRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "French",
            1,
            3);
        mixedStudentLanguageRequest.Parameters["ResolvedYourLanguage"] = "German";
        mixedStudentLanguageRequest.Parameters["ResolvedStudentInstructionLanguage"] = "French";
        mixedStudentLanguageRequest.Parameters["ResolvedTargetLanguage"] = "French";
        mixedStudentLanguageRequest.Parameters["ResolvedInstructionLanguage"] = "French";
        mixedStudentLanguageRequest.Parameters["ResolvedStudentTaskLanguage"] = "French";
        Require(sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "Choisis.\r\n\r\n1. Ils révisent die Verben.\r\nA) parlent\r\nB) regardent\r\nC) écoutent",
                Solution = "1. A"
            },
            mixedStudentLanguageRequest).ReasonCodes.Contains("MixedStudentFacingLanguage", StringComparer.OrdinalIgnoreCase), "Sectioned MC guardrail must detect mixed French/German student-facing frames.");

        // Classical mode with a comprehension task type and a German student-instruction role.
        // German stems and German answer options are expected here, so
        // TeacherLanguageLeakInStudentPage must not be raised.
        AiTaskRequest latinComprehensionRoleRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "Latin",
            2,
            3);
        latinComprehensionRoleRequest.Parameters["LanguageEducationMode"] = "ClassicalLanguage";
        latinComprehensionRoleRequest.Parameters["ResolvedYourLanguage"] = "German";
        latinComprehensionRoleRequest.Parameters["ResolvedStudentInstructionLanguage"] = "German";
        latinComprehensionRoleRequest.Parameters["ResolvedTargetLanguage"] = "Latin";
        latinComprehensionRoleRequest.Parameters["ResolvedInstructionLanguage"] = "German";
        latinComprehensionRoleRequest.Parameters["ResolvedStudentTaskLanguage"] = "Latin";
        latinComprehensionRoleRequest.Parameters["TextComprehensionTaskType"] = "Text comprehension / interpretation";
        Require(!sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "Beantworte die Fragen zum Text.\r\n\r\n1. Warum handelt Antigone gegen das Verbot?\r\nA) Weil sie ihren Bruder bestatten will.\r\nB) Weil sie Kreon loben will.\r\nC) Weil sie die Stadt verlassen will.\r\n\r\n2. Welche Haltung zeigt Antigone?\r\nA) Sie stellt göttliches Recht über das Gebot des Herrschers.\r\nB) Sie vermeidet jeden Konflikt.\r\nC) Sie kennt das Verbot nicht.",
                Solution = "1. A\n2. A"
            },
            latinComprehensionRoleRequest).ReasonCodes.Contains("TeacherLanguageLeakInStudentPage", StringComparer.OrdinalIgnoreCase), "Latin/classical comprehension must allow German stems and comprehension answer options.");
        // If Validate leaves a WrongLanguageRepairCandidate entry in the request's Parameters, it
        // must not name the teacher-language leak. A missing key falls back to an empty string and
        // passes.
        Require(!string.Equals(latinComprehensionRoleRequest.Parameters.TryGetValue("WrongLanguageRepairCandidate", out string? latinWrongLanguageRepairCandidate) ? latinWrongLanguageRepairCandidate : string.Empty, "TeacherLanguageLeakInStudentPage", StringComparison.OrdinalIgnoreCase), "Latin/classical German comprehension text alone must not trigger teacher-language-leak repair.");

        // Classical grammar practice: a German instruction over a Latin gap sentence with Latin
        // options. German instructions count as the instruction role here, not as a leak.
        AiTaskRequest latinGrammarRoleRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "Latin",
            1,
            3);
        latinGrammarRoleRequest.Parameters["LanguageEducationMode"] = "ClassicalLanguage";
        latinGrammarRoleRequest.Parameters["ResolvedYourLanguage"] = "German";
        latinGrammarRoleRequest.Parameters["ResolvedStudentInstructionLanguage"] = "German";
        latinGrammarRoleRequest.Parameters["ResolvedTargetLanguage"] = "Latin";
        latinGrammarRoleRequest.Parameters["ResolvedInstructionLanguage"] = "German";
        latinGrammarRoleRequest.Parameters["ResolvedStudentTaskLanguage"] = "Latin";
        latinGrammarRoleRequest.Parameters["TextComprehensionTaskType"] = "AcI grammar form practice";
        Require(!sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "Wähle die passende Form.\r\n\r\n1. Marcus dicit puellam ______.\r\nA) venire\r\nB) venit\r\nC) veniunt",
                Solution = "1. A"
            },
            latinGrammarRoleRequest).ReasonCodes.Contains("TeacherLanguageLeakInStudentPage", StringComparer.OrdinalIgnoreCase), "Latin grammar practice must not treat German instructions as teacher-language leakage.");

        // Repair attempt for the classical comprehension case, with the leak reason and a previous
        // output supplied through Parameters. The repair prompt must add the classical
        // comprehension rule and leave out the German-in-student-page ban, which would contradict
        // it.
        AiTaskRequest latinComprehensionRepairPromptRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "Latin",
            2,
            3);
        latinComprehensionRepairPromptRequest.Parameters["LanguageEducationMode"] = "ClassicalLanguage";
        latinComprehensionRepairPromptRequest.Parameters["ResolvedYourLanguage"] = "German";
        latinComprehensionRepairPromptRequest.Parameters["ResolvedStudentInstructionLanguage"] = "German";
        latinComprehensionRepairPromptRequest.Parameters["ResolvedTargetLanguage"] = "Latin";
        latinComprehensionRepairPromptRequest.Parameters["ResolvedInstructionLanguage"] = "German";
        latinComprehensionRepairPromptRequest.Parameters["ResolvedStudentTaskLanguage"] = "Latin";
        latinComprehensionRepairPromptRequest.Parameters["TextComprehensionTaskType"] = "Text comprehension / interpretation";
        latinComprehensionRepairPromptRequest.Parameters["TextComprehensionRepairReasons"] = "TeacherLanguageLeakInStudentPage";
        latinComprehensionRepairPromptRequest.IsRepairAttempt = true;
        latinComprehensionRepairPromptRequest.Parameters["PreviousInvalidMaterialOutput"] = "# Student Page\n1. Warum handelt Antigone?\nA) Weil sie ihren Bruder bestatten will.";
        string latinComprehensionRepairPrompt = new AiPromptBuilder()
            .BuildPrompt(latinComprehensionRepairPromptRequest, new ContextBundle())
            .FullPromptPreview;
        Require(latinComprehensionRepairPrompt.Contains("For this classical-language comprehension task:", StringComparison.Ordinal), "Classical repair prompt must include the classical comprehension language rule.");
        Require(!latinComprehensionRepairPrompt.Contains("Do not mix German into # Student Page unless explicitly requested.", StringComparison.Ordinal), "Classical repair prompt must not include the contradictory German-in-student-page ban.");

        // Eight questions whose compact key marks every answer as B. The distribution string
        // counts each letter A to D, here "A:0,B:8,C:0,D:0", and eight out of eight on one letter
        // must raise the skew warning and reason code.
        AiOutputQualityGuardrailResult userShapeResult = sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = BuildEightQuestionStudentPage(),
                Solution = "1-B, 2-B, 3-B, 4-B, 5-B, 6-B, 7-B, 8-B"
            },
            BuildMaterialSkeletonRequest("multiple-choice-test-plain-v0", "Multiple-Choice Test", "German", 8, 3));
        Require(userShapeResult.MultipleChoiceAnswerDistribution == "A:0,B:8,C:0,D:0", "Sectioned MC guardrail must record answer distribution diagnostics.");
        Require(userShapeResult.MultipleChoiceAnswerDistributionWarning, "Sectioned MC guardrail must warn on excessive answer-letter skew.");
        Require(userShapeResult.ReasonCodes.Contains("MultipleChoiceAnswerDistributionSkew", StringComparer.OrdinalIgnoreCase), "Sectioned MC guardrail must include answer distribution reason code.");
        // Five Bs plus one each of A, C and D. This split must stay below the skew threshold, so
        // the warning sits somewhere above five of eight.
        AiOutputQualityGuardrailResult moderateSkewResult = sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = BuildEightQuestionStudentPage(),
                Solution = "1-B, 2-B, 3-B, 4-B, 5-B, 6-A, 7-C, 8-D"
            },
            BuildMaterialSkeletonRequest("multiple-choice-test-plain-v0", "Multiple-Choice Test", "German", 8, 3));
        Require(!moderateSkewResult.MultipleChoiceAnswerDistributionWarning, "Sectioned MC guardrail must not warn on moderate answer-letter skew.");

        // One option contains a character from a non-Latin writing system inside a German
        // sentence. It must raise UnexpectedScriptInMultipleChoice and set both the detection flag
        // and the repair flag.
        AiTaskRequest unexpectedScriptRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "German",
            1,
            3);
        unexpectedScriptRequest.Parameters["ResolvedStudentTaskLanguage"] = "German";
        AiOutputQualityGuardrailResult unexpectedScriptResult = sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "1. Was ist ein Schrank?\nA) Das ist ein grosses Moebelstueck, wo man 옷 aufhaengt.\nB) Ein Tier\nC) Ein Ort",
                Solution = "1. A"
            },
            unexpectedScriptRequest);
        Require(unexpectedScriptResult.ReasonCodes.Contains("UnexpectedScriptInMultipleChoice", StringComparer.OrdinalIgnoreCase), "Sectioned MC guardrail must detect unrelated writing systems in Latin-script tasks.");
        Require(unexpectedScriptResult.UnexpectedScriptDetected && unexpectedScriptResult.UnexpectedScriptRepairRequested, "Sectioned MC unexpected-script diagnostics must be set.");
        // French options with and without accents. Accented Latin letters must not count as
        // another writing system.
        AiTaskRequest accentedLatinRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "French",
            1,
            3);
        accentedLatinRequest.Parameters["ResolvedStudentTaskLanguage"] = "French";
        Require(!sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "1. Quelle phrase est correcte?\nA) Il est alle a l'ecole.\nB) Il est allé à l'école.\nC) Il va chez école.",
                Solution = "1. B"
            },
            accentedLatinRequest).ReasonCodes.Contains("UnexpectedScriptInMultipleChoice", StringComparer.OrdinalIgnoreCase), "Sectioned MC guardrail must not flag accented Latin characters.");

        // Four questions with a one-line key in "number-letter" pairs separated by commas. All
        // four items must be counted, so no SolutionCountMismatch is raised.
        AiOutputQualityGuardrailResult compactSolutionResult = sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = BuildFourQuestionStudentPage(),
                Solution = "1-C, 2-D, 3-C, 4-B"
            },
            BuildMaterialSkeletonRequest("multiple-choice-test-plain-v0", "Multiple-Choice Test", "German", 4, 4));
        Require(compactSolutionResult.DetectedSolutionItemCount == 4, "Sectioned MC guardrail must parse compact solution keys.");
        Require(!compactSolutionResult.ReasonCodes.Contains("SolutionCountMismatch", StringComparer.OrdinalIgnoreCase), "Sectioned MC compact solution keys must not cause solution-count mismatch.");

        // The instruction asks for French conjugation, and the options include a form that is not
        // a real verb form. This must raise the grammar-quality warning and add the targeted
        // repair sentence.
        AiTaskRequest misusedGrammarRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "French",
            1,
            3);
        misusedGrammarRequest.UserInstructions = "Create a French grammar conjugation multiple-choice test about present tense verb forms.";
        AiOutputQualityGuardrailResult misusedGrammarResult = sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "1. Quelle forme convient?\nA) ils jouent\nB) ils jouentent\nC) ils jouer",
                Solution = "1. A"
            },
            misusedGrammarRequest);
        Require(misusedGrammarResult.ReasonCodes.Contains("MultipleChoiceGrammarQualityWarning", StringComparer.OrdinalIgnoreCase), "Sectioned MC guardrail must warn on obvious invented grammar forms.");
        Require(misusedGrammarResult.SuggestedRepairInstruction.Contains("For grammar questions, use real, idiomatic correct forms", StringComparison.Ordinal), "Sectioned MC grammar repair must include targeted instruction.");

        // Same single-word instruction and German objective as the Grammatiktest case, so the
        // build picks sentence-based practice for this request.
        AiTaskRequest grammarShapeDrawRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "French",
            3,
            3);
        grammarShapeDrawRequest.UserInstructions = "Grammatiktest";
        grammarShapeDrawRequest.LearningObjective = "Verben im Praesens auf -er";
        // The prompt text is discarded. The call is made only for what it writes into the
        // request's Parameters, such as the chosen grammar shape, before the request goes to
        // Validate.
        _ = new AiPromptBuilder().BuildPrompt(grammarShapeDrawRequest, new ContextBundle()).FullPromptPreview;
        // All three questions ask about endings, forms or tense names rather than completing
        // sentences. The checks expect the technical share above 0.5 and the sentence-practice
        // share below 0.5, which raises the shape warning and the repair candidate.
        AiOutputQualityGuardrailResult technicalAnalysisShapeResult = sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "Choisis.\r\n\r\n1. Welche Endung wird mit nous benutzt?\r\nA) -e\r\nB) -ons\r\nC) -ez\r\n\r\n2. Welche Form ist die konjugierte Form fuer je?\r\nA) parle\r\nB) parles\r\nC) parlons\r\n\r\n3. Welche Konstruktion liegt vor?\r\nA) Praesens\r\nB) Futur\r\nC) Passe compose",
                Solution = "1. B\n2. A\n3. A"
            },
            grammarShapeDrawRequest);
        Require(technicalAnalysisShapeResult.ReasonCodes.Contains("MultipleChoiceGrammarShapeWarning", StringComparer.OrdinalIgnoreCase), "Sectioned MC guardrail must warn when sentence-based grammar practice drifts into technical analysis.");
        Require(technicalAnalysisShapeResult.GrammarShapeWarning, "Sectioned MC grammar-shape diagnostics must mark warning.");
        Require(technicalAnalysisShapeResult.GrammarShapeRepairCandidate, "Sectioned MC grammar-shape diagnostics must mark repair candidate.");
        Require(technicalAnalysisShapeResult.TechnicalAnalysisQuestionShare > 0.5, "Sectioned MC grammar-shape diagnostics must report technical-analysis share.");
        Require(technicalAnalysisShapeResult.SentenceBasedPracticeQuestionShare < 0.5, "Sectioned MC grammar-shape diagnostics must report low sentence-practice share.");
        Require(technicalAnalysisShapeResult.SuggestedRepairInstruction.Contains("Rewrite the Multiple-Choice Test as sentence-based grammar practice.", StringComparison.Ordinal), "Sectioned MC grammar-shape repair must request sentence-based rewrite.");

        // One-question request prepared the same way: the prompt is built and discarded so the
        // grammar-shape diagnostics are set before validation.
        AiTaskRequest sentenceFrameRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "French",
            1,
            3);
        sentenceFrameRequest.UserInstructions = "Grammatiktest";
        sentenceFrameRequest.LearningObjective = "Verben im Praesens auf -er";
        _ = new AiPromptBuilder().BuildPrompt(sentenceFrameRequest, new ContextBundle()).FullPromptPreview;
        // The gap sentence's correct option leaves a frame that the check's message calls an
        // invalid complement pattern. This must raise the sentence-frame warning and mark a repair
        // candidate.
        AiOutputQualityGuardrailResult sentenceFrameResult = sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "Choisis.\r\n\r\n1. Tu ______ tes amis au parc.\r\nA) joues\r\nB) regardes\r\nC) visites",
                Solution = "1. A"
            },
            sentenceFrameRequest);
        Require(sentenceFrameResult.ReasonCodes.Contains("MultipleChoiceSentenceFrameQualityWarning", StringComparer.OrdinalIgnoreCase), "Sectioned MC guardrail must warn on invalid complement-pattern sentence frames.");
        Require(sentenceFrameResult.SentenceFrameQualityWarning, "Sectioned MC sentence-frame diagnostics must mark complement warning.");
        Require(sentenceFrameResult.GrammarShapeRepairCandidate, "Sectioned MC invalid complement frame must be repair candidate.");
        // A gap sentence for a verb used without its reflexive pronoun is flagged with the same
        // sentence-frame code, and the repair asks for complete, idiomatic sentences.
        AiOutputQualityGuardrailResult reflexiveFrameResult = sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "Choisis.\r\n\r\n1. Je ______ a sept heures.\r\nA) leve\r\nB) leves\r\nC) levons",
                Solution = "1. A"
            },
            sentenceFrameRequest);
        Require(reflexiveFrameResult.ReasonCodes.Contains("MultipleChoiceSentenceFrameQualityWarning", StringComparer.OrdinalIgnoreCase), "Sectioned MC guardrail must warn on missing reflexive pronoun sentence frames.");
        Require(reflexiveFrameResult.SuggestedRepairInstruction.Contains("complete, grammatical, idiomatic sentence", StringComparison.Ordinal), "Sectioned MC sentence-frame repair must request complete idiomatic sentences.");

        // Didactic remarks are requested, and the DidacticRemarks text stops mid-sentence. The
        // output must be marked incomplete with OutputAppearsTruncated, while the distinct options
        // must not raise a duplicate code.
        AiTaskRequest sectionedTruncationRequest = BuildMaterialSkeletonRequest("multiple-choice-test-plain-v0", "Multiple-Choice Test", "Latin", 2, 3);
        sectionedTruncationRequest.IncludeDidacticRemarks = true;
        AiOutputQualityGuardrailResult truncationResult = sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "Choose.\r\n\r\n1. Which sentence contains an AcI?\r\nA) Marcus puellam currere videt.\r\nB) Marcus in foro stat.\r\nC) Puella legit.\r\n\r\n2. Which infinitive belongs to the AcI?\r\nA) currere\r\nB) Marcus\r\nC) puellam",
                Solution = "1. A\n2. A",
                DidacticRemarks = "Use this after introducing AcI so students can first identify the accusative subject and then"
            },
            sectionedTruncationRequest);
        Require(truncationResult.SectionedPlainTextOutputIncomplete, "Sectioned MC guardrail must flag truncated sectioned output.");
        Require(truncationResult.ReasonCodes.Contains("OutputAppearsTruncated", StringComparer.OrdinalIgnoreCase), "Truncated sectioned MC output must use truncation/incomplete reason code.");
        Require(!truncationResult.ReasonCodes.Contains("DuplicateMultipleChoiceOptions", StringComparer.OrdinalIgnoreCase), "Truncated-output detection must not be confused with duplicate-option calibration.");

        // Instruction text with no numbered questions fails validation and recommends repair. It
        // is validated against the baseline request as left by its metadata-only build.
        AiOutputQualityGuardrailResult instructionOnlyResult = sectionedPlainTextMcGuard.Validate(
            new AiStructuredMaterialOutput
            {
                StudentPage = "Wahle die richtige Antwort.",
                Solution = "1. A"
            },
            sectionedPlainTextMcRequest);
        Require(!instructionOnlyResult.IsValid, "Sectioned MC guardrail must catch instruction-only Student Page.");
        Require(instructionOnlyResult.RepairRecommended, "Sectioned MC guardrail must recommend repair for instruction-only Student Page.");
        // The parsed sectioned output from the parser case must pass the same guardrail with that
        // same request, so well-formed questions with three options are accepted.
        Require(sectionedPlainTextMcGuard.Validate(parsedSectioned, sectionedPlainTextMcRequest).IsValid, "Sectioned MC guardrail must accept valid numbered questions and options.");

        // Builds a repair prompt from a skeleton id, a material type, a reason-code string, the
        // previous output and a count. It must stay plain text and must carry the reprint rule,
        // the headings, the conditional Warnings rule, and the teacher-priority wording adjusted
        // for repairs.
        string sectionedRepairPrompt = BuildStudentPageRepairPrompt(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "MissingQuestions",
            "# Student Page\nWahle aus.\n# Solutions\n1. A",
            3);
        Require(sectionedRepairPrompt.Contains("Repair the previous plain-text Multiple-Choice Test output.", StringComparison.Ordinal), "Sectioned MC repair prompt must be plain-text repair.");
        Require(sectionedRepairPrompt.Contains("Return plain text only.", StringComparison.Ordinal), "Sectioned MC repair prompt must request plain text only.");
        Require(sectionedRepairPrompt.Contains("Do not copy or reprint the primary source text in # Student Page unless the teacher explicitly requested it.", StringComparison.Ordinal), "Sectioned MC repair prompt must include source-reprint suppression rule.");
        Require(sectionedRepairPrompt.Contains("# Title", StringComparison.Ordinal), "Sectioned MC repair prompt must include # Title.");
        Require(sectionedRepairPrompt.Contains("# Student Page", StringComparison.Ordinal), "Sectioned MC repair prompt must include same section headings.");
        Require(sectionedRepairPrompt.Contains("Use # Warnings only if there is a real limitation", StringComparison.Ordinal), "Sectioned MC repair prompt must make # Warnings conditional.");
        // The same CRLF and LF check used for the generation prompt, applied here so the repair
        // prompt also never lists "# Warnings" right after "# Focus Words".
        Require(!sectionedRepairPrompt.Contains("# Focus Words\r\n# Warnings", StringComparison.Ordinal) && !sectionedRepairPrompt.Contains("# Focus Words\n# Warnings", StringComparison.Ordinal), "Sectioned MC repair prompt must not list # Warnings as required.");
        Require(sectionedRepairPrompt.Contains("# Didactic Remarks should give practical classroom-use guidance", StringComparison.Ordinal), "Sectioned MC repair prompt must request practical didactic remarks.");
        Require(sectionedRepairPrompt.Contains("# Focus Words should use one relevant item per line.", StringComparison.Ordinal), "Sectioned MC repair prompt must request one focus item per line.");
        Require(sectionedRepairPrompt.Contains("TEACHER INSTRUCTION PRIORITY", StringComparison.Ordinal), "Sectioned MC repair prompt must include teacher-instruction priority section.");
        Require(sectionedRepairPrompt.Contains("Teacher instructions remain the highest-priority task definition. Fix only what is needed", StringComparison.Ordinal), "Sectioned MC repair prompt must preserve teacher priority during repairs.");
        Require(!sectionedRepairPrompt.Contains("Return valid JSON only.", StringComparison.Ordinal), "Sectioned MC repair prompt must not request JSON.");

        // Repair through AiPromptBuilder: IsRepairAttempt is set, and the repair reason and
        // previous output are given in Parameters. The instruction is factual and the objective is
        // grammar, so the repair prompt must keep teacher priority and add no grammar block.
        AiTaskRequest foundationRepairTeacherPriorityRequest = BuildMaterialSkeletonRequest(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "English",
            2,
            3);
        foundationRepairTeacherPriorityRequest.IsRepairAttempt = true;
        foundationRepairTeacherPriorityRequest.UserInstructions = "Create multiple-choice questions about the source text.";
        foundationRepairTeacherPriorityRequest.LearningObjective = "Practice simple past.";
        foundationRepairTeacherPriorityRequest.Parameters["TextComprehensionRepairReasons"] = "MissingQuestions";
        foundationRepairTeacherPriorityRequest.Parameters["PreviousInvalidMaterialOutput"] = "# Student Page\nChoose.\n# Solutions\n1. A";
        string foundationRepairTeacherPriorityPrompt = new AiPromptBuilder()
            .BuildPrompt(
                foundationRepairTeacherPriorityRequest,
                BuildSectionedTranscriptContext("The Pilgrims sailed on the Mayflower in 1620.", null, null))
            .FullPromptPreview;
        Require(foundationRepairTeacherPriorityPrompt.Contains("Teacher instructions remain the highest-priority task definition. Fix only what is needed", StringComparison.Ordinal), "Factual repair prompt must keep teacher priority rule.");
        Require(!foundationRepairTeacherPriorityPrompt.Contains("GRAMMAR PRACTICE MULTIPLE-CHOICE", StringComparison.Ordinal), "Factual repair prompt must not introduce grammar practice block.");
        Require(!foundationRepairTeacherPriorityPrompt.Contains("GRAMMAR ANALYSIS MULTIPLE-CHOICE", StringComparison.Ordinal), "Factual repair prompt must not introduce grammar analysis block.");

        // Six reason codes in one comma-separated string. Each must produce its own targeted
        // repair sentence. DuplicateMultipleChoiceOptions alone is enough here for the
        // one-best-answer sentence that the damaged-duplicate guardrail result also carries.
        string variantSpecificSectionedRepairPrompt = BuildStudentPageRepairPrompt(
            "multiple-choice-test-plain-v0",
            "Multiple-Choice Test",
            "DuplicateMultipleChoiceOptions, MultipleChoiceAnswerDistributionSkew, UnexpectedScriptInMultipleChoice, MultipleChoiceGrammarQualityWarning, MultipleChoiceGrammarShapeWarning, MultipleChoiceSentenceFrameQualityWarning",
            "# Student Page\n1. Frage?\nA) x\nB) x\nC) y\n# Solutions\n1. B",
            3);
        Require(variantSpecificSectionedRepairPrompt.Contains("Repair the Multiple-Choice Test so every question has distinct answer options.", StringComparison.Ordinal), "Sectioned MC repair prompt must target duplicate options only when reason is present.");
        Require(variantSpecificSectionedRepairPrompt.Contains("Each question must have exactly one best answer.", StringComparison.Ordinal), "Sectioned MC repair prompt must request exactly one best answer for damaged duplicates.");
        Require(variantSpecificSectionedRepairPrompt.Contains("Vary the correct answer letters across A, B, C, and D where possible without changing factual correctness.", StringComparison.Ordinal), "Sectioned MC repair prompt must target answer distribution only when reason is present.");
        Require(variantSpecificSectionedRepairPrompt.Contains("Remove characters or words from unrelated writing systems", StringComparison.Ordinal), "Sectioned MC repair prompt must target unexpected scripts only when reason is present.");
        Require(variantSpecificSectionedRepairPrompt.Contains("For grammar questions, use real, idiomatic correct forms", StringComparison.Ordinal), "Sectioned MC repair prompt must target grammar-quality issues only when reason is present.");
        Require(variantSpecificSectionedRepairPrompt.Contains("Rewrite the Multiple-Choice Test as sentence-based grammar practice.", StringComparison.Ordinal), "Sectioned MC repair prompt must target grammar-shape drift when reason is present.");
        Require(variantSpecificSectionedRepairPrompt.Contains("ensure every correct option creates a complete, grammatical, idiomatic sentence", StringComparison.Ordinal), "Sectioned MC repair prompt must target sentence-frame quality when reason is present.");

        // French, 8 questions, 4 options, and a grammar-conjugation instruction. In Auto mode with
        // the boolean argument false, the policy must request a higher tier, return Default and
        // give the reason "GrammarSensitiveMultipleChoice".
        AiTaskRequest sectionedRouteRequest = BuildMaterialSkeletonRequest("multiple-choice-test-plain-v0", "Multiple-Choice Test", "French", 8, 4);
        sectionedRouteRequest.UserInstructions = "French conjugation grammar multiple-choice test about passe simple verb forms.";
        ModelTier french8BObjectiveRecommendation = AiModelRoutingPolicy.RecommendTaskQualityTierForMultipleChoice(
            sectionedRouteRequest,
            false,
            ModelTier.Auto,
            out bool french8BObjectiveRecommendationRequested,
            out string french8BObjectiveRecommendationReason);
        Require(french8BObjectiveRecommendationRequested && french8BObjectiveRecommendation == ModelTier.Default && string.Equals(french8BObjectiveRecommendationReason, "GrammarSensitiveMultipleChoice", StringComparison.Ordinal), "Sectioned MC grammar-sensitive routing must recommend Default/E4B in auto mode.");
        // Same request with the boolean set to true and Light passed. The return value is still
        // the Default recommendation with requested true, and the reason becomes "ManualOverride",
        // so the manual choice is recorded instead of being replaced.
        ModelTier french8BObjectiveManualRecommendation = AiModelRoutingPolicy.RecommendTaskQualityTierForMultipleChoice(
            sectionedRouteRequest,
            true,
            ModelTier.Light,
            out bool french8BObjectiveManualRecommendationRequested,
            out string french8BObjectiveManualRecommendationReason);
        Require(french8BObjectiveManualRecommendationRequested && french8BObjectiveManualRecommendation == ModelTier.Default && string.Equals(french8BObjectiveManualRecommendationReason, "ManualOverride", StringComparison.Ordinal), "Sectioned MC manual Light mode must be respected while diagnostics recommend Default.");

        // A German factual request with no grammar wording. It must not request a change and must
        // return Light with the reason "OrdinaryMultipleChoice".
        AiTaskRequest ordinarySectionedRouteRequest = BuildMaterialSkeletonRequest("multiple-choice-test-plain-v0", "Multiple-Choice Test", "German", 4, 3);
        ordinarySectionedRouteRequest.UserInstructions = "Simple factual source-based multiple-choice questions.";
        ModelTier ordinarySectionedRoute = AiModelRoutingPolicy.RecommendTaskQualityTierForMultipleChoice(
            ordinarySectionedRouteRequest,
            false,
            ModelTier.Auto,
            out bool ordinarySectionedRouteRequested,
            out string ordinarySectionedRouteReason);
        Require(!ordinarySectionedRouteRequested && ordinarySectionedRoute == ModelTier.Light && string.Equals(ordinarySectionedRouteReason, "OrdinaryMultipleChoice", StringComparison.Ordinal), "Sectioned MC ordinary factual routing must remain Light/E2B eligible.");

        // Merges a MaterialSummary v0 into existing metadata JSON, using the parsed parts plus a
        // vocabulary part. The result must keep the "existing" entry, add a "materialSummaryV0"
        // key and include a question stem, but never contain the "StudentPage" part-kind name.
        MaterialSummaryV0Result sectionedSummary = MaterialSummaryV0Builder.TryAddSummaryMetadata(
            "{\"existing\":true}",
            "Anna im Restaurant",
            "Multiple Choice",
            "Image transcript",
            2,
            3,
            "Standard",
            new[]
            {
                new MaterialPart { PartKind = "StudentPage", Content = parsedSectioned.StudentPage ?? string.Empty },
                new MaterialPart { PartKind = "Solution", Content = parsedSectioned.Solution ?? string.Empty },
                new MaterialPart { PartKind = "DidacticRemarks", Content = parsedSectioned.DidacticRemarks ?? string.Empty },
                new MaterialPart { PartKind = "Vocabulary", Content = "Speisekarte\nRestaurant" }
            },
            new DateTime(2026, 6, 22, 0, 0, 0, DateTimeKind.Utc));
        Require(sectionedSummary.Created, "MaterialSummary v0 must be created for sectioned MC material parts. Failure: " + sectionedSummary.FailureReason);
        Require(sectionedSummary.StoredInMetadata, "MaterialSummary v0 must be stored in metadata.");
        Require(sectionedSummary.MetadataJson?.Contains("\"materialSummaryV0\"", StringComparison.Ordinal) ?? false, "MaterialSummary v0 metadata must contain materialSummaryV0 key.");
        Require(sectionedSummary.MetadataJson?.Contains("\"existing\":true", StringComparison.Ordinal) ?? false, "MaterialSummary v0 metadata merge must preserve existing metadata.");
        Require(sectionedSummary.MetadataJson?.Contains("Wo ist Anna", StringComparison.Ordinal) ?? false, "MaterialSummary v0 must summarize tested question stems.");
        Require(sectionedSummary.MetadataJson?.Contains("StudentPage", StringComparison.Ordinal) != true, "MaterialSummary v0 must not create a visible material part.");

        // The existing metadata is invalid JSON. Building must report Created false and hand back
        // the original string unchanged, so a failed summary cannot damage stored metadata.
        MaterialSummaryV0Result failedSummary = MaterialSummaryV0Builder.TryAddSummaryMetadata(
            "{invalid-json",
            "Broken metadata",
            "Multiple Choice",
            "Source",
            1,
            3,
            "Standard",
            new[] { new MaterialPart { PartKind = "StudentPage", Content = "1. Frage?\nA) A\nB) B\nC) C" } },
            DateTime.UtcNow);
        Require(!failedSummary.Created && string.Equals(failedSummary.MetadataJson, "{invalid-json", StringComparison.Ordinal), "MaterialSummary v0 failure must be non-blocking and preserve existing metadata.");

        // The older "multiple-choice-v0" skeleton must also produce sectioned output without the
        // JSON footer, and its prompt must not contain the plain-text skeleton id.
        AiTaskRequest classicMultipleChoice = BuildMaterialSkeletonRequest("multiple-choice-v0", "Multiple Choice", "German", 2, 3);
        string classicPrompt = new AiPromptBuilder().BuildPrompt(classicMultipleChoice, new ContextBundle()).FullPromptPreview;
        Require(classicPrompt.Contains("# Student Page", StringComparison.Ordinal) && !classicPrompt.Contains("Return valid JSON only.", StringComparison.Ordinal), "Classic Multiple Choice must use its sectioned output contract.");
        Require(!classicPrompt.Contains("multiple-choice-test-plain-v0", StringComparison.Ordinal), "Existing Multiple Choice route must not use plain-text pilot skeleton.");

        // The true/false skeleton is built with a null option count, which the nullable fifth
        // parameter accepts. The prompt must still be sectioned plain text with a "# Solutions"
        // key.
        AiPromptBuilder tiaPromptBuilder = new AiPromptBuilder();
        string tiaSkeletonId = "true-false-not-in-text-v0";
        string tiaMaterialType = "True / False / Not in Text";
        string tiaStudentTaskLanguage = "German";
        int tiaQuestionCount = 2;
        int? tiaOptionCount = null;
        string tiaPrompt = tiaPromptBuilder.BuildPrompt(
            BuildMaterialSkeletonRequest(tiaSkeletonId, tiaMaterialType, tiaStudentTaskLanguage, tiaQuestionCount, tiaOptionCount),
            new ContextBundle()).FullPromptPreview;
        Require(tiaPrompt.Contains("# Student Page", StringComparison.Ordinal) && !tiaPrompt.Contains("Return valid JSON only.", StringComparison.Ordinal), "True/False must use sectioned plain text.");
        Require(tiaPrompt.Contains("# Solutions", StringComparison.Ordinal), "True/False must expose the aligned sectioned answer key.");

        // The registry must find the "multiple-choice-test" card, point it at the sectioned
        // skeleton id, and route it through the "multiple-choice" live wizard. These are the same
        // ids the routing keys on the baseline request use.
        MaterialsStudioWizardRegistry materialsStudioRegistry = new MaterialsStudioWizardRegistry();
        MaterialsStudioWizardDefinition? multipleChoiceTestDefinition = materialsStudioRegistry.FindById("multiple-choice-test");
        Require(multipleChoiceTestDefinition != null, "Materials Studio must register Multiple-Choice Test card.");
        Require(string.Equals(multipleChoiceTestDefinition!.IntendedSkeletonId, "multiple-choice-test-plain-v0", StringComparison.Ordinal), "Multiple-Choice Test card must use canonical sectioned skeleton ID.");
        Require(string.Equals(multipleChoiceTestDefinition.LiveWizardId, "multiple-choice", StringComparison.Ordinal), "Multiple-Choice Test card must route through existing Multiple Choice live wizard.");

        // Only one summary line is added, after the last check; individual checks add nothing to
        // results.
        results.Add("Case K: Multiple-Choice Test sectioned plain-text prompt, parser, guardrail, repair, registry, and unchanged routes pass.");
    }
}
