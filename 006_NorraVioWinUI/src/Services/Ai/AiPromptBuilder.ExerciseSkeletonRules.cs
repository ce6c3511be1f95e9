/*
 * Builds the exercise-type rule blocks of an AI prompt as plain text lines on a `StringBuilder`
 * the caller owns. The types covered are gap-fill, multiple choice (a field-based and a sectioned
 * plain-text form), matching, true/false, short answer, open questions, who-says-what and
 * sequencing. Each method reads the `AiTaskRequest` and usually `AiOutputPartOptions.FromRequest`,
 * then appends fixed rule lines plus lines chosen by item counts, requested output parts,
 * parameters and source context. Methods return nothing, so the prompt text follows the exact
 * order of the `AppendLine` calls. The speaker-analysis section adds the `SPEAKER ANALYSIS`
 * heading that the who-says-what rules refer to by name.
 */
using System.Text;
using System.Text.Json;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using WinUIModels = NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiPromptBuilder
{
    /// <summary>
    /// Appends the gap-fill rule block. It first writes the whole plan-and-render contract, so the
    /// `GAP-FILL PLAN-AND-RENDER CONTRACT` heading and its bullets come before these bullets in the
    /// prompt. The model is told to return only a gap plan, and the student page and solution are
    /// produced later from the plan fields.
    /// </summary>
    private static void AppendGapFillDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request, ContextBundle contextBundle)
    {
        // Must stay first. The bullets below refer to fields such as `sentenceFrameWithBlank` and
        // `vocabulary` that the contract introduces.
        AppendGapFillPlanAndRenderContract(builder, request, contextBundle);
        builder.AppendLine("- Return GapPlan JSON only; do not return final material JSON, studentPage, or solution.");
        builder.AppendLine("- Put the student-facing instruction in studentInstruction and each blank sentence in items[].sentenceFrameWithBlank.");
        builder.AppendLine("- Do not include worksheet header fields such as Nom, Prenom, Date, Name, Surname, or Class in standalone material blocks.");
        builder.AppendLine("- Use plain blanks such as _____ or ________. Do not escape underscores.");
        builder.AppendLine("- Gap targets must preserve the teacher's requested target type without adding hidden subject-specific categories.");
        builder.AppendLine("- Do not put the answer list in sentenceFrameWithBlank unless the teacher explicitly requested a word bank.");
        // Exactly one of the two word-bank lines is written, depending on `IsWordBankRequested`.
        // The choice decides whether `vocabulary` may carry the answer list.
        builder.AppendLine(IsWordBankRequested(request)
            ? "- Word bank requested: vocabulary may contain the word bank; the application will decide student-visible rendering."
            : "- No word bank requested: do not reveal the answer list in sentenceFrameWithBlank.");
        builder.AppendLine("- If Focus is requested but not student-visible, put focus terms in vocabulary only, not in sentenceFrameWithBlank.");
        // Shared helper that appends the student-task language line. The label string names what
        // the rule applies to in this exercise type.
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Gap-fill sentences and blanks");
        builder.AppendLine("- For source-based tasks, stay source-based and level-appropriate.");
        builder.AppendLine("- For narrow objectives, use the teacher's requested target wording, Focus items, must-haves, must-not-haves, and selected context; do not infer hidden subject-specific rules.");
        builder.AppendLine("- Each solution must fit the blank without changing surrounding words, based only on the teacher request, selected source/context, language contract, hint mode, and explicit constraints.");

        // A count of zero or less writes no count line, leaving the number of items to the model.
        // For example, `RequestedItemCount` 8 produces "Create about 8 blanks/items". This is a
        // soft "about" wording, unlike the "exactly" used by multiple choice and matching.
        if (request.RequestedItemCount > 0)
        {
            builder.AppendLine($"- Create about {request.RequestedItemCount} blanks/items, using the exact count where the source allows it.");
        }

        builder.AppendLine("- Do not create comprehension questions, multiple-choice options, or matching pairs.");

        // The source-anchoring lines are added only when `HasUsableContext` accepts the bundle.
        // Without context the prompt gives no source vocabulary guidance at all.
        if (HasUsableContext(contextBundle))
        {
            builder.AppendLine("- Use source vocabulary, characters, situations, or phrases where relevant; do not invent harder content than the source.");
            builder.AppendLine("- Do not force source anchoring when it would create poor answer-to-blank fit, ambiguous clues, answer leakage, or violations of explicit teacher/context constraints.");
        }
    }

    /// <summary>
    /// Writes the machine-readable plan contract for gap-fill items. It lists the eight per-item
    /// fields, the allowed `answerMode` values and the rule that `completedSentence` equals the
    /// frame with `answerForm` inserted. It then gives the replacement rules for bad items and the
    /// order for using teacher targets before model-created ones.
    /// </summary>
    private static void AppendGapFillPlanAndRenderContract(StringBuilder builder, AiTaskRequest request, ContextBundle contextBundle)
    {
        builder.AppendLine("GAP-FILL PLAN-AND-RENDER CONTRACT:");
        builder.AppendLine("- Return the machine-readable gapPlan as the final model JSON; the application renders the student-facing material after validation.");
        builder.AppendLine("- Each planned item has: itemNumber, targetLemma, answerForm, answerMode, sentenceFrameWithBlank, completedSentence, semanticCue, ambiguityCheck.");
        builder.AppendLine("- answerMode must be one of: word, phrase, form, other.");
        // The single-blank rule and the frame-plus-answer equality are what let the application
        // rebuild the student page and solution from the plan alone.
        builder.AppendLine("- sentenceFrameWithBlank contains exactly one _____ blank; completedSentence is exactly that frame with answerForm inserted.");
        builder.AppendLine("- answerForm must fit into the blank without changing any visible word.");
        builder.AppendLine("- semanticCue makes the answer meaningfully identifiable; ambiguityCheck verifies no other planned answer fits equally well.");
        builder.AppendLine("- The application will render studentPage only from sentenceFrameWithBlank and solution only from answerForm. Do not include final studentPage or solution fields.");
        builder.AppendLine("- Reject and replace planned items with poor answer-to-blank fit, ambiguous cue, tautology, duplicate answer without permission, answer leak, weak clue, or violation of explicit teacher/context constraints.");
        builder.AppendLine("- Use every teacher-provided target word/form exactly once before adding model-created targets.");
        builder.AppendLine("- If requested item count is higher than teacher-provided targets, add suitable same-target alternatives only when teacher/source constraints allow it; warn that additional targets were added.");
        builder.AppendLine("- Do not duplicate a target answer unless repetition or drill practice was explicitly requested. If valid expansion is impossible, create fewer valid items and add a real warning.");
        builder.AppendLine("- For teacher-provided target words/forms, use each supplied target once before adding same-target alternatives.");
        builder.AppendLine("- For narrow objectives, follow the teacher-provided target wording and source context; do not infer unrelated forms or hidden exclusions.");
        builder.AppendLine("- For beginner, VerySimple, or Simple profiles, prefer short frames, one demand per item, and unambiguous cues.");
        // Checks for null before calling `HasUsableContext`, so a missing bundle simply skips the
        // source-based cloze line here.
        if (contextBundle is not null && HasUsableContext(contextBundle))
        {
            builder.AppendLine("- For source-based cloze, preserve source meaning and level, but do not copy source phrasing when it would create ambiguity, answer leakage, or violations of explicit teacher/context constraints.");
        }
    }

    /// <summary>
    /// Appends rules for the field-based multiple-choice output, where the model fills
    /// `studentPage` and `solution`. The option count comes from `SecondaryItemCount`, falling back
    /// to 3.
    /// </summary>
    private static void AppendMultipleChoiceDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request)
    {
        var outputParts = AiOutputPartOptions.FromRequest(request);
        // `is > 0` is false for null as well as for zero or negatives. So null, 0 or -2 all give
        // 3, while 4 gives 4. This value is not clamped here.
        int optionCount = request.SecondaryItemCount is > 0
            ? request.SecondaryItemCount.Value
            : 3;
        builder.AppendLine("- For Multiple Choice, studentPage must include the classroom instruction and all requested numbered questions, each with the requested number of visible answer options.");
        // The example shape is fixed text with three options A–C per question, whatever
        // `optionCount` is. The actual required count is stated separately in the lines that
        // interpolate `optionCount`.
        builder.AppendLine("- For Multiple Choice, studentPage must contain the full activity in this shape:");
        builder.AppendLine("  Instruction.");
        builder.AppendLine("  1. Question?");
        builder.AppendLine("  A) Option");
        builder.AppendLine("  B) Option");
        builder.AppendLine("  C) Option");
        builder.AppendLine("  2. Question?");
        builder.AppendLine("  A) Option");
        builder.AppendLine("  B) Option");
        builder.AppendLine("  C) Option");
        builder.AppendLine("  ...");
        builder.AppendLine("- Use the requested option count for every question.");
        builder.AppendLine($"- Each question must have exactly {optionCount} visible options.");
        builder.AppendLine("- solution contains only the answer key, e.g. 1. B, 2. A.");
        builder.AppendLine("- Do not put only the instruction in studentPage.");
        builder.AppendLine("- studentPage structure: short instruction, then numbered items. Each item has a stem and visible lettered options.");
        builder.AppendLine($"- Each item must have exactly {optionCount} options unless the teacher explicitly requested a different count.");
        builder.AppendLine("- Support small counts and compact local outputs: 1 to 20 questions are valid, and 2 to 6 answer options are valid when requested.");
        builder.AppendLine("- Ask each question about a different fact, detail, concept, or source statement. Do not ask two questions that test the same answer or the same fact in slightly different wording.");
        builder.AppendLine("- Use exactly one correct answer per item unless the teacher explicitly requested multiple correct answers.");
        builder.AppendLine("- solution contains item number plus correct letter, optionally with brief answer text.");
        builder.AppendLine("- Options should be plausible and source-faithful, not misleading beyond the source.");
        builder.AppendLine("- Beginner foreign language: prefer sentence completions, recognition stems, and simple question forms guided by the proficiency contract.");
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Multiple-choice stems and answer options");
        // Both count lines use the same number. With `RequestedItemCount` 3, the prompt asks for
        // exactly 3 items and says a small count is a complete output. It also allows fewer items
        // with a warning when the source is too thin.
        if (request.RequestedItemCount > 0)
        {
            builder.AppendLine($"- Create exactly {request.RequestedItemCount} numbered multiple-choice items when the source allows it. Small requested counts such as 1, 2, 3, 4, or 5 are complete outputs, not incomplete drafts.");
            builder.AppendLine($"- Create exactly {request.RequestedItemCount} numbered questions unless source/context is insufficient; then create as many valid questions as possible and add a real warning.");
        }

        // The `solution` line follows `IncludeSolutions`. When solutions are off, the model is
        // told to leave the field empty rather than omit it.
        builder.AppendLine(outputParts.IncludeSolutions
            ? "- solution is a matching numbered answer key."
            : "- solution is empty because solutions were not requested.");
        builder.AppendLine("- Do not create gap-fill blanks, ordinary open questions without options, or matching pairs.");
    }

    /// <summary>
    /// Appends rules for the plain-text multiple-choice test that uses `#` section headings instead
    /// of JSON. The solutions, didactic remarks and focus sections are each described or told to be
    /// omitted according to the requested output parts.
    /// </summary>
    private static void AppendSectionedPlainTextMultipleChoiceDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request)
    {
        var outputParts = AiOutputPartOptions.FromRequest(request);
        // Same fallback as the field-based variant: a missing or non-positive `SecondaryItemCount`
        // gives 3 options.
        int optionCount = request.SecondaryItemCount is > 0
            ? request.SecondaryItemCount.Value
            : 3;
        builder.AppendLine("- Multiple-Choice Test uses a sectioned plain-text material contract, not JSON.");
        builder.AppendLine("- # Title contains one short classroom-ready material title.");
        builder.AppendLine("- # Student Page contains a short student instruction, all requested numbered questions, and visible answer options under every question.");
        // States the unclamped `optionCount`. The example shape further down is built by
        // `BuildOptionShapeLines`, which limits the letters it shows to the range 2 to 6.
        builder.AppendLine($"- Each question must have exactly {optionCount} visible options.");
        builder.AppendLine("- Do not include answers, answer keys, or correct-answer marking in # Student Page.");
        builder.AppendLine(outputParts.IncludeSolutions
            ? "- # Solutions contains the same numbering and the correct option letter, with optional answer text only if helpful."
            : "- Omit # Solutions because solutions were not requested.");
        builder.AppendLine(outputParts.IncludeDidacticRemarks
            ? "- # Didactic Remarks gives concise practical classroom-use guidance for the teacher. Mention when/how to use the task in the lesson, how students can work with it, how answers can be discussed or justified, how weaker learners can be supported, how stronger learners can be challenged, and how the task connects to vocabulary, reading comprehension, or the lesson objective. Keep it concrete and classroom-practical, about 3-6 concise sentences."
            : "- Omit # Didactic Remarks because didactic remarks were not requested.");
        builder.AppendLine(outputParts.IncludeFocus
            ? "- # Focus Words contains one focus item per line. Use short explanations only when helpful. Include vocabulary, concepts, forms, key terms, or skills that are actually relevant to the generated task."
            : "- Omit # Focus Words because focus output was not requested.");
        // The warnings rule is written unconditionally. The `# Warnings` section is never
        // requested through output parts, only allowed when a real limitation exists.
        builder.AppendLine("- Use # Warnings only if there is a real limitation, conflict, missing source, source truncation, or uncertainty. If there is no real warning, omit # Warnings completely.");
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Multiple-choice stems and answer options");
        if (request.RequestedItemCount > 0)
        {
            builder.AppendLine($"- Create exactly {request.RequestedItemCount} numbered multiple-choice questions unless the source/context is insufficient; then create as many valid questions as possible and add a concrete warning.");
        }

        // The shape shows two sample questions, each followed by generated option lines. This lets
        // the letters match the requested count, for example A) to D) for four options.
        builder.AppendLine("- In # Student Page, use this shape:");
        builder.AppendLine("  Instruction.");
        // The blank line between the instruction and the first question is part of the shape the
        // model is asked to copy.
        builder.AppendLine();
        builder.AppendLine("  1. Question?");
        foreach (string optionLine in BuildOptionShapeLines(optionCount))
        {
            builder.AppendLine($"  {optionLine}");
        }

        builder.AppendLine();
        builder.AppendLine("  2. Question?");
        foreach (string optionLine in BuildOptionShapeLines(optionCount))
        {
            builder.AppendLine($"  {optionLine}");
        }
    }

    /// <summary>
    /// Writes the output contract for the plain-text multiple-choice test. It covers the list of
    /// `#` headings to use, the language rules per section, extra repair lines when the request is
    /// a repair attempt, and an optional self-check list. Only Title and Student Page are always
    /// listed; the other headings follow `outputParts`.
    /// </summary>
    private static void AppendSectionedPlainTextMultipleChoiceOutputInstructions(
        StringBuilder builder,
        AiTaskRequest request,
        AiOutputPartOptions outputParts,
        bool includeQualityCheck = true)
    {
        builder.AppendLine();
        // A repair attempt replaces the "Output contract:" header with a repair instruction. The
        // heading list and rules below are still written in both cases.
        builder.AppendLine(request.IsRepairAttempt
            ? "Repair the previous plain-text Multiple-Choice Test output."
            : "Output contract:");
        builder.AppendLine("Return plain text only.");
        builder.AppendLine("Do not return JSON.");
        builder.AppendLine("Use these technical section headings:");
        builder.AppendLine("# Title");
        builder.AppendLine("# Student Page");
        if (outputParts.IncludeSolutions)
        {
            builder.AppendLine("# Solutions");
        }

        if (outputParts.IncludeDidacticRemarks)
        {
            builder.AppendLine("# Didactic Remarks");
        }

        if (outputParts.IncludeFocus)
        {
            builder.AppendLine("# Focus Words");
        }

        builder.AppendLine();
        builder.AppendLine("Use # Warnings only if there is a real limitation, conflict, missing source, source truncation, or uncertainty.");
        builder.AppendLine("If there is no real warning, omit # Warnings completely.");
        // Says the `#` headings are technical markers. The language rules that follow apply to the
        // section contents, not the headings.
        builder.AppendLine("- Do not localize the section headings.");
        builder.AppendLine("- # Title contains one short classroom-ready material title.");
        builder.AppendLine("- Do not put instructions, questions, or answer options in # Title.");
        builder.AppendLine("- The instruction line in # Student Page uses the resolved student-facing instruction language.");
        builder.AppendLine("- Multiple-choice stems, examples, forms, and answer options use the resolved student-facing exercise language unless translation, mediation, or bilingual work was explicitly requested.");
        builder.AppendLine("- # Solutions content follows the resolved solution language.");
        builder.AppendLine("- # Didactic Remarks and any real # Warnings are teacher-facing.");

        // Repair lines restate the Student Page, Solutions, Didactic Remarks and Focus Words
        // expectations. The two "do not add" lines appear only for parts that were not requested.
        if (request.IsRepairAttempt)
        {
            builder.AppendLine("- # Title contains one short classroom-ready title.");
            builder.AppendLine("- Fix # Student Page so it contains the student instruction and all numbered multiple-choice questions with visible options.");
            builder.AppendLine("- Do not put the questions only in # Solutions.");
            builder.AppendLine("- Do not mark correct answers in # Student Page.");
            builder.AppendLine("- # Solutions contains only the answer key.");
            builder.AppendLine("- Do not copy or reprint the primary source text in # Student Page unless the teacher explicitly requested it. Keep only the instruction, numbered questions, and answer options.");
            builder.AppendLine("- # Didactic Remarks should give practical classroom-use guidance, not only describe what the task tests.");
            builder.AppendLine("- # Focus Words should use one relevant item per line.");
            if (!outputParts.IncludeDidacticRemarks)
            {
                builder.AppendLine("- Do not add # Didactic Remarks unless requested.");
            }

            if (!outputParts.IncludeFocus)
            {
                builder.AppendLine("- Do not add # Focus Words unless requested.");
            }
        }

        // Callers passing `includeQualityCheck` false get the contract without the silent-check
        // list. The default of true includes it.
        if (!includeQualityCheck)
        {
            return;
        }

        builder.AppendLine();
        // The eight check questions mirror the contract above. Checks 5 and 7 are phrased as
        // conditional on the part being requested, so they stay valid when those sections are
        // omitted.
        builder.AppendLine("Before returning the plain text, silently check:");
        builder.AppendLine("1. Does the output use the exact requested # section headings?");
        builder.AppendLine("2. Does # Title contain a short title?");
        builder.AppendLine("3. Does # Student Page contain a student instruction and numbered multiple-choice questions?");
        builder.AppendLine("4. Does every question have visible lettered options and no marked correct answer?");
        builder.AppendLine("5. Does # Solutions contain only the numbered answer key when solutions were requested?");
        builder.AppendLine("6. Are # Didactic Remarks practical for classroom use rather than only descriptive?");
        builder.AppendLine("7. Is # Focus Words formatted as one relevant item per line when requested?");
        builder.AppendLine("8. Is # Warnings omitted unless there is a real warning?");
    }

    /// <summary>
    /// Produces the option lines for the example shape, one per letter starting at A. The count is
    /// first limited to 2 to 6: 1 gives A and B, 4 gives A to D, and 9 gives A to F. The clamp only
    /// changes the local copy of the parameter.
    /// </summary>
    private static IReadOnlyList<string> BuildOptionShapeLines(int optionCount)
    {
        optionCount = Math.Clamp(optionCount, 2, 6);
        // `'A' + index` is an int, and the cast back to `char` gives consecutive capital letters
        // for indexes 0 to 5.
        return Enumerable.Range(0, optionCount)
            .Select(index => $"{(char)('A' + index)}) Option")
            .ToList();
    }

    /// <summary>
    /// Appends rules for matching tasks: an instruction, two unmatched sides, and a key in
    /// `solution`. The example shape is fixed at three items per side, and the source line is added
    /// only when `HasUsableContext` accepts the bundle.
    /// </summary>
    private static void AppendMatchingDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request, ContextBundle contextBundle)
    {
        var outputParts = AiOutputPartOptions.FromRequest(request);
        // This opening line is shared word for word with the who-says-what rules, which use the
        // same `studentPage`/`solution` mapping model.
        builder.AppendLine("- For Matching or Who Says What, studentPage must include the classroom instruction and all matchable student-facing items. solution must provide the mapping.");
        builder.AppendLine("- For Matching, studentPage must contain two unmatched sides or matchable items without answer leakage.");
        builder.AppendLine("- Acceptable shape:");
        builder.AppendLine("  Instruction.");
        builder.AppendLine("  Left side:");
        builder.AppendLine("  1. Item");
        builder.AppendLine("  2. Item");
        builder.AppendLine("  3. Item");
        builder.AppendLine();
        builder.AppendLine("  Right side:");
        builder.AppendLine("  A. Match");
        builder.AppendLine("  B. Match");
        builder.AppendLine("  C. Match");
        builder.AppendLine("- solution contains the mapping, e.g. 1-A, 2-C, 3-B.");
        builder.AppendLine("- Do not reveal the correct match in studentPage.");
        builder.AppendLine("- Do not write arrows to the correct answer in studentPage.");
        builder.AppendLine("- studentPage structure: short instruction, then two clearly separate sides to match.");
        builder.AppendLine("- Preferred format: left side uses letters (A., B., C.) and right side uses numbers (1., 2., 3.).");
        builder.AppendLine("- The right side may be shuffled. Do not put correct pair mappings in studentPage.");
        builder.AppendLine("- solution contains only the mapping, for example A-2, B-1, C-3, or numbered equivalents.");
        builder.AppendLine("- Matching items should be terms to definitions, people to actions, concepts to examples, causes to effects, or source-based equivalents.");
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Matching entries on both sides");
        // A non-positive count writes no pair-count line. A positive one asks for exactly that
        // many pairs, with a warning when the source cannot support them.
        if (request.RequestedItemCount > 0)
        {
            builder.AppendLine($"- Create exactly {request.RequestedItemCount} matching pairs unless source/context is insufficient; then create as many valid pairs as possible and add a real warning.");
        }

        builder.AppendLine(outputParts.IncludeSolutions
            ? "- solution is a concise matching key only."
            : "- solution is empty because solutions were not requested.");
        builder.AppendLine("- Do not create gap-fill blanks, multiple-choice options, or ordinary open questions.");
        if (HasUsableContext(contextBundle))
        {
            builder.AppendLine("- Use source terms, people, actions, concepts, or facts where relevant and keep them level-appropriate.");
        }
    }

    /// <summary>
    /// Appends rules for true/false statements. It switches the label example to a three-way set
    /// including "not in text" when the request asks for that variant.
    /// </summary>
    private static void AppendTrueFalseDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request)
    {
        var outputParts = AiOutputPartOptions.FromRequest(request);
        // The three-way variant is chosen when `ContainsAnyMaterialSignal` matches one of the
        // English, French or German phrases. It is also chosen when the
        // `SourceRegistryMicroWizardId` parameter equals `true-false-not-in-text`, ignoring case.
        // Either condition alone is enough.
        bool notInTextRequested = ContainsAnyMaterialSignal(
                request,
                "not in text",
                "pas dans le texte",
                "nicht im text")
            || string.Equals(
                GetParameter(request, "SourceRegistryMicroWizardId"),
                "true-false-not-in-text",
                StringComparison.OrdinalIgnoreCase);

        builder.AppendLine("- For True / False / Not in Text, studentPage must include the classroom instruction and all requested numbered statements with visible labels/options.");
        builder.AppendLine("- studentPage structure: short instruction, then numbered source-based declarative statements, not ordinary questions.");
        builder.AppendLine(notInTextRequested
            ? "- Use visible response labels such as Vrai / Faux / Pas dans le texte, True / False / Not in Text, or the language-policy equivalent."
            : "- Use visible response labels such as Vrai / Faux, True / False, Richtig / Falsch, or the language-policy equivalent.");
        builder.AppendLine("- Do not reveal the correct labels in studentPage.");
        builder.AppendLine("- False items should have a brief correction in solution when feasible.");
        builder.AppendLine("- For beginner French, keep statements short and concrete.");
        AppendStudentTaskLanguageSubtypeRule(builder, request, "True/False statements");
        if (request.RequestedItemCount > 0)
        {
            // Uses the soft "about" wording, so the model may deviate from the count where the
            // source does not allow it.
            builder.AppendLine($"- Create about {request.RequestedItemCount} statements, using the exact count where feasible.");
        }

        builder.AppendLine(outputParts.IncludeSolutions
            ? "- solution contains numbered labels only, plus brief corrections for false statements."
            : "- solution is empty because solutions were not requested.");
        builder.AppendLine("- Do not create multiple-choice, gap-fill, matching, sequencing, note-taking, or open-question output.");
    }

    /// <summary>
    /// Appends rules for short-answer questions. It includes the teacher's French question-form
    /// constraints and a solution line shaped by whether full-sentence answers are required.
    /// </summary>
    private static void AppendShortAnswerDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request)
    {
        var outputParts = AiOutputPartOptions.FromRequest(request);
        builder.AppendLine("- For Short Answer tasks, studentPage must include the classroom instruction and all requested numbered short-answer questions or prompts.");
        builder.AppendLine("- studentPage structure: short instruction, then real numbered short-answer questions.");
        builder.AppendLine("- Expected answers are short: names, times, places, one-word answers, short phrases, or simple sentences only when requested.");
        builder.AppendLine("- Beginner foreign language: prefer simple direct prompts, sentence completions, or recognition-style questions guided by the proficiency contract.");
        // Adds zero, one or two constraint lines depending on the teacher's must-have and
        // must-not-have settings.
        AppendQuestionStyleConstraintRules(builder, request);
        builder.AppendLine("- Keep source vocabulary and stay source-based when source context is available.");
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Short-answer questions");
        if (request.RequestedItemCount > 0)
        {
            builder.AppendLine($"- Create exactly {request.RequestedItemCount} numbered short-answer questions unless source/context is insufficient; then create as many valid questions as possible and add a real warning.");
        }

        // Three outcomes: no solutions gives the empty-solution line; solutions with
        // `RequireFullSentenceAnswers` asks for full-sentence answers; otherwise a short key. The
        // full-sentence flag has no effect when solutions are off.
        builder.AppendLine(outputParts.IncludeSolutions
            ? (request.RequireFullSentenceAnswers
                ? "- solution contains only the answer key, using simple full-sentence answers."
                : "- solution contains only a short answer key.")
            : "- solution is empty because solutions were not requested.");
        builder.AppendLine("- Do not create multiple-choice options, gap-fill blanks, matching pairs, sequencing, or note-taking fields.");
    }

    /// <summary>
    /// Appends rules for open questions. It asks for numbered questions on the student page with
    /// model answers under the same numbers in `solution`, and applies the same question-style
    /// constraints and full-sentence switch as short answer.
    /// </summary>
    private static void AppendOpenQuestionsDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request)
    {
        var outputParts = AiOutputPartOptions.FromRequest(request);
        builder.AppendLine("- For Open Questions, studentPage must include the classroom instruction and all requested numbered open questions.");
        builder.AppendLine("- Do not put the open questions only in solution.");
        builder.AppendLine("- For Open Questions, studentPage must contain:");
        builder.AppendLine("  Instruction.");
        builder.AppendLine("  1. Open question?");
        builder.AppendLine("  2. Open question?");
        builder.AppendLine("  3. Open question?");
        builder.AppendLine("  ...");
        builder.AppendLine("- solution contains matching model answers with the same numbering.");
        // Paired with the numbered example shape to keep the model from returning a single sample
        // question in place of the requested set.
        builder.AppendLine("- Do not return only one example question when more were requested.");
        builder.AppendLine("- studentPage structure: short instruction, then real numbered open questions.");
        builder.AppendLine("- Questions may be broader than short-answer questions, but stay source-based unless the teacher asks for opinion or reflection.");
        builder.AppendLine("- Exercise explanation, reasoning or argument with source/subject justification. Normally expect multiple sentences rather than a recalled phrase; model answers should show that reasoning. Adapt language complexity to the learner profile.");
        builder.AppendLine("- Beginner foreign-language tasks: keep wording simple and do not force long answers unless requested.");
        AppendQuestionStyleConstraintRules(builder, request);
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Open questions");
        if (request.RequestedItemCount > 0)
        {
            builder.AppendLine($"- Create about {request.RequestedItemCount} numbered questions, using the exact count where feasible.");
        }

        // Same three-way choice as short answer, but the no-full-sentence case asks for model
        // answers aligned to question numbers rather than a short key.
        builder.AppendLine(outputParts.IncludeSolutions
            ? (request.RequireFullSentenceAnswers
                ? "- solution contains model answers in simple full sentences."
                : "- solution contains expected/model answers aligned to the question numbers.")
            : "- solution is empty because solutions were not requested.");
        builder.AppendLine("- Do not create multiple-choice, gap-fill, matching, sequencing, or note-taking fields.");
    }

    /// <summary>
    /// Writes each French question-form constraint independently. A request can get the est-ce que
    /// line, the no-inversion line, both, or neither.
    /// </summary>
    private static void AppendQuestionStyleConstraintRules(StringBuilder builder, AiTaskRequest request)
    {
        if (TeacherMustHaveEstCeQue(request))
        {
            builder.AppendLine("- Teacher must-have: all French question stems must use 'est-ce que' where a question form is needed.");
        }

        if (TeacherMustNotHaveInversion(request))
        {
            builder.AppendLine("- Teacher must-not-have: do not use inversion forms such as mange-t-il, va-t-elle, a-t-il, est-il, or prend-elle.");
        }
    }

    /// <summary>
    /// Writes the speaker-analysis section for who-says-what. It shows the mode, the speaker
    /// labels, an optional warning and optional candidate lines, and ends with a blank separator
    /// line. It writes nothing unless both guards pass.
    /// </summary>
    private static void AppendSpeakerAnalysisPromptSection(
        StringBuilder builder,
        AiTaskRequest request,
        MaterialOutputSkeleton? dedicatedSkeleton)
    {
        // Returns early unless the skeleton id is `who-says-what-v0` and `SpeakerPrepassEnabled`
        // equals "True", both ignoring case, so "true" also passes. A null skeleton makes the id
        // null, and the id comparison then fails.
        if (!string.Equals(dedicatedSkeleton?.Id, "who-says-what-v0", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(GetParameter(request, "SpeakerPrepassEnabled"), bool.TrueString, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The literal "None" is the last candidate passed, and it is the same literal tested below
        // to add the no-speakers line. The two must stay in step for an unset mode to trigger that
        // line.
        string mode = FirstNonEmpty(GetParameter(request, "SpeakerPrepassMode"), "None");
        // Suggested labels are passed before detected speakers, with "none" as the last candidate.
        // That value is interpolated directly into the "Use these speaker labels" line.
        string labels = FirstNonEmpty(
            GetParameter(request, "SpeakerPrepassSuggestedSpeakerLabels"),
            GetParameter(request, "SpeakerPrepassDetectedSpeakers"),
            "none");
        // This flag only changes the "Dialogue detected" yes/no text. It does not stop the section
        // from being written.
        bool canWhoSaysWhat = string.Equals(
            GetParameter(request, "SpeakerPrepassCanCreateWhoSaysWhat"),
            bool.TrueString,
            StringComparison.OrdinalIgnoreCase);
        string warning = GetParameter(request, "SpeakerPrepassWarning");

        builder.AppendLine("SPEAKER ANALYSIS:");
        builder.AppendLine($"- Dialogue detected: {(canWhoSaysWhat ? "yes" : "no")}");
        builder.AppendLine($"- Speaker cue mode: {mode}");
        builder.AppendLine($"- Use these speaker labels: {labels}.");
        builder.AppendLine("- If speaker labels are generic, use them exactly.");
        builder.AppendLine("- If speaker labels are inferred, use Speaker A / Speaker B and add a warning.");
        builder.AppendLine("- Create Who Says What items only from utterances that can reasonably be attributed to a speaker.");
        if (!string.IsNullOrWhiteSpace(warning))
        {
            builder.AppendLine($"- Warning to include if relevant: {warning}");
        }
        if (string.Equals(mode, "None", StringComparison.OrdinalIgnoreCase))
        {
            builder.AppendLine("- If no distinguishable speaker turns exist, return a clear warning rather than inventing mappings.");
        }

        // Candidate lines are trimmed and placed under their own heading after a blank line. When
        // the parameter is blank, the heading is not written at all.
        string candidateLines = GetParameter(request, "WhoSaysWhatCandidatePromptLines");
        if (!string.IsNullOrWhiteSpace(candidateLines))
        {
            builder.AppendLine();
            builder.AppendLine("WHO SAYS WHAT CANDIDATES:");
            builder.AppendLine("Use these source-derived speaker/utterance candidates. Build the task from them. Do not invent different speaker mappings.");
            builder.AppendLine(candidateLines.Trim());
        }

        builder.AppendLine();
    }

    /// <summary>
    /// Appends rules for who-says-what: quoted utterances on the student page, speaker answers only
    /// in `solution`, and label handling that matches the speaker-analysis section.
    /// </summary>
    private static void AppendWhoSaysWhatDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request, ContextBundle contextBundle)
    {
        var outputParts = AiOutputPartOptions.FromRequest(request);
        builder.AppendLine("- For Matching or Who Says What, studentPage must include the classroom instruction and all matchable student-facing items. solution must provide the mapping.");
        builder.AppendLine("- For Who Says What, studentPage must contain student-facing utterances/questions without revealing the speaker answers.");
        builder.AppendLine("- Acceptable shape:");
        builder.AppendLine("  Instruction.");
        builder.AppendLine("  1. \"Utterance or quote\" - Who says this?");
        builder.AppendLine("  2. \"Utterance or quote\" - Who says this?");
        builder.AppendLine("  ...");
        builder.AppendLine("- solution contains the speaker mapping, e.g. 1. Anna, 2. Mathilde.");
        builder.AppendLine("- Do not write the speaker answer next to the quote in studentPage.");
        builder.AppendLine("- studentPage structure: 'Qui dit quoi ?' / Who says what, then quoted utterances or clear statements to match to speakers.");
        builder.AppendLine("- Valid formats: numbered 'Qui dit : \"...\" ?' items, or a speaker list plus numbered statements.");
        builder.AppendLine("- Include at least two student-visible speaker items. Do not put solution mappings in studentPage.");
        builder.AppendLine("- solution contains only mappings, for example '1. Margo', '2. Jean'.");
        builder.AppendLine("- Create attributed utterance items only. Do not ask general comprehension questions, open questions, or 'what does X say?' answer tasks.");
        // Refers to the `SPEAKER ANALYSIS` heading written by
        // `AppendSpeakerAnalysisPromptSection`. Renaming that heading would leave this rule
        // pointing at nothing.
        builder.AppendLine("- Use the speaker labels from SPEAKER ANALYSIS exactly when they are provided.");
        builder.AppendLine("- Recognize named or generic source labels such as '**Margo :**', 'Margo:', 'Speaker 1:', 'S1:', 'Person A:', 'A:', 'Interviewer:', 'Student:', or 'Teacher:'.");
        builder.AppendLine("- If the transcript uses Speaker 1 / Speaker 2, S1 / S2, Person A / Person B, or A / B, keep those labels. If labels were inferred, use Speaker A / Speaker B.");
        builder.AppendLine("- If no distinguishable speakers exist, return a warning and do not invent impossible speaker mappings.");
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Who-says-what utterances/statements");
        if (request.RequestedItemCount > 0)
        {
            // A positive count asks for exactly that many speaker items. A count of zero or less
            // leaves it open.
            builder.AppendLine($"- Create exactly {request.RequestedItemCount} speaker items unless source/context is insufficient; then create as many valid items as possible and add a real warning.");
        }

        builder.AppendLine(outputParts.IncludeSolutions
            ? "- solution is a concise speaker mapping key only."
            : "- solution is empty because solutions were not requested.");
        builder.AppendLine("- Do not create general comprehension questions, multiple-choice, gap-fill, sequencing, or note-taking table output.");
        if (HasUsableContext(contextBundle))
        {
            builder.AppendLine("- Use speakers and utterances/statements supported by the source. If no clear speakers exist, warn instead of inventing unusable speaker mappings.");
        }
    }

    /// <summary>
    /// Appends rules for sequencing. The student page holds lettered, unordered events, and
    /// `solution` holds only the correct order. A chronology warning line is added when
    /// `HasUsableContext` accepts the bundle.
    /// </summary>
    private static void AppendSequencingDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request, ContextBundle contextBundle)
    {
        var outputParts = AiOutputPartOptions.FromRequest(request);
        builder.AppendLine("- For Sequencing, studentPage must include the classroom instruction and all requested orderable events/statements. solution must provide the correct order.");
        builder.AppendLine("- studentPage structure: short instruction, then unordered event/action statements labelled A., B., C., D.");
        builder.AppendLine("- studentPage must not contain 'Ordre correct', 'correct order', 'Reihenfolge', or the answer order.");
        builder.AppendLine("- Events should be source-based and orderable. Do not create ordinary questions.");
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Sequencing event/action statements");
        if (request.RequestedItemCount > 0)
        {
            // Here the item count means events, labelled from A onward. For example, 5 means
            // events A to E, and the solution then gives an order of those five letters.
            builder.AppendLine($"- Requested item count means number of events. Create exactly {request.RequestedItemCount} unordered events, labelled A through the needed final letter. If the source is insufficient, create as many as possible and add a warning.");
        }

        builder.AppendLine(outputParts.IncludeSolutions
            ? "- solution contains only the correct order, for example 'Ordre correct: C, A, D, B'."
            : "- solution is empty because solutions were not requested.");
        builder.AppendLine("- Do not create multiple-choice, gap-fill, speaker matching, or note-taking fields.");
        if (HasUsableContext(contextBundle))
        {
            builder.AppendLine("- If chronology cannot be verified from the source, add a warning for teacher review.");
        }
    }
}
