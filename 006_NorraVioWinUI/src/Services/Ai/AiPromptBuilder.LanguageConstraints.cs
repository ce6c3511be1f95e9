/*
 * Builds the level, language, instruction-style and repair sections of an AI prompt by appending
 * lines to a shared StringBuilder, and estimates how large the finished prompt is. Small
 * predicates over the AiTaskRequest fields and its string parameters decide which sections apply
 * and whether the lean or full wording is used. Language names come from
 * RequireFinalLanguageContract, so one resolved contract feeds every language-related section.
 * AppendInstructionStyleContract also writes marker values back into request.Parameters, so
 * building the prompt changes the request. The token helpers count four characters as one token
 * over whole prompts or over sections found by marker text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiPromptBuilder
{
    /// <summary>
    /// True only for a worksheet draft at Lean verbosity; any other task kind at Lean verbosity
    /// does not count here.
    /// </summary>
    private static bool IsLeanWorksheetPrompt(AiTaskRequest request)
    {
        return request.TaskKind == AiTaskKind.WorksheetDraft &&
               request.PromptVerbosity == AiPromptVerbosity.Lean;
    }

    /// <summary>
    /// Lean verbosity with either CreateMaterial or CreateText; a worksheet draft never matches, so
    /// this and the worksheet check never both return true.
    /// </summary>
    private static bool IsLeanMaterialPrompt(AiTaskRequest request)
    {
        return request.PromptVerbosity == AiPromptVerbosity.Lean &&
               (request.TaskKind == AiTaskKind.CreateMaterial ||
                request.TaskKind == AiTaskKind.CreateText);
    }

    /// <summary>
    /// Any one non-blank constraint text is enough. IsEarlyNarrowGrammarTask comes last and runs
    /// only when all four string checks find nothing, because || stops at the first true operand.
    /// </summary>
    private static bool HasHardConstraints(AiTaskRequest request)
    {
        return !string.IsNullOrWhiteSpace(request.MustHave) ||
               !string.IsNullOrWhiteSpace(request.MustNotHave) ||
               !string.IsNullOrWhiteSpace(GetParameter(request, "ForbiddenContent")) ||
               !string.IsNullOrWhiteSpace(GetParameter(request, "MustNotInclude")) ||
               IsEarlyNarrowGrammarTask(request);
    }

    /// <summary>
    /// Unlike the local hasLevelInfo in AppendLevelAndLanguageConstraints, this also counts
    /// InstructionLanguage. A request that sets only an instruction language therefore passes here,
    /// yet still gets the limited-level warning in the full constraint block.
    /// </summary>
    private static bool HasLevelOrLanguageInfo(AiTaskRequest request)
    {
        return !string.IsNullOrWhiteSpace(request.GradeLevel) ||
               !string.IsNullOrWhiteSpace(request.PerformanceLevel) ||
               !string.IsNullOrWhiteSpace(request.ApproximateAgeRange) ||
               !string.IsNullOrWhiteSpace(request.DifficultyLevel) ||
               !string.IsNullOrWhiteSpace(request.TargetGroup) ||
               !string.IsNullOrWhiteSpace(request.InstructionLanguage) ||
               !string.IsNullOrWhiteSpace(GetParameter(request, "LearningYear")) ||
               !string.IsNullOrWhiteSpace(request.SchoolYear);
    }

    private static bool HasRequestedActivityIntents(AiTaskRequest request)
    {
        return !string.IsNullOrWhiteSpace(GetParameter(request, "RequestedActivityIntents"));
    }

    /// <summary>
    /// The value is trimmed before its length is measured, and an over-long result is cut so the
    /// text plus "..." is exactly maxLength long. Example: "  abcdefgh  " with maxLength 6 trims to
    /// "abcdefgh" (8 chars) and returns "abc...". With maxLength below 3 the slice length is held
    /// at 0 and the result is "...", which is longer than maxLength. The value must not be null,
    /// since Trim is called on it.
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        var trimmed = value.Trim();
        if (trimmed.Length <= maxLength)
        {
            return trimmed;
        }

        return trimmed[..Math.Max(0, maxLength - 3)] + "...";
    }

    // Adds level-appropriate language constraints and warns when target level information is limited.
    private static void AppendLevelAndLanguageConstraints(StringBuilder builder, AiTaskRequest request, ContextBundle? contextBundle = null)
    {
        // Context counts as usable only when a bundle was passed and HasUsableContext accepts it;
        // a null bundle is evaluated as having no usable context.
        var levelPolicy = GenerationLevelPolicy.Evaluate(request, contextBundle != null && HasUsableContext(contextBundle));
        // The same fields as HasLevelOrLanguageInfo except InstructionLanguage, because the
        // language of classroom instructions says nothing about the learners' level and should not
        // suppress the warning.
        var hasLevelInfo = !string.IsNullOrWhiteSpace(request.GradeLevel) ||
                           !string.IsNullOrWhiteSpace(request.PerformanceLevel) ||
                           !string.IsNullOrWhiteSpace(request.ApproximateAgeRange) ||
                           !string.IsNullOrWhiteSpace(request.DifficultyLevel) ||
                           !string.IsNullOrWhiteSpace(request.TargetGroup) ||
                           !string.IsNullOrWhiteSpace(GetParameter(request, "LearningYear")) ||
                           !string.IsNullOrWhiteSpace(request.SchoolYear);

        // The blank line keeps this heading apart from whatever section was appended before it.
        builder.AppendLine();
        builder.AppendLine("Level and language constraints:");
        builder.AppendLine("- Use age-appropriate language.");
        builder.AppendLine("- Respect grade level, performance level, difficulty, and learning year when available.");
        builder.AppendLine("- Avoid language structures, vocabulary, and cognitive demands beyond the target level unless explicitly requested.");
        builder.AppendLine("- Keep task instructions short and clear.");
        builder.AppendLine("- Use context vocabulary where appropriate.");
        builder.AppendLine("- If the task is for early language learning, avoid unnecessarily complex syntax and vocabulary.");
        // The note separating instruction language from item language is written only when an
        // instruction language was chosen.
        if (!string.IsNullOrWhiteSpace(request.InstructionLanguage))
        {
            builder.AppendLine("- InstructionLanguage applies only to short classroom instructions; do not let it override the actual exercise item language.");
        }
        // Policy-specific lines are placed after the general bullets and before the warning, so
        // the warning stays the last line of the block.
        AppendGenerationLevelPolicy(builder, levelPolicy, request);
        if (!hasLevelInfo)
        {
            builder.AppendLine("- Warning: target level information is limited; use conservative, broadly accessible language and mention the limitation in warnings.");
        }
    }

    /// <summary>
    /// Lean variant: writes nothing at all when the request carries no level or language
    /// information, whereas the full variant always writes its heading and then warns.
    /// </summary>
    private static void AppendLevelAndLanguageConstraintsLean(StringBuilder builder, AiTaskRequest request, ContextBundle? contextBundle = null)
    {
        if (!HasLevelOrLanguageInfo(request))
        {
            return;
        }

        // Evaluated only after the early return, so requests without level data skip the policy
        // evaluation entirely.
        var levelPolicy = GenerationLevelPolicy.Evaluate(request, contextBundle != null && HasUsableContext(contextBundle));
        builder.AppendLine();
        builder.AppendLine("Level/language policy:");
        builder.AppendLine("- Keep language age-appropriate and no harder than the stated level.");
        if (!string.IsNullOrWhiteSpace(request.InstructionLanguage))
        {
            builder.AppendLine("- InstructionLanguage applies only to short classroom instructions; actual exercise items follow StudentTaskLanguage.");
        }
        // Each of the two policy flags adds at most one line; when neither is set the block holds
        // only the heading, the age line and the optional instruction-language line.
        if (levelPolicy.IsEarlyForeignLanguageLearner)
        {
            builder.AppendLine("- Early language learner: use controlled vocabulary, short instructions, and the requested grammar only.");
        }
        if (levelPolicy.ExplicitTargetLanguageOnlyOverride)
        {
            builder.AppendLine("- Teacher requested target-language-only output; keep it level-appropriate.");
        }
    }

    // Material prompts need the policy without the full worksheet-specific level block.
    private static void AppendLevelAndLanguageConstraintsLeanForMaterial(StringBuilder builder, AiTaskRequest request, ContextBundle? contextBundle = null)
    {
        // Evaluated before the early-return check, because an early foreign-language learner flag
        // alone is enough to enable this block even when no level fields are set.
        var levelPolicy = GenerationLevelPolicy.Evaluate(request, contextBundle != null && HasUsableContext(contextBundle));
        // Example: a request with no grade, age or language fields but a policy that marks an
        // early foreign-language learner still gets the block.
        var hasLevelOrLanguageInfo = HasLevelOrLanguageInfo(request) || levelPolicy.IsEarlyForeignLanguageLearner;
        if (!hasLevelOrLanguageInfo)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine("Level/language:");
        builder.AppendLine("- Keep wording age-appropriate, level-appropriate, and no harder than the source.");
        if (!string.IsNullOrWhiteSpace(request.InstructionLanguage))
        {
            builder.AppendLine("- Use the selected classroom instruction language only for short instructions; keep actual exercise items in StudentTaskLanguage.");
        }
        if (levelPolicy.IsEarlyForeignLanguageLearner)
        {
            builder.AppendLine("- Early foreign-language/A1: short instructions, simple sentence patterns, familiar/source vocabulary, controlled answers.");
            builder.AppendLine("- Prefer simple question forms and avoid advanced grammar unless explicitly requested.");
            // The French line is reached only inside the early-learner branch and compares
            // SubjectLanguage ignoring case, so "french" also matches.
            if (string.Equals(levelPolicy.SubjectLanguage, "French", StringComparison.OrdinalIgnoreCase))
            {
                builder.AppendLine("- French A1: use classroom-language instructions when appropriate and keep target-language task items simple.");
            }
        }
        // Listening lines do not depend on the early-learner flag; an advanced listening request
        // still gets the easier-than-reading guidance.
        if (IsListeningComprehensionRequest(request))
        {
            builder.AppendLine("- Listening comprehension: make tasks easier and more concrete than reading tasks at the same level.");
            builder.AppendLine("- Prefer recognition over production for beginner foreign-language learners; short answers should be names, times, places, one word, or simple phrases.");
        }
        // SourceContextPresent comes from the policy evaluated with the usable-context flag above,
        // so a null bundle can make this line disappear.
        if (levelPolicy.SourceContextPresent)
        {
            builder.AppendLine("- Reuse source vocabulary and do not make the task harder than the provided source.");
        }
    }

    private static void AppendLanguageAndCognitiveProficiencyContract(StringBuilder builder, AiTaskRequest request)
    {
        // Opt-in section: it is written only when the parameter equals bool.TrueString ("True")
        // ignoring case; an absent parameter or any other value, such as "yes", writes nothing.
        if (!string.Equals(GetParameter(request, "ProficiencyProfileResolved"), bool.TrueString, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine("LANGUAGE AND COGNITIVE PROFICIENCY CONTRACT:");
        AppendLineIfPresent(builder, "- Subject", request.Subject);
        // The contract is fetched once and used for both language lines. The target line falls
        // back to MaterialContentLanguage only when TargetLanguage is null, not when it is an
        // empty string.
        var finalLanguageContract = RequireFinalLanguageContract(request);
        AppendLineIfPresent(builder, "- Target/source language", finalLanguageContract.TargetLanguage ?? finalLanguageContract.MaterialContentLanguage);
        AppendLineIfPresent(builder, "- Teacher-facing language", finalLanguageContract.TeacherFacingLanguage);
        AppendLineIfPresent(builder, "- Grade / target group", FirstNonEmpty(request.GradeLevel, request.TargetGroup, request.ApproximateAgeRange));
        AppendLineIfPresent(builder, "- Performance level", request.PerformanceLevel);
        AppendLineIfPresent(builder, "- Differentiation", FirstNonEmpty(GetParameter(request, "ResolvedDifferentiationProfile"), request.DifficultyLevel));
        AppendLineIfPresent(builder, "- Resolved proficiency profile", GetParameter(request, "ResolvedProficiencyProfileLabel"));
        AppendLineIfPresent(builder, "- Student-facing language", GetParameter(request, "LanguageComplexityInstruction"));
        AppendLineIfPresent(builder, "- Sentence complexity", GetParameter(request, "SentenceComplexityInstruction"));
        AppendLineIfPresent(builder, "- Question complexity", GetParameter(request, "QuestionComplexityInstruction"));
        AppendLineIfPresent(builder, "- Answer complexity", GetParameter(request, "AnswerComplexityInstruction"));
        AppendLineIfPresent(builder, "- Cognitive demand", GetParameter(request, "CognitiveDemandInstruction"));
        AppendLineIfPresent(builder, "- Source vocabulary", GetParameter(request, "UseSourceVocabularyInstruction"));
        AppendLineIfPresent(builder, "- Teacher constraints", GetParameter(request, "TeacherConstraintInstruction"));
        // The fixed rule lines below are written whatever labelled values were present above, so
        // the section always ends with the same five rules.
        builder.AppendLine("- Must-have constraints are mandatory unless impossible; must-not-have constraints are mandatory unless unavoidable.");
        builder.AppendLine("- If a teacher constraint cannot be followed, add a warning instead of silently ignoring it.");
        builder.AppendLine("- For VerySimple/Simple profiles: prefer simple question patterns, recognition tasks, sentence completions, source vocabulary, short items, and one demand per item.");
        builder.AppendLine("- For beginner foreign-language tasks: do not use advanced literary or grammatical forms unless requested; use teacher-provided allowed forms when given.");
        builder.AppendLine("- Do not treat profile guidance as a rigid grammar whitelist or global grammar ban.");

        // The classroom reference is an optional sub-block with its own heading; its text is
        // trimmed before it is appended and nothing is written when it is blank.
        var reference = GetParameter(request, "ContextReferenceSummary");
        if (!string.IsNullOrWhiteSpace(reference))
        {
            builder.AppendLine();
            builder.AppendLine("CLASSROOM PROFICIENCY REFERENCE:");
            builder.AppendLine("- The following classroom context may describe what learners already know. Use it to keep wording and structures appropriate.");
            builder.AppendLine("- Prefer known vocabulary and structures. Do not assume advanced structures that are not present unless the teacher requests them.");
            builder.AppendLine(reference.Trim());
        }

        // Trailing blank line separates this contract from the next section whether or not the
        // reference block was added.
        builder.AppendLine();
    }

    private static void AppendInstructionStyleContract(StringBuilder builder, AiTaskRequest request)
    {
        // Any one of the three classroom settings is enough to write the whole section; when all
        // three are blank nothing is written and no markers are set.
        if (!string.IsNullOrWhiteSpace(request.InstructionLanguage) ||
            !string.IsNullOrWhiteSpace(request.AddressingMode) ||
            !string.IsNullOrWhiteSpace(request.FormalityLevel))
        {
            // The language named in the first rule comes from the resolved contract, not from
            // request.InstructionLanguage, so a request that sets only an addressing mode still
            // gets a concrete instruction language.
            var finalLanguageContract = RequireFinalLanguageContract(request);
            var instructionLanguage = finalLanguageContract.StudentInstructionLanguage;
            // The second argument is generic wording written in place of a value when the request
            // field gives none.
            var addressingMode = FirstNonEmpty(request.AddressingMode, "selected classroom addressing mode");
            var formalityLevel = FirstNonEmpty(request.FormalityLevel, "selected classroom formality");
            builder.AppendLine();
            builder.AppendLine("INSTRUCTION STYLE:");
            builder.AppendLine($"- Use {instructionLanguage} for short student-facing instructions.");
            builder.AppendLine($"- Addressing mode: {addressingMode}.");
            builder.AppendLine($"- Formality level: {formalityLevel}.");
            builder.AppendLine("- Keep singular/plural/formal address consistent in all short instructions. Do not mix singular and plural forms unless the teacher explicitly asks.");
            // French targets get imperative examples in singular and plural form; every other
            // target gets a general consistency rule instead.
            if (IsFrenchTarget(request))
            {
                builder.AppendLine("- French examples: singular informal uses Ecoute, Lis, Reponds; plural informal/formal classroom style uses Ecoutez, Lisez, Repondez.");
            }
            else
            {
                builder.AppendLine("- For non-French instructions, use consistent singular/plural/formal address according to the classroom settings.");
            }
            // These writes change the request itself. IsFrenchTarget is evaluated a second time
            // and bool.ToString stores "True" or "False", which mirrors which example branch was
            // written just above.
            request.Parameters["InstructionStyleContractIncluded"] = bool.TrueString;
            request.Parameters["InstructionStyleExamplesIncluded"] = IsFrenchTarget(request).ToString();
        }
    }

    private static void AppendLanguageContractLean(StringBuilder builder, AiTaskRequest request)
    {
        // Every language named in this section comes from the resolved contract; TargetLanguage
        // falls back to the material content language only when it is null.
        var contract = RequireFinalLanguageContract(request);
        var targetLanguage = contract.TargetLanguage ?? contract.MaterialContentLanguage;
        var studentContentLanguage = contract.MaterialContentLanguage;
        var instructionLanguage = contract.StudentInstructionLanguage;
        var teacherLanguage = contract.TeacherFacingLanguage;

        // Sectioned plain-text multiple choice gets its own rule set and returns early, so none of
        // the generic bullets, task-type lines or wrong-language repair lines below reach that
        // prompt.
        if (IsSectionedPlainTextMultipleChoiceRequest(request))
        {
            builder.AppendLine("LANGUAGE CONTRACT:");
            builder.AppendLine(contract.ToDiagnosticText());
            builder.AppendLine("LANGUAGE SETTINGS");
            builder.AppendLine($"Your language: {teacherLanguage}.");
            builder.AppendLine($"Student instruction language: {instructionLanguage}.");
            builder.AppendLine($"Target language: {targetLanguage}.");
            builder.AppendLine();
            builder.AppendLine("MULTIPLE-CHOICE LANGUAGE RULES");
            builder.AppendLine("- # Student Page instruction line uses Student instruction language.");
            builder.AppendLine("- Numbered question stems use Student instruction language for analytical tasks.");
            builder.AppendLine("- For immersive modern foreign-language practice, question stems should also use the Target language when Student instruction language and Target language are the same.");
            builder.AppendLine("- Answer options use Target language.");
            builder.AppendLine("- Sentence frames and examples use Target language.");
            builder.AppendLine("- # Solutions uses answer letters and, when answer text is included, Target language.");
            builder.AppendLine("- # Didactic Remarks and real # Warnings use Your language.");
            builder.AppendLine("- Do not mix Your language into # Student Page unless explicitly requested.");
            // When instruction and target language match, one extra line requires the whole
            // student page in the target language; otherwise the block ends with the general
            // rules.
            if (SameLanguage(instructionLanguage, targetLanguage))
            {
                builder.AppendLine($"Because Student instruction language and Target language are both {targetLanguage}, the complete # Student Page must be in {targetLanguage} except for technical section headings.");
            }
            return;
        }

        // Both flags are computed once because each is read in more than one place below.
        var wrongLanguageRepair = IsWrongLanguageRepair(request);
        var foreignLanguageExercise = IsForeignLanguageExerciseRequest(request);

        builder.AppendLine("LANGUAGE CONTRACT:");
        // The contract's diagnostic text comes right after the heading in both branches, so the
        // model sees the resolved languages before the rules that refer to them.
        builder.AppendLine(contract.ToDiagnosticText());
        builder.AppendLine($"- Target language: {targetLanguage}.");
        builder.AppendLine($"- StudentTaskLanguage: {studentContentLanguage} for actual exercise items.");
        builder.AppendLine($"- InstructionLanguage: {instructionLanguage} for short classroom instructions only.");
        builder.AppendLine($"- TeacherLanguage: {teacherLanguage} for didacticRemarks and teacherNotes.");
        builder.AppendLine($"- Student task content MUST be in {studentContentLanguage}: questions, stems, options, statements, matching items, sequencing events, gap-fill sentences, note-taking fields, and short-answer prompts.");
        // The stricter sentence-level rules apply only to foreign-language exercises; other
        // subjects get just the general task-content rule further down.
        if (foreignLanguageExercise)
        {
            builder.AppendLine($"- Every complete sentence in studentPage must be written fully in {studentContentLanguage}.");
            builder.AppendLine("- Do not mix teacher-facing language, translations, or support-language notes into studentPage sentences unless the teacher explicitly requested a bilingual, translation, or mediation task.");
            builder.AppendLine("- Do not copy words from grammar explanations, vocabulary translations, or teacher notes into studentPage unless they belong in the resolved student-facing exercise language.");
            builder.AppendLine($"- {teacherLanguage} may appear only in didacticRemarks, teacher notes, or solution labels.");
            // The early-learner line is nested, so it is written only for foreign-language
            // exercises that also count as early-learner requests.
            if (IsEarlyForeignLanguageLearnerRequest(request))
            {
                builder.AppendLine($"- Use simple {studentContentLanguage} sentences from source vocabulary. Keep them short, but do not switch to {teacherLanguage} inside the sentence.");
            }
        }
        builder.AppendLine("- Do not write student task content in a teacher-facing or support language unless the teacher explicitly requested that language for the task content.");
        builder.AppendLine("- Classroom-language explanations are allowed only for short instructions if the policy requires them.");
        builder.AppendLine($"- Solutions may include {instructionLanguage} labels, but answer content should remain {targetLanguage} where appropriate.");
        builder.AppendLine($"- Didactic remarks use {teacherLanguage}.");
        // The gap-fill language rule applies to every fill-in-the-gap request, and the two
        // complete-sentence rules are added only when it is also a foreign-language exercise.
        if (IsFillInTheGapRequest(request))
        {
            builder.AppendLine($"- Fill-in-the-gap sentence content and blanks must be in {targetLanguage}. Do not translate the exercise into {teacherLanguage} or English.");
            if (foreignLanguageExercise)
            {
                builder.AppendLine($"- Each gap-fill sentence must be a complete {targetLanguage} sentence except for the blank.");
                builder.AppendLine("- Do not insert classroom-language words or translated vocabulary into target-language sentences.");
            }
        }
        // The null parameter is replaced by String.Empty before the task-type check is called, so
        // a missing comprehension task type just yields false there.
        if (IsQuestionsToTextRequest(request) || IsQuestionsToTextTaskType(GetParameter(request, "TextComprehensionTaskType") ?? String.Empty))
        {
            builder.AppendLine($"- Questions-to-text questions must be in {studentContentLanguage} unless explicitly requested otherwise.");
        }
        if (IsListeningComprehensionRequest(request))
        {
            builder.AppendLine($"- Mixed listening, speaker matching, sequencing, true/false, multiple-choice, and note-taking item content must be in {studentContentLanguage} unless explicitly requested otherwise.");
        }

        // A wrong-language repair repeats the target language and asks for a full rewrite in JSON
        // at the end of the block, after all other rules.
        if (wrongLanguageRepair)
        {
            builder.AppendLine($"- Target language: {targetLanguage}.");
            builder.AppendLine($"- Rewrite all student task content in simple {studentContentLanguage}.");
            builder.AppendLine("- Do not copy German or English wording from the failed output.");
            builder.AppendLine("- Return valid JSON only.");
        }
        builder.AppendLine();
    }

    /// <summary>
    /// Writes nothing on a first attempt; every part below is for repair attempts only.
    /// </summary>
    private static void AppendPreviousInvalidOutputLean(StringBuilder builder, AiTaskRequest request)
    {
        if (!request.IsRepairAttempt)
        {
            return;
        }

        // The failure summary is written whenever present, even for wrong-language or patch
        // repairs, which return before any excerpt is added.
        var failureSummary = GetParameter(request, "PreviousInvalidOutputSummary");
        if (!string.IsNullOrWhiteSpace(failureSummary))
        {
            builder.AppendLine();
            builder.AppendLine("Previous invalid output summary:");
            builder.AppendLine(failureSummary.Trim());
        }

        // Wrong-language repairs get no excerpt of the failed output, so its wrong-language
        // wording is not placed in front of the model again.
        if (IsWrongLanguageRepair(request))
        {
            return;
        }

        // Patch repair supplies the parsed JSON through AppendPatchRepairInstructionsLean, which
        // uses this same option and RepairMode test; returning here keeps the previous output from
        // appearing twice.
        if (AiRepairOptions.EnableLocalizedPatchRepair &&
            string.Equals(GetParameter(request, "RepairMode"), "PatchRepair", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The material output is preferred; the fill-in-the-gap output is used only when the
        // material parameter is null. An empty material value is kept by ?? and then ends the
        // method at the blank check.
        var previousOutput = GetParameter(request, "PreviousInvalidMaterialOutput") ??
                             GetParameter(request, "PreviousInvalidFillInTheGapOutput");
        if (string.IsNullOrWhiteSpace(previousOutput))
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine("Previous invalid output excerpt (INVALID - do not copy unless the repair instruction explicitly asks to preserve structure):");
        builder.AppendLine("\"\"\"");
        // The excerpt is capped at 1400 characters, including the "..." marker, and sits between
        // triple-quote fences.
        builder.AppendLine(Truncate(previousOutput, 1400));
        builder.AppendLine("\"\"\"");
    }

    private static void AppendPatchRepairInstructionsLean(StringBuilder builder, AiTaskRequest request)
    {
        // All three conditions must hold: a repair attempt, the option enabled, and RepairMode
        // equal to "PatchRepair" ignoring case.
        if (!request.IsRepairAttempt ||
            !AiRepairOptions.EnableLocalizedPatchRepair ||
            !string.Equals(GetParameter(request, "RepairMode"), "PatchRepair", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine("PATCH REPAIR MODE:");
        builder.AppendLine("- The current JSON is mostly valid. Preserve title, task type, item count, output parts, valid items, and solution alignment.");
        builder.AppendLine("- Modify only the targeted offending item(s), solution line(s), leaked answer line(s), wrong-language lines, or too-advanced stems listed below.");
        builder.AppendLine("- Keep all valid items unchanged.");
        builder.AppendLine("- Return the full valid JSON using the same schema.");
        AppendLineIfPresent(builder, "- Patch repair reasons", GetParameter(request, "PatchRepairReasons"));
        AppendLineIfPresent(builder, "- Patch repair target items", GetParameter(request, "PatchRepairTargetItems"));
        var parsedJson = GetParameter(request, "CurrentParsedJsonForPatchRepair");
        if (!string.IsNullOrWhiteSpace(parsedJson))
        {
            builder.AppendLine("Current parsed JSON to patch:");
            builder.AppendLine("\"\"\"");
            // The JSON to patch gets a much larger cap of 6000 characters than the invalid-output
            // excerpt, since the whole document is returned after the patch.
            builder.AppendLine(Truncate(parsedJson, 6000));
            builder.AppendLine("\"\"\"");
        }
    }

    private static bool IsWrongLanguageRepair(AiTaskRequest request)
    {
        // The two reason parameters are joined with a space; string.Join treats a null element as
        // empty, so a missing parameter adds nothing.
        var reasons = string.Join(" ", new[]
        {
            GetParameter(request, "TextComprehensionRepairReasons"),
            GetParameter(request, "FillInTheGapValidationReasons")
        });
        // Matching is a case-insensitive substring search, so a longer reason code that contains
        // one of these names also counts as a wrong-language failure.
        return reasons.Contains("WrongExerciseLanguageForListeningTask", StringComparison.OrdinalIgnoreCase) ||
               reasons.Contains("WrongExerciseLanguageForTargetSubject", StringComparison.OrdinalIgnoreCase) ||
               reasons.Contains("WrongStudentTaskLanguage", StringComparison.OrdinalIgnoreCase) ||
               reasons.Contains("WrongStudentInstructionLanguage", StringComparison.OrdinalIgnoreCase) ||
               reasons.Contains("WrongStudentQuestionStemLanguage", StringComparison.OrdinalIgnoreCase) ||
               reasons.Contains("MixedStudentFacingLanguage", StringComparison.OrdinalIgnoreCase) ||
               reasons.Contains("TeacherLanguageLeakInStudentPage", StringComparison.OrdinalIgnoreCase) ||
               reasons.Contains("MixedExerciseLanguage", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Three stages: the signals must mention a classical language, must not mention grammar or
    /// form work, and must then mention comprehension. Example: subject "Latin" with instructions
    /// asking for "Textverständnis" returns true, but adding "Grammatik" to MustHave returns false.
    /// </summary>
    private static bool IsClassicalLanguageComprehensionRepair(AiTaskRequest request)
    {
        var classicalMode = FirstNonEmpty(
            GetParameter(request, "LanguageEducationMode"),
            GetParameter(request, "LanguageEducationModeResolved"));
        // All request texts and parameters are joined into one string so a signal word found in
        // any of them counts the same.
        var signal = string.Join(" ", new[]
        {
            classicalMode,
            request.Subject,
            request.UserInstructions,
            request.LearningObjective,
            request.ItemsText,
            request.MustHave,
            GetParameter(request, "WizardId"),
            GetParameter(request, "SourceRegistryMicroWizardId"),
            GetParameter(request, "GeneratedMaterialType"),
            GetParameter(request, "MaterialType"),
            GetParameter(request, "TextComprehensionTaskType"),
            GetParameter(request, "StudentTaskLanguageShape")
        });
        if (!ContainsAnySignal(signal, new[] { "ClassicalLanguage", "Latin", "Latein", "Ancient Greek", "Altgriechisch" }))
        {
            return false;
        }

        if (ContainsAnySignal(signal, new[] { "grammar", "Grammatik", "AcI", "declension", "Deklination", "conjugation", "Konjugation", "forms", "Formen" }))
        {
            return false;
        }

        // Both umlaut and "ae" spellings are listed, so either spelling counts as a comprehension
        // signal.
        return ContainsAnySignal(signal, new[]
        {
            "comprehension", "Textverstaendnis", "Textverständnis", "interpretation",
            "Interpretation", "source understanding", "Quellenverstaendnis", "Quellenverständnis",
            "source-based", "Multiple Choice", "multiple-choice", "ClassicalLanguageTextComprehension"
        });
    }

    private static void AppendPromptFacingParameterSection(StringBuilder builder, AiTaskRequest request)
    {
        // Keys are written in this fixed order, with the parameter name itself as the label.
        foreach (var key in new[] { "Topic", "Length", "MaterialType", "GeneratedMaterialType", "WizardTitle", "WizardOutputExpectation" })
        {
            AppendLineIfPresent(builder, key, GetParameter(request, key));
        }
    }

    /// <summary>
    /// The first occurrence of each fragment is kept and later case-insensitive repeats go to
    /// skipped; blank fragments appear in neither list. Example: ["A", "a", "", "B"] returns ["A",
    /// "B"] with skipped ["a"]. Fragments are not trimmed, so " A" and "A" are both kept.
    /// </summary>
    private static IReadOnlyList<string> DeduplicatePromptFragments(IReadOnlyList<string> fragments, out IReadOnlyList<string> skipped)
    {
        var unique = new List<string>();
        var skippedFragments = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var fragment in fragments.Where(static fragment => !string.IsNullOrWhiteSpace(fragment)))
        {
            if (seen.Add(fragment))
            {
                unique.Add(fragment);
            }
            else
            {
                skippedFragments.Add(fragment);
            }
        }

        skipped = skippedFragments;
        return unique;
    }

    // Records lightweight prompt contract markers that were intentionally skipped for other task types.
    private static IReadOnlyList<string> BuildPromptFragmentsSkippedAsIrrelevant(AiTaskRequest request)
    {
        // Only listening comprehension requests record skipped markers; every other request gets
        // an empty array.
        if (!IsListeningComprehensionRequest(request))
        {
            return Array.Empty<string>();
        }

        var taskType = FirstNonEmpty(
            GetParameter(request, "TextComprehensionTaskType"),
            GetParameter(request, "ResolvedListeningTaskType"));
        var skipped = new List<string>();
        // Each marker is added when the task type does not belong to that rule family. Example:
        // "speaker matching" adds the sequencing and mixed markers but not the speaker-matching
        // marker; the note-taking marker depends on IsNoteTakingTableTaskType.
        if (!IsNoteTakingTableTaskType(taskType))
        {
            skipped.Add("ListeningNoteTakingTableRules");
        }
        if (!taskType.Contains("order", StringComparison.OrdinalIgnoreCase) &&
            !taskType.Contains("sequence", StringComparison.OrdinalIgnoreCase))
        {
            skipped.Add("ListeningSequencingRules");
        }
        if (!taskType.Contains("speaker", StringComparison.OrdinalIgnoreCase) &&
            !taskType.Contains("who says what", StringComparison.OrdinalIgnoreCase) &&
            !taskType.Contains("qui dit quoi", StringComparison.OrdinalIgnoreCase))
        {
            skipped.Add("ListeningSpeakerMatchingRules");
        }
        if (!taskType.Contains("mixed", StringComparison.OrdinalIgnoreCase) &&
            !taskType.Contains("gemischt", StringComparison.OrdinalIgnoreCase))
        {
            skipped.Add("ListeningMixedRules");
        }
        return skipped;
    }

    /// <summary>
    /// Four characters count as one token with integer division, and any non-blank text counts at
    /// least one. Example: "abc" gives 0, raised to 1; 10 characters give 2; whitespace only gives
    /// 0.
    /// </summary>
    private static int EstimateTokens(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? 0 : Math.Max(1, value.Length / 4);
    }

    /// <summary>
    /// Measures from the start marker up to the first end marker found after it, both ignoring
    /// case. No start marker gives 0; a blank or missing end marker runs the section to the end of
    /// the prompt.
    /// </summary>
    private static int EstimatePromptSectionTokens(string prompt, string startMarker, string endMarker)
    {
        var start = prompt.IndexOf(startMarker, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return 0;
        }

        var end = string.IsNullOrWhiteSpace(endMarker)
            ? -1
            : prompt.IndexOf(endMarker, start + startMarker.Length, StringComparison.OrdinalIgnoreCase);
        // Example: start at 100 and end marker at 500 count 400 characters, which is 100 tokens.
        var length = end > start ? end - start : prompt.Length - start;
        return EstimateTokens(prompt.Substring(start, length));
    }

    /// <summary>
    /// The section starts at whichever of the four source markers appears earliest in the prompt.
    /// </summary>
    private static int EstimateSourceContextTokens(string prompt)
    {
        var sourceMarkers = new[]
        {
            "Source context:",
            "Transcript/listening script context:",
            "SOURCE MATERIAL",
            "ENVIRONMENT"
        };
        var start = sourceMarkers
            .Select(marker => prompt.IndexOf(marker, StringComparison.OrdinalIgnoreCase))
            .Where(index => index >= 0)
            .DefaultIfEmpty(-1)
            .Min();
        if (start < 0)
        {
            return 0;
        }

        var nextSectionMarkers = new[] { "Rules:", "JSON schema:", "TEACHER CONSTRAINTS", "OUTPUT FORMAT", "CONTENT RULES" };
        // The end is the earliest of the next-section markers found after the start; a marker
        // placed exactly at the start is not counted. With none found, the section runs to the
        // prompt's end.
        var nextStart = nextSectionMarkers
            .Select(marker => prompt.IndexOf(marker, start + 1, StringComparison.OrdinalIgnoreCase))
            .Where(index => index > start)
            .DefaultIfEmpty(-1)
            .Min();
        var length = nextStart > start ? nextStart - start : prompt.Length - start;
        return EstimateTokens(prompt.Substring(start, length));
    }

    /// <summary>
    /// Estimates text that is kept for debugging but not sent: the source debug rows and one line
    /// per context item marked NotIncluded.
    /// </summary>
    private static int EstimateDebugOnlyTokensNotSent(AiTaskRequest request, ContextBundle contextBundle)
    {
        var builder = new StringBuilder();
        AppendLineIfPresent(builder, "TextComprehensionSourceContextDebugRows", GetParameter(request, "TextComprehensionSourceContextDebugRows"));
        foreach (var item in contextBundle.Items.Where(static item => item.InclusionDecision == ContextInclusionDecision.NotIncluded))
        {
            // One pipe-separated line per excluded item, so its id, name and reason all count
            // toward the estimate.
            builder.AppendLine($"{item.ContextItemId}|{item.DisplayName}|{item.Reason}");
        }

        return EstimateTokens(builder.ToString());
    }

    private static string BuildPromptBudgetWarning(string fullPromptPreview)
    {
        // 7000 estimated tokens is about 28000 characters; at or below that the result is an empty
        // string, so callers can test for emptiness.
        return EstimateTokens(fullPromptPreview) <= 7000
            ? string.Empty
            : "Prompt exceeds target budget; consider context compression.";
    }
}
