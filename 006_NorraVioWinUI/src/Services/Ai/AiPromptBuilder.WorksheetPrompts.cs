/*
 * Builds the prompt texts sent to the AI for three jobs: turning a worksheet into a lesson plan,
 * drafting a worksheet in a full or a lean layout, and the generation-instruction block for
 * material tasks, which branches on the task kind. Every builder is static and shares no state.
 * Each one writes labelled sections into a single StringBuilder in a fixed order, reading request
 * properties and named string parameters. Optional blocks are skipped when their parameter is
 * blank. Each prompt ends with output-format instructions, so the model always sees the schema
 * last. AppendTaskInstruction can also record which rule fragments it used into a list the caller
 * supplies.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
namespace NorraVio.WinUI.Services.Ai;
public sealed partial class AiPromptBuilder
{
    /// <summary>
    /// Builds the lesson-plan prompt in this order: the task-kind header, the teaching context and
    /// level/language constraints, the optional contract block, the fixed planning rules, the
    /// worksheet package, the context excerpts, and then the detail-level and JSON instructions.
    /// The planning rules come before the package so the model reads the package as material to
    /// interpret didactically, not as an outline to copy.
    /// </summary>
    private static string BuildWorksheetToLessonPlanPrompt(AiTaskRequest request, ContextBundle contextBundle)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Task kind: WorksheetToLessonPlan");
        builder.AppendLine();
        builder.AppendLine("Teaching context:");
        AppendLineIfPresent(builder, "Subject", request.Subject);
        AppendLineIfPresent(builder, "Grade level", request.GradeLevel);
        AppendLineIfPresent(builder, "Approximate age range", request.ApproximateAgeRange);
        AppendLineIfPresent(builder, "School year", request.SchoolYear);
        AppendLineIfPresent(builder, "Term", request.Term);
        AppendLineIfPresent(builder, "Institution type", request.InstitutionType);
        AppendLineIfPresent(builder, "Performance level", request.PerformanceLevel);
        AppendLineIfPresent(builder, "Classroom", request.ClassroomName);
        // Communication style is written among the context labels, between the classroom and the
        // sequence, so it is read as part of the teaching context.
        AppendCommunicationStyle(builder, request);
        AppendLineIfPresent(builder, "Sequence", request.SequenceTitle);
        AppendLineIfPresent(builder, "Linked lesson", request.LessonTitle);
        // Worksheet title and lesson length come from named request parameters, not from typed
        // properties, so both are passed through as the strings the caller stored.
        AppendLineIfPresent(builder, "Worksheet title", GetParameter(request, "WorksheetTitle"));
        AppendLineIfPresent(builder, "Target lesson length minutes", GetParameter(request, "LessonLengthMinutes"));
        AppendLineIfPresent(builder, "Learning objectives", request.LearningObjective);
        AppendLineIfPresent(builder, "Evaluation objectives", request.EvaluationObjectives);
        // Level and language constraints are placed after every context label and before the
        // planning rules, so they qualify the whole context block above them.
        AppendLevelAndLanguageConstraints(builder, request, contextBundle);
        AppendSoldeRendsContract(builder, request);
        builder.AppendLine();
        builder.AppendLine("Planning purpose:");
        builder.AppendLine("- Create a coherent lesson plan from this worksheet and its referenced materials.");
        builder.AppendLine("- Do not merely list worksheet sections in order.");
        builder.AppendLine("- Interpret the worksheet didactically: activation, exposure/input, guided practice, independent practice, support/scaffold, consolidation/reflection, and homework/extension where useful.");
        builder.AppendLine("- Decide what the teacher does and what students do in each phase.");
        builder.AppendLine("- Choose realistic social forms and teacher aids.");
        builder.AppendLine("- Reference material titles exactly in the phase material field whenever a worksheet material should be used.");
        // This rule pairs with the one before it: the model may only name material titles that are
        // supplied, so it cannot point at materials that do not exist.
        builder.AppendLine("- Do not invent MaterialIds or claim that missing materials exist.");
        builder.AppendLine("- If a phase has no material, describe the teacher action instead.");
        builder.AppendLine("- If context materials are included, use them only when relevant.");
        builder.AppendLine();
        builder.AppendLine("Worksheet planning package:");
        var planningPackage = GetParameter(request, "WorksheetToLessonPlanningPackage");
        // A missing or whitespace-only package is replaced with an explicit sentence. The prompt
        // therefore always says whether worksheet content was supplied, instead of leaving an
        // empty heading. A supplied package is trimmed before it is written.
        builder.AppendLine(string.IsNullOrWhiteSpace(planningPackage) ? "No worksheet package was provided." : planningPackage.Trim());
        builder.AppendLine();
        AppendContextSection(builder, contextBundle);
        builder.AppendLine();
        builder.AppendLine("Output instructions:");
        // The detail-level block is written before the JSON schema, so the schema stays the final
        // instruction in the prompt.
        AppendLessonPlanDetailLevelPromptBlock(builder, request);
        AppendLessonPlanJsonOutputInstructions(builder);
        return builder.ToString();
    }

    /// <summary>
    /// Appends an optional pre-built instruction block taken verbatim (trimmed) from a request
    /// parameter. When the parameter is null or whitespace, nothing is written, not even the
    /// leading blank line, so the prompt gets no empty gap.
    /// </summary>
    private static void AppendSoldeRendsContract(StringBuilder builder, AiTaskRequest request)
    {
        var soldeRendsBlock = GetParameter(request, "SoldeRendsPromptBlock");
        if (string.IsNullOrWhiteSpace(soldeRendsBlock))
            return;

        builder.AppendLine();
        builder.AppendLine(soldeRendsBlock.Trim());
    }

    /// <summary>
    /// Writes the "Generation instructions" section for material tasks. The task-kind switch picks
    /// the rule set. The shared lines that follow cover solutions, teacher notes and use of
    /// context. The section ends with either JSON or plain-text output rules. If fragments is not
    /// null, the ids of the rule blocks used are added to it. If it is null, every `fragments?.Add`
    /// is skipped and only the prompt text is produced. dedicatedSkeleton replaces the built-in
    /// rules for FillInTheGap and for the default kinds.
    /// </summary>
    private static void AppendTaskInstruction(
        StringBuilder builder,
        AiTaskRequest request,
        ContextBundle contextBundle,
        List<string>? fragments = null,
        MaterialOutputSkeleton? dedicatedSkeleton = null)
    {
        builder.AppendLine("Generation instructions:");
        AppendLineIfPresent(builder, "Wizard output expectation", GetParameter(request, "WizardOutputExpectation"));

        switch (request.TaskKind)
        {
            case AiTaskKind.FillInTheGap:
                // With a dedicated skeleton, the skeleton's rules replace the whole GapPlan rule
                // set below, and the branch breaks early. The three repair lines are still
                // appended here, so a retry after a failed validation gets the same repair context
                // on both paths.
                if (dedicatedSkeleton is not null)
                {
                    fragments?.Add(dedicatedSkeleton.FragmentId);
                    AppendDedicatedOutputSkeletonRules(builder, request, contextBundle, dedicatedSkeleton);
                    AppendLineIfPresent(builder, "Targeted repair instruction", GetParameter(request, "FillInTheGapRepairInstruction"));
                    AppendLineIfPresent(builder, "Validation reasons to repair", GetParameter(request, "FillInTheGapValidationReasons"));
                    AppendOriginalPart(builder, "Previous invalid Fill-in-the-Gap JSON output", GetParameter(request, "PreviousInvalidFillInTheGapOutput"));
                    break;
                }

                fragments?.Add("FillInTheGapRules");
                // Math.Max keeps the stated count at least 1. For example, a RequestedItemCount of
                // 0 or -3 prints "with 1 planned gaps/items", while 8 prints 8.
                builder.AppendLine($"Create a machine-readable GapPlan for a fill-in-the-gap exercise with {Math.Max(1, request.RequestedItemCount)} planned gaps/items.");
                builder.AppendLine("Return the GapPlan JSON only. The application will validate the plan and render studentPage and solution mechanically.");
                builder.AppendLine("Use the provided items as target words or forms where appropriate.");
                AppendGapFillPlanAndRenderContract(builder, request, contextBundle);
                builder.AppendLine("For blanks, use plain underscores such as _____. Do not escape underscores.");
                builder.AppendLine("Do not create studentPage or solution fields. Create items[].sentenceFrameWithBlank and items[].answerForm instead.");
                builder.AppendLine("Each planned item must contain one visible blank and enough sentence/question context for the student to solve it.");
                AppendStudentTaskLanguageSubtypeRule(builder, request, "Fill-in-the-gap sentence content and blanks");
                builder.AppendLine("Do not embed answers inside the blanks.");
                builder.AppendLine("Do not provide only a vocabulary list as the exercise.");
                builder.AppendLine("Vocabulary should contain teacher/source-provided target wording, key words, or concise target vocabulary.");
                builder.AppendLine("Warnings should contain only real warnings, not generic reminders.");
                builder.AppendLine("Give students enough sentence or text context to complete each blank.");
                // The "exactly N" rule is written only for a positive count. With 0, the prompt
                // asks for 1 item above but sets no exact-count rule. With 8, both lines say 8.
                if (request.RequestedItemCount > 0)
                    builder.AppendLine($"items must contain exactly {request.RequestedItemCount} planned items unless constraints make that unsafe; if fewer valid items are produced, add a real warning.");
                builder.AppendLine("If the task has a narrow teacher-provided target, use answer targets that match the teacher wording, Focus items, must-haves, and selected source context.");
                builder.AppendLine("Do not infer hidden subject-specific exclusions; only must-not-haves and explicit teacher instructions forbid answer/content targets.");
                // The source-anchoring rules, including the rough 75% target, are added only when
                // usable context exists, so a prompt without context does not ask the model to
                // quote a source it lacks.
                if (HasUsableContext(contextBundle))
                {
                    builder.AppendLine("When source text is available and relevant, base most gap sentences on source vocabulary, characters, situations, or phrases.");
                    builder.AppendLine("If an item count is provided, aim for at least about 75% source-anchored items unless the source is insufficient.");
                    builder.AppendLine("Use source notes only when they are explicit teacher/context support for the requested target.");
                    builder.AppendLine("Do not force source phrasing when it would create poor answer-to-blank fit, ambiguous clues, answer leakage, or violations of explicit teacher/context constraints.");
                }
                // The repair instruction, validation reasons and the previous invalid output come
                // last in this branch, so the model sees its earlier JSON after all the rules it
                // is to repair against.
                AppendLineIfPresent(builder, "Targeted repair instruction", GetParameter(request, "FillInTheGapRepairInstruction"));
                AppendLineIfPresent(builder, "Validation reasons to repair", GetParameter(request, "FillInTheGapValidationReasons"));
                AppendOriginalPart(builder, "Previous invalid Fill-in-the-Gap JSON output", GetParameter(request, "PreviousInvalidFillInTheGapOutput"));
                break;
            case AiTaskKind.CreateText:
                fragments?.Add("CreateTextRules");
                builder.AppendLine("Create a classroom-ready teaching text for the selected subject and target group.");
                break;
            case AiTaskKind.WorksheetDraft:
                fragments?.Add("WorksheetDraftRules");
                builder.AppendLine("Create an editable worksheet draft with clear sections.");
                break;
            case AiTaskKind.WorksheetSolution:
                fragments?.Add("WorksheetSolutionRules");
                // The solution task tells the model to solve the supplied worksheet only. This
                // kind is also kept out of the generic-fallback sentence further down.
                builder.AppendLine("Create only a teacher solution key for the complete worksheet in the teacher instructions. Preserve task order and numbering. Solve each supplied task; do not create new student tasks or a new worksheet.");
                break;
            // The default branch checks three cases in order: a dedicated skeleton first, then a
            // text-comprehension request, and otherwise the material-type rules followed by a
            // generic draft sentence. Only the first two record a fragment id here; the third
            // passes fragments to AppendMaterialTypeSpecificRules.
            default:
                if (dedicatedSkeleton is not null)
                {
                    fragments?.Add(dedicatedSkeleton.FragmentId);
                    AppendDedicatedOutputSkeletonRules(builder, request, contextBundle, dedicatedSkeleton);
                }
                else if (IsTextComprehensionRequest(request))
                {
                    fragments?.Add("TextComprehensionRules");
                    // The text-comprehension rules get the fragments list too, so they can record
                    // any sub-fragments they add.
                    AppendTextComprehensionRules(builder, request, contextBundle, fragments);
                }
                else
                {
                    AppendMaterialTypeSpecificRules(builder, request, fragments);
                    builder.AppendLine("Create a material draft for the selected teaching context.");
                }
                break;
        }

        // The answer-option rule, the solution line and the teacher-notes line are shared by every
        // task kind and come after the kind-specific rules.
        AppendLineIfPresent(builder, "Answer option rule", GetParameter(request, "AnswerOptionRule"));
        if (AiOutputPartOptions.FromRequest(request).IncludeSolutions)
            builder.AppendLine("Add a clearly labelled solution section.");
        var requestedParts = AiOutputPartOptions.FromRequest(request);
        // One combined line covers both teacher notes and didactic remarks. The model is told to
        // add only the parts that were requested.
        if (requestedParts.IncludeTeacherNotes || requestedParts.IncludeDidacticRemarks)
            builder.AppendLine("Add concise didactic remarks and/or teacher notes only for the requested teacher-facing parts.");
        // Text-comprehension requests judge source availability by the
        // TextComprehensionUsableSourceContextCount parameter, with null counted as 0. Other
        // requests use HasUsableContext on the bundle. For example, a text-comprehension request
        // whose count parameter is missing gives 0, fails this test, and falls to the no-source
        // warning below even if the bundle has excerpts.
        if (IsTextComprehensionRequest(request) ? (GetIntParameter(request, "TextComprehensionUsableSourceContextCount") ?? 0) > 0 : HasUsableContext(contextBundle))
        {
            builder.AppendLine("When context excerpts are available and relevant, base the task content on them.");
            builder.AppendLine("Do not ignore extracted context unless it is irrelevant to the requested task.");
            builder.AppendLine("Preserve key names, concepts, vocabulary, and situations from used context accurately.");
            builder.AppendLine("Do not make the generated task linguistically harder than the source context.");
            builder.AppendLine("Reuse source vocabulary where appropriate and do not invent a more advanced source text, dialogue, or situation.");
        }
        else if (IsTextComprehensionRequest(request))
        {
            // For text comprehension without a usable source, the exact warning text from
            // BuildNoSourceWarning is embedded, so the model copies that sentence into warnings
            // instead of writing its own.
            builder.AppendLine($"If no usable source text is available, do not invent a text or pretend one was read. Put this warning in warnings: {BuildNoSourceWarning(request)}");
        }
        else if (request.TaskKind != AiTaskKind.WorksheetSolution)
        {
            // Solution keys are excluded because they must solve the supplied worksheet rather
            // than fall back to generic content.
            builder.AppendLine("If context is insufficient, state this in warnings and create a generic fallback.");
        }
        // Only CreateText, WorksheetDraft, WorksheetSolution and FillInTheGap get the material
        // JSON instructions. Every kind reaching the default branch is asked for plain text with
        // headings.
        if (IsMaterialStructuredOutputTask(request.TaskKind))
            AppendMaterialJsonOutputInstructions(builder, request, fragments);
        else
            builder.AppendLine("Return editable plain text with clear section headings.");

        builder.AppendLine();
    }

    /// <summary>
    /// Full worksheet-draft prompt: the complete teaching context, the worksheet settings and
    /// mode/constraint blocks, the material excerpts, the context section and the worksheet JSON
    /// schema. The lean variant below carries fewer context labels and far more selection rules.
    /// </summary>
    private static string BuildWorksheetDraftPrompt(AiTaskRequest request, ContextBundle contextBundle)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Task kind: WorksheetDraft");
        builder.AppendLine();
        builder.AppendLine("Teaching context:");
        AppendLineIfPresent(builder, "Subject", request.Subject);
        AppendLineIfPresent(builder, "Grade level", request.GradeLevel);
        AppendLineIfPresent(builder, "Approximate age range", request.ApproximateAgeRange);
        AppendLineIfPresent(builder, "School year", request.SchoolYear);
        AppendLineIfPresent(builder, "Term", request.Term);
        AppendLineIfPresent(builder, "Institution type", request.InstitutionType);
        AppendLineIfPresent(builder, "Performance level", request.PerformanceLevel);
        AppendLineIfPresent(builder, "Classroom", request.ClassroomName);
        AppendCommunicationStyle(builder, request);
        AppendLineIfPresent(builder, "Sequence", request.SequenceTitle);
        AppendLineIfPresent(builder, "Lesson", request.LessonTitle);
        AppendLineIfPresent(builder, "Learning objectives", request.LearningObjective);
        AppendLineIfPresent(builder, "Evaluation objectives", request.EvaluationObjectives);
        AppendLevelAndLanguageConstraints(builder, request, contextBundle);
        builder.AppendLine();
        builder.AppendLine("Worksheet settings:");
        // The `??` falls back to OutputFormat only when the parameter is null. An empty but
        // present WorksheetType string is passed on as it is.
        AppendLineIfPresent(builder, "Worksheet type", GetParameter(request, "WorksheetType") ?? request.OutputFormat);
        AppendLineIfPresent(builder, "Title", GetParameter(request, "WorksheetTitle"));
        AppendLineIfPresent(builder, "Length in minutes", GetParameter(request, "LengthMinutes"));
        // Section-count control always writes the points rule, and adds the exact-count
        // requirement only when a count parameter is present.
        AppendWorksheetSectionCountControl(builder, request);
        // The two include flags are written as explicit yes/no lines, so "no" is stated rather
        // than left out.
        builder.AppendLine($"Include solutions: {(request.IncludeSolutions ? "yes" : "no")}");
        builder.AppendLine($"Include teacher notes: {(request.IncludeTeacherNotes ? "yes" : "no")}");
        AppendLineIfPresent(builder, "Teacher instructions", request.UserInstructions);
        AppendLineIfPresent(builder, "Section preference", GetParameter(request, "SectionPreference"));
        // The operation mode comes before the hard constraints, so the model knows whether it is
        // replacing, appending or editing before reading the limits.
        AppendWorksheetOperationModeSection(builder, request);
        AppendHardConstraintSection(builder, request);
        builder.AppendLine();
        builder.AppendLine("Available materials:");
        // Blank or missing material text is replaced by a sentence saying no excerpts exist. The
        // `!` is covered by the whitespace check in the condition.
        builder.AppendLine(string.IsNullOrWhiteSpace(GetParameter(request, "AvailableMaterials"))
            ? "- No material excerpts are available for this worksheet."
            : GetParameter(request, "AvailableMaterials")!.Trim());
        builder.AppendLine();
        AppendContextSection(builder, contextBundle);
        builder.AppendLine();
        builder.AppendLine("Output instructions:");
        AppendWorksheetJsonOutputInstructions(builder);
        return builder.ToString();
    }

    /// <summary>
    /// Lean worksheet-assembly prompt. It selects existing material candidates by MaterialId
    /// instead of pasting their text. The rules fix the section count, the activity-type matching,
    /// how exercise, analysis and support kinds are treated, slicing and repetition limits, and
    /// whether custom sections may be created. The section ends with the lean JSON schema.
    /// </summary>
    private static string BuildWorksheetDraftPromptLean(AiTaskRequest request, ContextBundle contextBundle)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Task: WorksheetDraft / WorksheetAssembly");
        builder.AppendLine();
        builder.AppendLine("Worksheet settings:");
        AppendLineIfPresent(builder, "Worksheet type", GetParameter(request, "WorksheetType") ?? request.OutputFormat);
        AppendLineIfPresent(builder, "Title", GetParameter(request, "WorksheetTitle"));
        AppendLineIfPresent(builder, "Length minutes", GetParameter(request, "LengthMinutes"));
        AppendWorksheetSectionCountControl(builder, request);
        AppendLineIfPresent(builder, "Subject", request.Subject);
        // FirstNonEmpty picks one label for the target group from TargetGroup, GradeLevel and
        // ApproximateAgeRange, tried in that order, instead of writing all three.
        AppendLineIfPresent(builder, "Target group", FirstNonEmpty(request.TargetGroup, request.GradeLevel, request.ApproximateAgeRange));
        AppendLineIfPresent(builder, "Performance level", request.PerformanceLevel);
        AppendCommunicationStyle(builder, request);
        AppendLineIfPresent(builder, "Learning objectives", request.LearningObjective);
        AppendLineIfPresent(builder, "Evaluation objectives", request.EvaluationObjectives);
        AppendLineIfPresent(builder, "Teacher instructions", request.UserInstructions);
        builder.AppendLine($"Include solutions: {(request.IncludeSolutions ? "yes" : "no")}");
        builder.AppendLine($"Include teacher notes: {(request.IncludeTeacherNotes ? "yes" : "no")}");
        AppendWorksheetOperationModeSection(builder, request);
        AppendHardConstraintSection(builder, request);
        AppendLevelAndLanguageConstraintsLean(builder, request, contextBundle);
        builder.AppendLine();
        builder.AppendLine("Material candidates:");
        // The compact candidate list is preferred. AvailableMaterials is used only when the
        // compact parameter is null. A compact value that is present but whitespace does not fall
        // back, and it produces the no-candidates sentence below.
        var candidates = GetParameter(request, "WorksheetMaterialCandidatesCompact") ?? GetParameter(request, "AvailableMaterials");
        builder.AppendLine(string.IsNullOrWhiteSpace(candidates)
            ? "- No material candidates are available. Create a small new section and add a warning."
            : candidates.Trim());
        // The requested activity types and the suggestions are written right after the candidates,
        // so the model reads them against the list it has to choose from.
        AppendWorksheetActivityIntentMapping(builder, request);
        AppendWorksheetLeanContextSection(builder, contextBundle);
        builder.AppendLine();
        builder.AppendLine("Rules:");
        builder.AppendLine("- Create a worksheet from the listed material candidates when they fit.");
        // The same count is already printed under the settings by
        // AppendWorksheetSectionCountControl. Here it is repeated as a rule with instructions for
        // shortfalls. The value is inserted as the raw string and is not parsed.
        var sectionCount = GetParameter(request, "RequestedWorksheetSectionCount");
        if (!string.IsNullOrWhiteSpace(sectionCount))
        {
            builder.AppendLine($"- Create exactly {sectionCount} worksheet sections. Do not silently produce fewer or more sections.");
            builder.AppendLine("- If available materials do not cover every requested section and custom generation is allowed, create compact custom sections for the missing worksheet-level sections.");
            builder.AppendLine("- If it is impossible to reach the requested section count, return the closest safe result and add a warning explaining the mismatch.");
        }
        builder.AppendLine("- The candidate list may include all available materials, but you must not include all of them automatically. Select only materials needed for the requested worksheet or section.");
        // Only a case-insensitive "True" enables broad inclusion. "true" and "TRUE" match, but
        // "1", "yes" or a missing parameter leave the select-only rule in force by itself.
        if (string.Equals(GetParameter(request, "ExplicitTeacherRequestedAllMaterials"), bool.TrueString, StringComparison.OrdinalIgnoreCase))
            builder.AppendLine("- The teacher explicitly requested all available materials, so broad inclusion is appropriate if grouped sensibly.");
        builder.AppendLine("- Material candidates include detected Kind, Use, StudentTask, SupportMaterial, TeacherSupportOnly, Items, SlicingSupported, and DescriptorWarnings fields. Use those fields when choosing sections.");
        builder.AppendLine("- When the teacher requests specific activity types, match each requested activity to suitable materials and do not omit a requested type if a matching material exists.");
        // The examples of mapping an activity type to a kind are added only when activity intents
        // were requested, which keeps the prompt shorter otherwise.
        if (HasRequestedActivityIntents(request))
        {
            builder.AppendLine("- Examples: source profile -> SourceProfile; timeline -> Timeline; comparison table -> ComparisonTable; graduated hints -> GraduatedHints; three differentiated versions -> ThreeLevelVersion; ready exercise section -> generated exercise material.");
            builder.AppendLine("- If multiple activity types are requested, try to create one section for each requested type when suitable material exists.");
            builder.AppendLine("- Do not silently omit a requested activity type; if one cannot be supported by available materials, add a short warning explaining what is missing.");
        }
        builder.AppendLine("- Treat exercise kinds (GapFill, MultipleChoice, Matching, TrueFalse, ShortAnswer, OpenQuestions, WhoSaysWhat, Sequencing, NoteTakingTable) as normal worksheet exercises.");
        builder.AppendLine("- Treat analysis kinds (SourceProfile, CauseEffectChain, ThesisEvidenceExplanation, ComparisonTable, Timeline in ordering/task mode) as task or analysis sections.");
        builder.AppendLine("- Treat support/reference kinds (Explanation, NotebookEntry, BoardPlan, ready Timeline, GraduatedHints, ThreeLevelVersion) as introduction, reference, help, scaffold, differentiation, or teacher-support sections. Do not convert them into ordinary exercises unless the teacher explicitly asks.");
        builder.AppendLine("- If an Explanation or NotebookEntry is requested as intro/reference, place it before exercise sections.");
        builder.AppendLine("- If GraduatedHints is requested, include it as a Help / Hints scaffold section, not a main exercise.");
        builder.AppendLine("- If ThreeLevelVersion is requested, preserve the levels as differentiated alternatives instead of flattening them into one task.");
        builder.AppendLine("- If BoardPlan is included, use it only as board/reference/teacher support unless the teacher explicitly asks students to copy or use it.");
        builder.AppendLine("- Use materialReference for existing materials and put the exact MaterialId there.");
        builder.AppendLine("- Do not invent MaterialIds.");
        builder.AppendLine("- Do not copy full solutions into worksheet sections; the app links solutions later when HasSolution is true.");
        // The detected item limit is written as a label/value line among the bullet rules, just
        // before the slicing rule that tells the model how to honour it.
        AppendLineIfPresent(builder, "Requested item limit", GetParameter(request, "WorksheetRequestedItemLimitDetected"));
        builder.AppendLine("- When referencing only part of a material, set materialItemLimit or materialItemSelection only when SlicingSupported is true or the item structure is clear. If slicing is requested but item detection is uncertain, add a warning.");
        builder.AppendLine("- Do not copy full material text into section content when referencing an existing MaterialId; the app resolves selected student items and matching solutions.");
        builder.AppendLine("- Use section content only for new teacher-created content or short bridging instructions.");
        builder.AppendLine("- Do not add extra sections beyond the requested worksheet parts unless the teacher explicitly asks for enrichment or a complete worksheet design.");
        builder.AppendLine("- If matching requested materials exist, prefer exact existing materials and do not add unrelated text analysis, open-question, source-text, or creative enrichment sections.");
        builder.AppendLine("- Do not include full source text as a worksheet section unless the teacher requests a source/reading text.");
        // The source-grounding contract is placed after the content-selection rules and before the
        // custom-generation rule.
        AppendWorksheetSourceGroundingContract(builder, request);
        // Custom sections are allowed only on a case-insensitive "True". Any other value,
        // including a missing one, tells the model to warn rather than invent a replacement
        // section.
        if (string.Equals(GetParameter(request, "WorksheetCustomGenerationAllowed"), bool.TrueString, StringComparison.OrdinalIgnoreCase))
            builder.AppendLine("- If a requested material type is missing, you may create a small custom worksheet section. Mark it honestly in warnings; do not pretend it came from a material and leave materialReference empty.");
        else
            builder.AppendLine("- If a requested material type is missing, do not invent a replacement section. Add a warning instead.");
        builder.AppendLine("- Avoid testing the same answer, verb form, vocabulary item, exact sentence, or overlapping material items twice unless the teacher explicitly asks for repetition; for tests/exams prefer coverage over repetition.");
        builder.AppendLine("- For language or grammar tasks, avoid repeating the same conjugated form as the expected answer in multiple items; prefer varied persons/forms where level-appropriate.");
        builder.AppendLine("- Do not force all content onto one page. If needed, the worksheet may span multiple pages.");
        builder.AppendLine("- Prioritize pedagogical clarity over artificial one-page compression; do not omit selected items just to fit one page.");
        builder.AppendLine("- Only create a one-page worksheet when the teacher explicitly requests it.");
        builder.AppendLine("- If a student excerpt is truncated, choose cautiously.");
        builder.AppendLine("- If no candidate fits, create a small new section and add a warning.");
        builder.AppendLine();
        // The lean JSON schema closes the prompt, after the blank line that separates it from the
        // rules.
        AppendWorksheetJsonOutputInstructionsLean(builder);
        return builder.ToString();
    }

    /// <summary>
    /// Adds the requested activity types and, only when they are present, the suggested matches
    /// between activities and materials. The early return means suggestions are never written
    /// without requested types, even if the suggestions parameter is set.
    /// </summary>
    private static void AppendWorksheetActivityIntentMapping(StringBuilder builder, AiTaskRequest request)
    {
        var requested = GetParameter(request, "RequestedActivityIntents");
        if (string.IsNullOrWhiteSpace(requested))
            return;

        builder.AppendLine();
        builder.AppendLine("Requested activity types:");
        builder.AppendLine(requested.Trim());

        var suggestions = GetParameter(request, "SuggestedActivityMatches");
        if (!string.IsNullOrWhiteSpace(suggestions))
        {
            builder.AppendLine();
            builder.AppendLine("Suggested activity-material matches:");
            builder.AppendLine(suggestions.Trim());
            builder.AppendLine("Use these suggestions as guidance, but keep the final worksheet coherent.");
        }
    }
    /// <summary>
    /// Writes the points rule on every call, then the points-per-answer value, the exact
    /// section-count requirement when a count is given, and any structure notes the teacher wrote.
    /// Both worksheet prompts call it inside their settings block.
    /// </summary>
    private static void AppendWorksheetSectionCountControl(StringBuilder builder, AiTaskRequest request)
    {
        // Point totals are left to the application, which counts the separately assessable
        // answers. The model is told not to produce totals of its own.
        builder.AppendLine("Do not invent section point totals. The application calculates points from separately assessable answers.");
        AppendLineIfPresent(builder, "Points per answer", GetParameter(request, "WorksheetPointsPerAnswer"));
        var requestedSectionCount = GetParameter(request, "RequestedWorksheetSectionCount");
        if (!string.IsNullOrWhiteSpace(requestedSectionCount))
        {
            builder.AppendLine($"Requested worksheet section count: {requestedSectionCount}");
            builder.AppendLine($"Structural requirement: create exactly {requestedSectionCount} worksheet sections.");
        }

        var notes = GetParameter(request, "WorksheetSectionPlanningNotes");
        if (!string.IsNullOrWhiteSpace(notes))
        {
            builder.AppendLine("Teacher notes for worksheet structure:");
            builder.AppendLine(notes.Trim());
        }
    }

    /// <summary>
    /// Describes how the AI output will be applied to an existing worksheet. Without a mode
    /// parameter the whole block is left out. With one, it lists the section counts and summaries
    /// and adds one mode-specific rule.
    /// </summary>
    private static void AppendWorksheetOperationModeSection(StringBuilder builder, AiTaskRequest request)
    {
        var mode = GetParameter(request, "WorksheetAiOperationMode");
        if (string.IsNullOrWhiteSpace(mode))
            return;

        builder.AppendLine();
        builder.AppendLine("Worksheet AI operation mode:");
        builder.AppendLine($"- Mode: {mode}");
        AppendLineIfPresent(builder, "- Existing section count", GetParameter(request, "WorksheetExistingSectionCount"));
        AppendLineIfPresent(builder, "- Selected section index", GetParameter(request, "WorksheetSelectedSectionIndex"));

        var existingSummary = GetParameter(request, "WorksheetExistingSectionsSummary");
        if (!string.IsNullOrWhiteSpace(existingSummary))
        {
            // Existing sections are labelled as context only, so the model does not return them
            // again as new output.
            builder.AppendLine("- Existing sections are context only:");
            builder.AppendLine(existingSummary.Trim());
        }

        var selectedSummary = GetParameter(request, "WorksheetSelectedSectionSummary");
        if (!string.IsNullOrWhiteSpace(selectedSummary))
        {
            builder.AppendLine("- Selected section:");
            builder.AppendLine(selectedSummary.Trim());
        }

        // Matching is by exact, case-sensitive string. An unrecognised mode still gets the header,
        // counts and summaries but no mode-specific rule.
        switch (mode)
        {
            case "ReplaceWorksheet":
                builder.AppendLine("- Replace the worksheet sections. You may return the complete requested worksheet.");
                break;
            case "AppendSections":
                builder.AppendLine("- Generate only the requested new section(s). Do not recreate, restate, or summarize all existing sections.");
                break;
            case "InsertAfterSelectedSection":
                builder.AppendLine("- Generate only the requested new section(s) to insert after the selected section. Do not recreate existing sections.");
                break;
            case "ImproveSelectedSection":
                // Keeping the MaterialId and item selection lets the improved section still
                // resolve to the same material and matching solution.
                builder.AppendLine("- Rewrite or improve only the selected section. Preserve its role, MaterialId/materialReference, and item selection when possible.");
                break;
            case "GenerateActivityFromContext":
                builder.AppendLine("- Generate one activity/section from the selected or best-matching context material. Do not generate a whole worksheet.");
                break;
        }

        // The trailing blank line separates this block from the hard-constraint section that both
        // callers append next.
        builder.AppendLine();
    }
    /// <summary>
    /// Lists the task kinds that receive the structured JSON output instructions in
    /// AppendTaskInstruction. Any kind added to this list switches from plain-text output to JSON
    /// there.
    /// </summary>
    private static bool IsMaterialStructuredOutputTask(AiTaskKind taskKind) => taskKind is AiTaskKind.CreateText or AiTaskKind.WorksheetDraft or AiTaskKind.WorksheetSolution or AiTaskKind.FillInTheGap;
}
