/*
 * Builds the prompt text for three AI tasks: a draft of formative feedback on student work, a
 * review of teacher-created teaching material, and a variation of an existing material. It also
 * holds a helper that quotes source parts and a block for review-guided revisions. Each builder
 * creates its own StringBuilder and writes a task-kind line, fixed rule lines, teaching context
 * taken from request fields and named parameters, and then the quoted source content. It ends with
 * output instructions and returns the finished string. Sections appear in the order of the calls,
 * so reordering calls reorders the prompt.
 */
using System;
using System.Text;
using NorraVio.Models;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiPromptBuilder
{
    /// <summary>
    /// Builds the feedback-draft prompt from the request alone; no ContextBundle is taken, so all
    /// content comes from request properties and named parameters. Sections follow in a fixed
    /// order: rules, privacy status, teaching context, alias, quoted work and references, then the
    /// output contract. Besides returning text, the method writes a protocol marker into
    /// request.Parameters, so calling it changes the request the caller holds.
    /// </summary>
    private static string BuildStudentWorkFeedbackDraftPrompt(AiTaskRequest request)
    {
        var builder = new StringBuilder();

        // The task-kind line opens every prompt built in this file, so it is the first thing the
        // model reads.
        builder.AppendLine("Task kind: StudentWorkFeedbackDraft");
        builder.AppendLine();
        // The whole rule block is constant text that no request value affects, so wording changes
        // here apply to every feedback prompt. The ban on grades, points, rubric levels and
        // diagnoses is restated at the end of the output instructions.
        builder.AppendLine("Safety and scope:");
        builder.AppendLine("- You are helping a teacher draft formative feedback based on filtered, pseudonymized student work.");
        builder.AppendLine("- Produce a feedback draft for teacher review only.");
        builder.AppendLine("- The teacher remains responsible for all feedback.");
        builder.AppendLine("- Do not assign a grade.");
        builder.AppendLine("- Do not assign points.");
        builder.AppendLine("- Do not produce a score.");
        builder.AppendLine("- Do not calculate totals.");
        builder.AppendLine("- Do not assign rubric levels.");
        builder.AppendLine("- Do not say meets standard or does not meet standard as a final judgment.");
        builder.AppendLine("- Do not produce pass/fail decisions.");
        builder.AppendLine("- Do not rank the student.");
        builder.AppendLine("- Do not diagnose learning disabilities or support needs.");
        builder.AppendLine("- Do not infer medical, psychological, or special-needs information.");
        builder.AppendLine("- Do not write final assessment decisions.");
        builder.AppendLine("- Do not produce automatic evaluations.");
        builder.AppendLine("- Analyse the actual filtered student text line by line. Check factual claims against the assignment, solution/reference answer and relevant evaluation standards before assessing language.");
        builder.AppendLine("- Prioritize factual accuracy and required content independently of language fluency. Distinguish incorrect claims from omissions of explicitly required content.");
        // The 50-200 word band and the 5-12 finding range are instructions to the model only;
        // nothing in this method counts words or findings.
        builder.AppendLine("- For short work of 50-200 words, identify all meaningful detectable errors and omissions; do not cap the analysis at three or four examples. A correction sheet may have 5-12 findings if justified. Group recurring patterns without duplicating the same occurrence; exclude trivial style preferences.");
        // The '[Not present]' marker and the cell names used here (Student text, Correction,
        // Explanation) describe the same table whose columns are fixed in the Detailed Error
        // Analysis instruction below, so both places must be edited together.
        builder.AppendLine("- Quote only exact short fragments from the filtered work, choosing the smallest useful fragment; never invent or silently correct the original quotation. For an omission, put '[Not present]' in the Student text cell, the required content to add in the Correction cell, and the explicit assignment requirement in the Explanation cell. A wrong existing claim is a factual error, not merely missing content.");
        builder.AppendLine("- Classify precisely: factual error/historical inaccuracy/unsupported claim; missing required content/task fulfilment/irrelevant content; hard language errors (article, preposition, verb tense, verb conjugation, subject-verb agreement, gender/agreement, pronoun, elision, spelling, capitalization, syntax); softer idiomatic expression, word choice, conventional wording, style/clarity or cohesion. Conventional naming is not automatically a hard grammar error. Give a concrete correction and a short grade-appropriate explanation.");
        builder.AppendLine("- Inspect concrete findings first, then derive Overall Assessment from task coverage, factual checks, the error table and actual criteria. Every claim about a language weakness must have a concrete source example; never substitute a generic grammar diagnosis for the demonstrated categories. Do not invent problems merely to populate a section; a strong response needs no artificial criticism.");
        builder.AppendLine("- Before returning, verify each finding: the quotation occurs verbatim in the work, the correction meaningfully differs from it, and the explanation supports that change. Remove rows that merely explain an already correct form. Inspect tense consistency across clauses and adjacent sentences explicitly: decide whether each switch is justified. Respect valid grammatical alternatives and consistent historical present tense; do not demand one tense everywhere. Better versions must preserve accurate original facts; omit optional style rows unless they resolve a material clarity problem.");
        builder.AppendLine("- A factual-error finding requires an actual incorrect claim and a supported correction. Do not imply factual inaccuracies merely because the text is brief, has language errors or differs in wording from the reference. Every weakness asserted in the summary, criteria or student feedback must be supported by a specific finding in the analysis.");
        builder.AppendLine("- Use supportive, calm, specific, professional and age-appropriate language. Praise must be evidence-based and proportionate; avoid generic enthusiastic openings or flattery.");
        builder.AppendLine("- Follow the resolved language policy for analysis and student feedback; the source language does not override it. Quoted fragments and corrected examples remain in the language of the student work.");
        builder.AppendLine("- Include warnings only for material uncertainty or unavailable evidence that limits the review; ordinary qualitative words are not scoring.");
        builder.AppendLine();

        // The "Privacy Pass: Completed" line is written whatever the request holds; the report id,
        // status and warnings parameters are listed under it separately.
        builder.AppendLine("Privacy Pass status:");
        builder.AppendLine("- Privacy Pass: Completed");
        AppendLineIfPresent(builder, "Privacy report id", request.PrivacyPassReportId);
        AppendLineIfPresent(builder, "Privacy Pass status", GetParameter(request, "PrivacyPassStatus"));
        AppendLineIfPresent(builder, "Privacy warnings", GetParameter(request, "PrivacyWarnings"));
        builder.AppendLine();

        // Context lines come from typed request properties. Communication style and level/language
        // constraints are added by helper calls placed between them, so their position in the
        // prompt is fixed by where those calls sit.
        builder.AppendLine("Teaching context:");
        AppendLineIfPresent(builder, "Subject", request.Subject);
        AppendLineIfPresent(builder, "Grade level", request.GradeLevel);
        AppendLineIfPresent(builder, "Approximate age range", request.ApproximateAgeRange);
        AppendLineIfPresent(builder, "School year", request.SchoolYear);
        AppendLineIfPresent(builder, "Term", request.Term);
        AppendLineIfPresent(builder, "Classroom", request.ClassroomName);
        AppendCommunicationStyle(builder, request);
        AppendLineIfPresent(builder, "Sequence", request.SequenceTitle);
        AppendLineIfPresent(builder, "Lesson", request.LessonTitle);
        AppendLineIfPresent(builder, "Learning objective", request.LearningObjective);
        AppendLineIfPresent(builder, "Evaluation objectives", request.EvaluationObjectives);
        // Null is passed as the context bundle because this builder receives none; the review and
        // variation builders pass their own bundle at the same point.
        AppendLevelAndLanguageConstraints(builder, request, null);
        builder.AppendLine();

        // The alias comes from the StudentAlias parameter, and the literal "Student" is the
        // fallback argument given to FirstNonEmpty.
        builder.AppendLine("Student alias:");
        builder.AppendLine(FirstNonEmpty(
            GetParameter(request, "StudentAlias"),
            "Student"));
        builder.AppendLine();

        // Every source part goes through AppendOriginalPart. A blank or missing part therefore
        // still produces a "label: Not available." line instead of disappearing, which tells the
        // model the input was absent. The work itself is read from the FilteredStudentText
        // parameter.
        AppendOriginalPart(builder, "Filtered student work", GetParameter(request, "FilteredStudentText"));
        AppendOriginalPart(builder, "Optional assignment", GetParameter(request, "AssignmentContent"));
        AppendOriginalPart(builder, "Optional solution/model answer", GetParameter(request, "SolutionContent"));
        AppendEvaluationStandardsGuidance(builder, request);
        // Teacher notes come from request.UserInstructions rather than from a named parameter,
        // unlike the three parts above.
        AppendOriginalPart(builder, "Manual teacher notes", request.UserInstructions);
        builder.AppendLine();

        builder.AppendLine("Output instructions:");
        // Plain sections permit ordinary prose, tables and multiline text; exact headings keep the contract strict.
        request.Parameters["StudentFeedbackOutputProtocol"] = "SectionedPlainText";
        // The headings are fixed English strings in a fixed order, while their content follows the
        // language policy; this exact text is what the SectionedPlainText marker above refers to.
        // In the C# literal, "\\|" reaches the model as \|, and "\n" ends each line, so every
        // heading stands on a line of its own.
        builder.AppendLine(
            "Return sectioned plain text only. Do not return JSON or Markdown code fences. Ordinary quotation marks and multiline prose need no escaping.\n" +
            "Use the following exact English headings on separate lines, in this order. Section content follows the resolved language policy.\n" +
            "# Overall Assessment\n" +
            "3-5 diagnostic sentences derived from the concrete findings and task coverage. Mention a main improvement need only if verified findings support it; otherwise state that no significant errors were identified.\n" +
            "# Detailed Error Analysis\n" +
            "Write a Markdown table with columns Student text | Error type | Correction / Better version | Explanation / Tip. Preserve exact short quotations; escape a pipe inside a cell as \\|. Name the specific factual, task or language category, distinguishing hard errors from optional style/conventional wording. Put factual errors and omissions prominently. If no significant errors exist, write 'No significant errors identified.' instead of filling a table.\n" +
            "# Task Coverage\n" +
            "One brief coverage check for each explicit assignment content requirement; distinguish covered, incorrect and omitted content. These subquestions are not evaluation criteria.\n" +
            "# Criteria-Based Assessment\n" +
            "Write one short labelled observation per actual teacher-supplied criterion. Preserve every supplied criterion name verbatim. Never replace the criteria with assignment subquestions. If no criteria are supplied, write 'No explicit evaluation criteria supplied.' Do not invent a rubric.\n" +
            "# Feedback for the Student\n" +
            "One paragraph of approximately 70-100 words focusing on the 2-4 highest-value verified improvements when present. With few or no verified issues, use a shorter paragraph; do not pad it to reach a word count. Keep the tone supportive, matter-of-fact and teacher-like; do not end with generic encouragement. A strong answer needs no invented improvement: acknowledge its sufficiency briefly, without generic improvement advice or optional suggestions added merely to fill this section.\n" +
            "Optional # Teacher Notes and # Warnings: only distinct teacher-relevant information or material uncertainty. Omit empty sections and all other sections; do not repeat the table or add commentary outside the sections.\n" +
            "Do not generate grades, scores, points, percentages, rankings, rubric levels, pass/fail decisions, diagnoses or final assessment decisions.");

        return builder.ToString();
    }

    /// <summary>
    /// Builds the review prompt for one teacher-created target: a material, worksheet, lesson plan,
    /// or note/context item. The ContextBundle feeds two places, the level/language constraints and
    /// the appended context section. Target details arrive almost entirely as named parameters, and
    /// the prompt shows whatever the caller filled in. Output is requested as JSON through a shared
    /// helper rather than as sectioned text.
    /// </summary>
    private static string BuildTeachingMaterialReviewPrompt(
        AiTaskRequest request,
        ContextBundle contextBundle)
    {
        var builder = new StringBuilder();

        builder.AppendLine("Task kind: TeachingMaterialReview");
        builder.AppendLine();

        // The lesson-plan rules further down cite labels such as 'Selected lesson phases',
        // 'Selected lesson phase duration sum' and 'Scope mode: SelectedLessonOnly'. This method
        // never writes those labels itself, so they are present only if the ReviewPackageText
        // parameter contains them.
        builder.AppendLine("Safety and scope:");
        builder.AppendLine("- This task reviews teacher-created teaching material only.");
        builder.AppendLine("- Do not grade students.");
        builder.AppendLine("- Do not assign points, grades, rubric levels, final judgments, rankings, diagnoses, scores, or pass/fail decisions.");
        builder.AppendLine("- Do not evaluate a student's performance.");
        builder.AppendLine("- Do not infer student ability from submitted work.");
        builder.AppendLine("- Do not process personal student data.");
        builder.AppendLine("- If the input appears to be student work, state that this workflow is not enabled for student work.");
        builder.AppendLine("- If the target is metadata-only, say that content is unavailable and do not infer content.");
        builder.AppendLine("- If suggesting a revision, describe what to change; do not overwrite the original.");
        builder.AppendLine("- For LessonPlan targets, review only the selected lesson plan. Sequence metadata may give orientation, but do not treat neighboring lessons from the same sequence as part of the reviewed lesson. If neighboring lesson titles are present as metadata, do not include their duration or content in the timing assessment.");
        builder.AppendLine("- You are reviewing exactly one selected lesson plan. The reviewed lesson is identified by LessonId and title. Review only the phase rows listed under 'Selected lesson phases'. Do not treat sequence metadata, neighboring lesson titles, attached worksheets, source materials, material excerpts, warnings, or worksheet sections as additional lesson phases.");
        builder.AppendLine("- For timing, use only 'Selected lesson phase duration sum' and the stated lesson length. Do not add durations from attached worksheets, materials, source-material sections, sequence metadata, neighboring lessons, warnings, or source-material sections.");
        builder.AppendLine("- If the package says Scope mode: SelectedLessonOnly, assume neighboring lessons have been intentionally excluded.");
        builder.AppendLine("- Attached materials are resources for the selected lesson. They are not additional lesson phases and their section/item count must not be added to lesson duration.");
        builder.AppendLine();

        // Compared with the feedback prompt, this context adds institution type and performance
        // level.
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
        AppendLineIfPresent(builder, "Learning objective", request.LearningObjective);
        AppendLineIfPresent(builder, "Evaluation objectives", request.EvaluationObjectives);
        AppendLevelAndLanguageConstraints(builder, request, contextBundle);
        builder.AppendLine();

        // The selected focus parameter is printed first. The fixed focus list then always appears
        // in full, whatever focus was chosen, and manual focus notes from UserInstructions close
        // the block.
        builder.AppendLine("Review focus:");
        AppendLineIfPresent(builder, "Selected focus", GetParameter(request, "ReviewFocus"));
        builder.AppendLine("- Check factual correctness and identify any wrong definition or claim before praising presentation.");
        builder.AppendLine("- Check conceptual correctness, including whether examples actually illustrate the stated concept.");
        builder.AppendLine("- Check internal consistency and fidelity to authoritative source/context where supplied. State uncertainty rather than inventing a correction.");
        builder.AppendLine("- Give separate feedback on language/level suitability, learning-goal alignment, didactic quality, and clarity/usability.");
        builder.AppendLine("- General didactic quality");
        builder.AppendLine("- Learning objective alignment");
        builder.AppendLine("- Language level / learner proficiency");
        builder.AppendLine("- Clarity of instructions");
        builder.AppendLine("- Task and solution separation");
        builder.AppendLine("- Differentiation and inclusion");
        builder.AppendLine("- Worksheet structure");
        builder.AppendLine("- Lesson coherence and timing");
        builder.AppendLine("- Cognitive activation");
        builder.AppendLine("- Assessment suitability");
        builder.AppendLine("- Classroom usability");
        builder.AppendLine("- Export/layout readability");
        builder.AppendLine("- Custom focus");
        AppendLineIfPresent(builder, "Custom/manual focus notes", request.UserInstructions);
        builder.AppendLine();

        // Counts, ids and flags are copied through as the caller's strings, with no parsing or
        // arithmetic here. For example, a ReviewLessonDurationSum of "45" appears as "Lesson
        // duration sum: 45" exactly as formatted.
        builder.AppendLine("Review target package:");
        AppendLineIfPresent(builder, "Target type", GetParameter(request, "ReviewTargetType"));
        AppendLineIfPresent(builder, "Target title", GetParameter(request, "ReviewTargetTitle"));
        AppendLineIfPresent(builder, "Source kind", GetParameter(request, "ReviewTargetSourceKind"));
        AppendLineIfPresent(builder, "Package section count", GetParameter(request, "ReviewPackageSectionCount"));
        AppendLineIfPresent(builder, "Package phase count", GetParameter(request, "ReviewPackagePhaseCount"));
        AppendLineIfPresent(builder, "Package token estimate", GetParameter(request, "ReviewPackageTokenEstimate"));
        AppendLineIfPresent(builder, "Package metadata only", GetParameter(request, "ReviewPackageMetadataOnly"));
        AppendLineIfPresent(builder, "Worksheet saved section count", GetParameter(request, "ReviewWorksheetSectionCount"));
        AppendLineIfPresent(builder, "Worksheet resolved content section count", GetParameter(request, "ReviewWorksheetResolvedContentSectionCount"));
        AppendLineIfPresent(builder, "Worksheet material reference count", GetParameter(request, "ReviewWorksheetMaterialReferenceCount"));
        AppendLineIfPresent(builder, "Worksheet solution availability count", GetParameter(request, "ReviewWorksheetSolutionAvailableCount"));
        AppendLineIfPresent(builder, "Worksheet package has content", GetParameter(request, "ReviewWorksheetPackageHasContent"));
        AppendLineIfPresent(builder, "Lesson phase count", GetParameter(request, "ReviewLessonPhaseCount"));
        AppendLineIfPresent(builder, "Lesson duration sum", GetParameter(request, "ReviewLessonDurationSum"));
        AppendLineIfPresent(builder, "Lesson attachment count", GetParameter(request, "ReviewLessonAttachmentCount"));
        AppendLineIfPresent(builder, "Lesson package has content", GetParameter(request, "ReviewLessonPackageHasContent"));
        // From here the labels are the raw parameter keys themselves rather than readable wording,
        // so the model sees each key name next to its value.
        AppendLineIfPresent(builder, "ReviewLessonTargetLessonId", GetParameter(request, "ReviewLessonTargetLessonId"));
        AppendLineIfPresent(builder, "ReviewLessonTargetSequenceId", GetParameter(request, "ReviewLessonTargetSequenceId"));
        AppendLineIfPresent(builder, "ReviewLessonIncludedPhaseCount", GetParameter(request, "ReviewLessonIncludedPhaseCount"));
        AppendLineIfPresent(builder, "ReviewLessonIncludedAttachmentCount", GetParameter(request, "ReviewLessonIncludedAttachmentCount"));
        AppendLineIfPresent(builder, "ReviewLessonNeighborLessonsExcludedCount", GetParameter(request, "ReviewLessonNeighborLessonsExcludedCount"));
        AppendLineIfPresent(builder, "ReviewLessonNeighborMaterialsExcludedCount", GetParameter(request, "ReviewLessonNeighborMaterialsExcludedCount"));
        AppendLineIfPresent(builder, "ReviewLessonScopeMode", GetParameter(request, "ReviewLessonScopeMode"));
        AppendLineIfPresent(builder, "LessonReviewFinalPhaseIds", GetParameter(request, "LessonReviewFinalPhaseIds"));
        AppendLineIfPresent(builder, "LessonReviewFinalPhaseDurationSum", GetParameter(request, "LessonReviewFinalPhaseDurationSum"));
        AppendLineIfPresent(builder, "LessonReviewFinalMaterialIds", GetParameter(request, "LessonReviewFinalMaterialIds"));
        AppendLineIfPresent(builder, "LessonReviewRejectedForeignLessonIds", GetParameter(request, "LessonReviewRejectedForeignLessonIds"));
        AppendLineIfPresent(builder, "LessonReviewRejectedWorksheetSectionCount", GetParameter(request, "LessonReviewRejectedWorksheetSectionCount"));
        AppendLineIfPresent(builder, "LessonReviewRejectedSequencePlanRowCount", GetParameter(request, "LessonReviewRejectedSequencePlanRowCount"));
        AppendLineIfPresent(builder, "LessonReviewPackageContainsWorksheetSections", GetParameter(request, "LessonReviewPackageContainsWorksheetSections"));
        AppendLineIfPresent(builder, "LessonReviewPackageContainsPlanningWarnings", GetParameter(request, "LessonReviewPackageContainsPlanningWarnings"));
        AppendLineIfPresent(builder, "LessonReviewDurationSource", GetParameter(request, "LessonReviewDurationSource"));
        // The package text and its warnings are fenced through AppendOriginalPart, while the title
        // lines use AppendLineIfPresent. Because every fenced part writes a line even when blank,
        // a lesson-plan review still lists the material and worksheet parts below, each as "Not
        // available.".
        AppendOriginalPart(builder, "Compact review package", GetParameter(request, "ReviewPackageText"));
        AppendOriginalPart(builder, "Package warnings / limitations", GetParameter(request, "ReviewPackageWarnings"));
        AppendLineIfPresent(builder, "Material title", GetParameter(request, "MaterialTitle"));
        AppendLineIfPresent(builder, "Worksheet title", GetParameter(request, "WorksheetTitle"));
        AppendLineIfPresent(builder, "Lesson title", GetParameter(request, "LessonTitle"));
        AppendOriginalPart(builder, "Material student page", GetParameter(request, "MaterialStudentPage"));
        AppendOriginalPart(builder, "Material didactic remarks", GetParameter(request, "MaterialDidacticRemarks"));
        AppendOriginalPart(builder, "Material teacher notes", GetParameter(request, "MaterialTeacherNotes"));
        AppendOriginalPart(builder, "Material raw output fallback", GetParameter(request, "MaterialRawOutput"));
        AppendOriginalPart(builder, "Material solution consistency reference", GetParameter(request, "MaterialSolution"));
        AppendOriginalPart(builder, "Worksheet sections and instructions", GetParameter(request, "WorksheetSections"));
        AppendOriginalPart(builder, "Lesson plan rows", GetParameter(request, "LessonPlanItems"));
        AppendOriginalPart(builder, "Teaching material context item content", GetParameter(request, "TeachingMaterialContextContent"));
        AppendOriginalPart(builder, "Metadata-only context item", GetParameter(request, "TeachingMaterialContextMetadata"));
        AppendOriginalPart(builder, "Manual notes / teacher-created review notes", GetParameter(request, "ManualNotes"));
        builder.AppendLine();

        // The four criteria lines cover the target types named in the rules; the prompt does not
        // branch on the target type, so all four are always included.
        builder.AppendLine("Target-specific review criteria:");
        builder.AppendLine("- Material: task clarity, level/language appropriateness, learning-objective alignment, task/solution separation, completeness, classroom usability, differentiation potential.");
        builder.AppendLine("- Worksheet: section coherence, progression from easier to harder, balance of activity types, instruction clarity, points usefulness if present, solution availability, layout/readability, workload/time realism.");
        builder.AppendLine("- LessonPlan: timing realism, phase progression, objective alignment, material use, social forms, teacher aids realism, student activity vs teacher talk balance, closure/homework coherence.");
        builder.AppendLine("- Note/ContextItem: review only the processed teacher-created text that is actually available; for metadata-only targets, review the limitation honestly.");
        builder.AppendLine();

        // Warnings from the package are marked as possibly stale, so the model should cite them
        // only when the same issue is visible in the student material or solution.
        builder.AppendLine("Material review priority:");
        builder.AppendLine("- Review the actual teaching material first.");
        builder.AppendLine("- For Material targets: analyze studentPage/activity first, analyze solution second, and use didacticRemarks/teacherNotes only as supporting context.");
        builder.AppendLine("- Treat warnings as internal quality warnings that may be stale. Do not base the main review on warnings unless the same issue is visible in the actual student material or solution.");
        builder.AppendLine("- If warnings conflict with the visible material, mention this only as a possible warning mismatch.");
        builder.AppendLine("- Do not over-discuss Didactic Remarks; focus on classroom usability, learner level, instruction clarity, task shape, solution usefulness, cognitive demand, differentiation, and alignment.");
        builder.AppendLine();

        // The bundle's context comes after the target, criteria and priority sections and before
        // the feedback-quality rules.
        AppendContextSection(builder, contextBundle);
        builder.AppendLine();

        builder.AppendLine("Feedback quality:");
        builder.AppendLine("- Be constructive and practical.");
        builder.AppendLine("- Use teacher-friendly language.");
        builder.AppendLine("- Review the target as a practical classroom resource, not as an internal NorraVio data structure.");
        builder.AppendLine("- Do not praise app-internal structure, metadata fields, saved sections, package formatting, Didactic Remarks, Focus, or context labels unless they create a concrete classroom benefit.");
        builder.AppendLine("- Avoid generic praise such as \"clear separation of student activity and solution key\" unless you explain the practical teacher or learner benefit for this specific target.");
        builder.AppendLine("- For worksheets, do not claim there is no worksheet content when saved sections, local content, material references, or referenced material excerpts are present. Review progression, balance, instructions, workload, and solution availability from the package.");
        builder.AppendLine("- For lesson plans, do not claim phases are missing when phase rows are included. Review timing realism, sequence coherence, materials, social forms, and closure from the package.");
        builder.AppendLine("- Avoid exaggerated criticism.");
        builder.AppendLine("- Give concrete revision suggestions.");
        builder.AppendLine("- Give quick fixes a teacher can apply in minutes.");
        builder.AppendLine("- Mention if context is insufficient.");
        builder.AppendLine("- Do not invent details from metadata-only files.");
        builder.AppendLine("- Solution material may be used only to check consistency, not to evaluate student performance.");
        builder.AppendLine("- Keep the review concise but useful.");
        builder.AppendLine();

        // The JSON contract comes last, so the output schema is the final instruction in the
        // prompt.
        AppendTeachingMaterialReviewJsonOutputInstructions(builder);

        return builder.ToString();
    }

    /// <summary>
    /// Builds the prompt that asks for a new variation of an existing material. The variation kind
    /// and yes/no include flags describe the request, the original parts are quoted, and the rules
    /// explain each kind. The bundle context and the shared material JSON schema follow. The same
    /// bundle also reaches the level/language constraints.
    /// </summary>
    private static string BuildMaterialVariationPrompt(
        AiTaskRequest request,
        ContextBundle contextBundle)
    {
        // Only a null result falls back to "Custom"; any non-null value passes through unchanged,
        // including an empty string.
        string variationKind = GetParameter(request, "VariationKind") ?? "Custom";
        var builder = new StringBuilder();

        builder.AppendLine("Task kind: MaterialVariation");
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
        AppendLineIfPresent(builder, "Learning objective", request.LearningObjective);
        AppendLevelAndLanguageConstraints(builder, request, contextBundle);
        builder.AppendLine();

        builder.AppendLine("Variation request:");
        // Both the display label and the raw key are printed; for a kind of "Custom" the line
        // reads "Variation kind: <label> (Custom)", with the label taken from
        // MaterialVariationKindLabels.
        builder.AppendLine($"Variation kind: {MaterialVariationKindLabels.GetLabel(variationKind)} ({variationKind})");
        AppendLineIfPresent(builder, "Teacher instructions", request.UserInstructions);
        // Each include flag is rendered through GetYesNoParameter. The requested-output-parts
        // section comes after the four include lines, and the hard constraints follow the two
        // preserve lines.
        builder.AppendLine($"Include student page: {GetYesNoParameter(request, "IncludeStudentPage")}");
        builder.AppendLine($"Include solution: {GetYesNoParameter(request, "IncludeSolution")}");
        builder.AppendLine($"Include teacher notes: {GetYesNoParameter(request, "IncludeTeacherNotes")}");
        builder.AppendLine($"Include didactic remarks: {GetYesNoParameter(request, "IncludeDidacticRemarks")}");
        AppendRequestedOutputPartsSection(builder, request);
        builder.AppendLine($"Preserve learning objective: {GetYesNoParameter(request, "PreserveLearningObjective")}");
        builder.AppendLine($"Preserve vocabulary/items: {GetYesNoParameter(request, "PreserveVocabularyItems")}");
        AppendHardConstraintSection(builder, request);
        builder.AppendLine();

        // All seven original parts always produce a line, so blank ones show as "Not available."
        // and the model can tell which parts were empty.
        builder.AppendLine("Original material package:");
        AppendOriginalPart(builder, "Student page", GetParameter(request, "OriginalStudentPage"));
        AppendOriginalPart(builder, "Solution", GetParameter(request, "OriginalSolution"));
        AppendOriginalPart(builder, "Teacher notes", GetParameter(request, "OriginalTeacherNotes"));
        AppendOriginalPart(builder, "Didactic remarks", GetParameter(request, "OriginalDidacticRemarks"));
        AppendOriginalPart(builder, "Vocabulary", GetParameter(request, "OriginalVocabulary"));
        AppendOriginalPart(builder, "Warnings", GetParameter(request, "OriginalWarnings"));
        AppendOriginalPart(builder, "Raw output fallback", GetParameter(request, "OriginalRawOutput"));
        builder.AppendLine();

        // The If-lines name kinds by display wording such as "Easier" or "Shorter", not by raw
        // key; the kind line above shows both forms.
        builder.AppendLine("Rules:");
        builder.AppendLine("- Create a new material variation.");
        builder.AppendLine("- Do not overwrite the original.");
        builder.AppendLine("- Keep the same teaching purpose unless the teacher requests otherwise.");
        builder.AppendLine("- Adjust difficulty or scaffolding according to the variation kind.");
        builder.AppendLine("- If Easier: use simpler language, more scaffolding, and fewer cognitive jumps.");
        builder.AppendLine("- If More challenging: use more demanding tasks, deeper reasoning, and less scaffolding.");
        builder.AppendLine("- If Same level alternative: keep the same difficulty, but use different content or examples.");
        builder.AppendLine("- If Shorter: reduce length while preserving the core objective.");
        builder.AppendLine("- If Language support: add vocabulary help, simpler sentence structures, and clearer instructions.");
        builder.AppendLine("- If Reading/writing support: use clearer layout, shorter chunks, and explicit steps.");
        builder.AppendLine("- If Custom: follow the teacher instructions.");
        // This rule matches the include flags above: a part marked as not included is expected
        // back as an empty string or empty array within the schema set by the JSON instructions.
        builder.AppendLine("- If a part is not requested, return an empty string or empty array for that part.");
        builder.AppendLine();

        AppendContextSection(builder, contextBundle);
        builder.AppendLine();

        // Null is passed as the third argument here, so the schema is built from the request
        // alone.
        AppendMaterialJsonOutputInstructions(builder, request, null);

        return builder.ToString();
    }

    /// <summary>
    /// Writes one labelled source part. Null, empty and whitespace-only content give a single line
    /// such as "Solution: Not available.". Otherwise it writes the label with a colon, a line of
    /// three double quotes, the trimmed content and a closing line of three quotes. For example, "
    /// x = 2\n" becomes "Solution:", the opening quotes, "x = 2" and the closing quotes.
    /// </summary>
    private static void AppendOriginalPart(StringBuilder builder, string label, string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            builder.AppendLine($"{label}: Not available.");
            return;
        }

        builder.AppendLine($"{label}:");
        builder.AppendLine("\"\"\"");
        // Trim removes only leading and trailing whitespace; line breaks inside the content are
        // kept, so multiline parts keep their layout between the quote lines.
        builder.AppendLine(content.Trim());
        builder.AppendLine("\"\"\"");
    }

    private static void AppendReviewGuidedRevisionPrimaryReference(
        StringBuilder builder,
        AiTaskRequest request)
    {
        // bool.TrueString is "True", and the comparison ignores case, so "true" or "TRUE" turn the
        // block on, while "1", "yes" or a missing parameter make the method return with the
        // builder untouched.
        if (!string.Equals(GetParameter(request, "ReviewGuidedRevision"), bool.TrueString, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The leading blank line separates this block from whatever the caller wrote before it.
        builder.AppendLine();
        builder.AppendLine("Review-guided revision:");
        builder.AppendLine("- You are revising an existing teacher material.");
        builder.AppendLine("- Use the original reviewed material as the primary reference, apply the review instructions, and return a complete improved material in the normal output schema.");
        builder.AppendLine("- Do not copy the original unchanged, and do not return the review notes as the student material.");
        // The labels start with "- ", so these lines read as list items continuing the bullets
        // above.
        AppendLineIfPresent(builder, "- Resolved subject for language contract", GetParameter(request, "ResolvedSubjectForLanguageContract"));
        // RequireFinalLanguageContract is reached only on this flagged path; requests without the
        // flag never call it.
        AppendLineIfPresent(builder, "- Resolved student task language", RequireFinalLanguageContract(request).MaterialContentLanguage);
        AppendLineIfPresent(builder, "- Review-guided revision language source", GetParameter(request, "ReviewGuidedRevisionLanguageSource"));
        // Uses the same case-insensitive "True" check as the entry condition; any other value
        // leaves the stale-language line out.
        if (string.Equals(GetParameter(request, "PreviousWizardLanguageIgnored"), bool.TrueString, StringComparison.OrdinalIgnoreCase))
        {
            builder.AppendLine("- Ignore stale language contracts from previous wizard routes or unrelated materials. Use the current material/classroom/task language above.");
        }
        AppendLineIfPresent(builder, "- Primary reference title", GetParameter(request, "ReviewGuidedRevisionOriginalTitle"));
        // Null parameters become empty strings before Truncate. Each part has its own limit: the
        // student page uses MaxRelatedMaterialSummariesTotalChars, the solution 1500, teacher
        // notes 1000, didactic remarks 1200 and raw output 2000. All five are always passed to
        // AppendOriginalPart, so each writes a line.
        AppendOriginalPart(builder, "Primary reference student page", Truncate(GetParameter(request, "ReviewGuidedRevisionOriginalStudentPage") ?? string.Empty, MaxRelatedMaterialSummariesTotalChars));
        AppendOriginalPart(builder, "Primary reference solution", Truncate(GetParameter(request, "ReviewGuidedRevisionOriginalSolution") ?? string.Empty, 1500));
        AppendOriginalPart(builder, "Primary reference teacher notes", Truncate(GetParameter(request, "ReviewGuidedRevisionOriginalTeacherNotes") ?? string.Empty, 1000));
        AppendOriginalPart(builder, "Primary reference didactic remarks", Truncate(GetParameter(request, "ReviewGuidedRevisionOriginalDidacticRemarks") ?? string.Empty, 1200));
        AppendOriginalPart(builder, "Primary reference raw output fallback", Truncate(GetParameter(request, "ReviewGuidedRevisionOriginalRawOutput") ?? string.Empty, 2000));

        string recoveredSourceContext = GetParameter(request, "ReviewGuidedRevisionRecoveredSourceContext") ?? string.Empty;
        // Unlike the primary parts, blank recovered context writes no line at all, not even "Not
        // available.".
        if (!string.IsNullOrWhiteSpace(recoveredSourceContext))
        {
            AppendOriginalPart(builder, "Secondary recovered source context", Truncate(recoveredSourceContext, MultipleChoiceTestPlainSourceBudgetTokens));
        }

        string metadataOnlySources = GetParameter(request, "ReviewGuidedRevisionMetadataOnlySources") ?? string.Empty;
        // Metadata-only references are written trimmed but without quote fences, and the closing
        // caution line is added only when such references exist.
        if (!string.IsNullOrWhiteSpace(metadataOnlySources))
        {
            builder.AppendLine("Metadata-only source references:");
            builder.AppendLine(metadataOnlySources.Trim());
            builder.AppendLine("Do not infer or claim contents from these metadata-only references.");
        }
    }

}
