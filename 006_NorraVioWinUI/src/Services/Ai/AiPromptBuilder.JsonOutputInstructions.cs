/*
 * Appends instruction text to a shared StringBuilder that becomes part of an AI prompt, telling
 * the model which JSON shape to return and how to fill each field. There are three output
 * families: a seven-field material object, a GapPlan object whose items the application renders
 * itself, and a worksheet object with typed sections. Most methods first derive
 * AiOutputPartOptions from the request and use its flags to choose, field by field, between a
 * "fill this" sentence and a "keep this empty" sentence. Per-task rule blocks (three-level
 * versions, multiple choice, fill-in-the-gap, Focus, French comprehension) sit next to these. Lean
 * variants give the same contract in shorter, bulleted wording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiPromptBuilder
{
        /// <summary>
        /// Writes the bullet rules for the three-level (Support, Standard, Challenge) skeleton.
        /// Fixed rules on shape and level roles come first, then the student-language rule. Next,
        /// one either/or sentence for each of four output parts. Last, a sentence that depends on
        /// whether the context bundle holds usable source material.
        /// </summary>
        private static void AppendThreeLevelVersionDedicatedSkeletonRules(
        StringBuilder builder,
        AiTaskRequest request,
        ContextBundle contextBundle)
    {
        // Computed once and reused for the four either/or choices below, so every choice reflects
        // the same request.
        var outputParts = AiOutputPartOptions.FromRequest(request);

        builder.AppendLine("- Purpose: create three differentiated versions of a task/material: Support/Easier, Standard, and Challenge/More difficult.");
        builder.AppendLine("- studentPage shape: 'Three-Level Version: [topic/task]' followed by Level 1 - Support, Level 2 - Standard, and Level 3 - Challenge.");
        builder.AppendLine("- Always produce exactly three levels unless the teacher explicitly asks otherwise.");
        builder.AppendLine("- Keep the same core learning objective across all levels. Do not make unrelated tasks.");
        builder.AppendLine("- Level 1 simplifies language, reduces complexity, and adds scaffolds or sentence starters.");
        builder.AppendLine("- Level 2 matches normal class expectation.");
        builder.AppendLine("- Level 3 adds complexity, transfer, explanation, justification, or challenge.");
        builder.AppendLine("- If adapting an existing material, preserve its core content.");
        // Builds a sentence from this label and the material content language in the final
        // language contract, so the level headings and scaffolds are held to that language.
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Three-level headings, task text, and scaffolds");
        // When solutions are off, the model is told the field is empty, not merely told to skip
        // it. This keeps the solution key present but blank.
        builder.AppendLine(outputParts.IncludeSolutions
            ? "- solution contains answer/support notes for the levels when requested."
            : "- solution is empty because solutions were not requested.");
        builder.AppendLine(outputParts.IncludeFocus
            ? "- vocabulary contains focus terms or differentiation support terms / Focus content."
            : "- vocabulary stays empty unless the teacher explicitly requested focus terms.");
        builder.AppendLine(outputParts.IncludeDidacticRemarks
            ? "- didacticRemarks may briefly explain the differentiation choices."
            : "- didacticRemarks is empty unless requested.");
        builder.AppendLine(outputParts.IncludeTeacherNotes
            ? "- teacherNotes contains only explicitly requested teacher-facing support."
            : "- teacherNotes is empty unless requested.");
        // The contextBundle is consulted only here. Without usable context, the instruction text
        // embeds the warning from BuildNoSourceWarning, so the model can copy it verbatim into its
        // warnings.
        builder.AppendLine(HasUsableContext(contextBundle)
            ? "- Preserve the core content of the provided source/material."
            : "- If no existing task/material is available, create three topic-based task versions and add this warning when adaptation was expected: " + BuildNoSourceWarning(request));

    }
    /// <summary>
    /// Lean multiple-choice rules. The shape sample, the option count, the uniqueness rule, an
    /// optional French language rule, optional exact counts, the distractor rule and the solution
    /// wording are appended in that order.
    /// </summary>
    private static void AppendMultipleChoiceRulesLean(StringBuilder builder, AiTaskRequest request)
    {
        var outputParts = AiOutputPartOptions.FromRequest(request);
        // Only a positive SecondaryItemCount is used; null, zero or negative falls back to 3. For
        // example, SecondaryItemCount 4 yields "exactly 4 visible options", while null yields
        // "exactly 3".
        var optionCount = request.SecondaryItemCount is > 0 ? request.SecondaryItemCount.Value : 3;

        builder.AppendLine("- For Multiple Choice, studentPage must include the classroom instruction and all requested numbered questions, each with the requested number of visible answer options.");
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
        builder.AppendLine("- Create numbered multiple-choice questions with visible answer options.");
        builder.AppendLine("- Ask each question about a different fact, detail, concept, or source statement. Do not ask two questions that test the same answer or the same fact in slightly different wording.");
        // Adds its lines only when the request looks French. Otherwise it appends nothing.
        AppendForeignLanguageMultipleChoiceLanguageRule(builder, request);
        // A count line appears only for a positive RequestedItemCount. The wording explicitly
        // accepts small counts so the model does not pad the output to a longer list.
        if (request.RequestedItemCount > 0)
        {
            builder.AppendLine($"- Create exactly {request.RequestedItemCount} questions. Small counts such as 1, 2, 3, 4, or 5 are valid complete outputs.");
        }
        // Repeats the count only when the teacher set it. With the fallback of 3, this line is
        // left out, so the counter-instruction about four options also does not appear.
        if (request.SecondaryItemCount is > 0)
        {
            builder.AppendLine($"- Each question has exactly {request.SecondaryItemCount} options. Do not assume there must always be four options.");
        }

        builder.AppendLine("- Use plausible distractors and one clearly correct answer unless requested otherwise.");
        builder.AppendLine(outputParts.IncludeSolutions
            ? "- solution is a matching numbered answer key."
            : "- solution is empty because solutions were not requested.");
        builder.AppendLine("- Do not use gap-fill blanks as the main format.");
    }

    /// <summary>
    /// Shared helper that turns a caller-chosen label into one language rule. For example, the
    /// label "Fill-in-the-gap sentence content and blanks" becomes "- Fill-in-the-gap sentence
    /// content and blanks must be in simple &lt;material content language&gt; unless explicitly
    /// requested otherwise."
    /// </summary>
    private static void AppendStudentTaskLanguageSubtypeRule(StringBuilder builder, AiTaskRequest request, string label)
    {
        var language = RequireFinalLanguageContract(request).MaterialContentLanguage;
        builder.AppendLine($"- {label} must be in simple {language} unless explicitly requested otherwise.");
    }

    /// <summary>
    /// Takes the options from the caller instead of deriving them, so the caller must pass options
    /// built from the same request. When Focus is off, exactly one line is written and the method
    /// returns.
    /// </summary>
    private static void AppendFocusRulesLean(StringBuilder builder, AiTaskRequest request, AiOutputPartOptions outputParts)
    {
        if (!outputParts.IncludeFocus)
        {
            // When didactic remarks are still produced, the model gets a softer "keep empty"
            // wording. When they are not, it is told the vocabulary value must be [] and is barred
            // from generating any Focus-like content.
            builder.AppendLine(outputParts.ProduceDidacticRemarks
                ? "- Focus/vocabulary field: keep empty unless explicitly requested elsewhere by the teacher."
                : "- Focus/vocabulary field: keep vocabulary as [] and do not generate Focus, vocabulary, key concepts, or focus-support notes.");
            return;
        }

        builder.AppendLine("- Focus uses the JSON vocabulary array for v0. It may contain vocabulary, grammar focus, key concepts, dates, terms, or source-evidence cues.");
        // Blank or whitespace-only ItemsText adds nothing. Any real text makes the model carry the
        // teacher's items into the vocabulary field.
        if (!string.IsNullOrWhiteSpace(request.ItemsText))
        {
            builder.AppendLine("- Represent teacher-provided Items / focus in the vocabulary/Focus field. Preserve exact teacher terms where possible and concise.");
        }

        builder.AppendLine("- Do not automatically place Focus content in studentPage.");
        // The visibility flag decides whether Focus items may appear in studentPage at all. In the
        // teacher-only case, they live only in the vocabulary array.
        builder.AppendLine(outputParts.FocusVisibleToStudents
            ? "- Focus is student-visible: include a short support section in studentPage and mirror concise focus items in vocabulary."
            : "- Focus is teacher-only: put focus items in vocabulary only; do not reveal the focus list or answers in studentPage.");
        builder.AppendLine("- For vocabulary tests/quizzes/checks, do not reveal the vocabulary answer list in studentPage.");
        builder.AppendLine("- Keep focus concise; do not dump long lists.");
    }

    /// <summary>
    /// Decides by keyword whether the request concerns French, without consulting the resolved
    /// language contract. Subject, classroom name and two request parameters are joined with
    /// spaces; string.Join treats null entries as empty, so missing values just shorten the text.
    /// </summary>
    private static void AppendForeignLanguageMultipleChoiceLanguageRule(StringBuilder builder, AiTaskRequest request)
    {
        var context = string.Join(" ", new[]
        {
            request.Subject,
            request.ClassroomName,
            GetParameter(request, "MaterialType"),
            GetParameter(request, "TextComprehensionTaskType")
        });
        // Matching is a case-insensitive substring test. A subject such as "Französisch" matches
        // through "Franz", and a classroom name containing one of the three markers also counts.
        if (!context.Contains("French", StringComparison.OrdinalIgnoreCase)
            && !context.Contains("Franz", StringComparison.OrdinalIgnoreCase)
            && !context.Contains("français", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        builder.AppendLine("- French comprehension multiple choice: question stems and answer options should normally be simple French based on the source. Instructions may use classroom language. Do not translate stems/options into German or English unless explicitly requested.");
        // The listening sub-rule is nested inside the French check, so a non-French listening
        // request never receives it.
        if (IsListeningComprehensionRequest(request))
        {
            builder.AppendLine("- French listening MC at A1: use sentence completions or simple non-inversion patterns; avoid 'va-t-il', 'mange-t-il', 'a-t-il', and similar inversion.");
        }
    }

    /// <summary>
    /// Lean fill-in-the-gap rules. A repair attempt relaxes the count and one-blank rules into
    /// goals that allow warnings. A foreign-language request adds target-language purity rules.
    /// Usable context adds a final line about source vocabulary.
    /// </summary>
    private static void AppendFillInTheGapRulesLean(StringBuilder builder, AiTaskRequest request, ContextBundle contextBundle)
    {
        var outputParts = AiOutputPartOptions.FromRequest(request);
        builder.AppendLine("- Create a complete fill-in-the-gap exercise in studentPage using plain blanks like _____.");
        if (request.RequestedItemCount > 0)
        {
            // On repair, the exact count becomes a target. Usable items are kept, and a small
            // mismatch is reported as a warning instead of being forced.
            builder.AppendLine(request.IsRepairAttempt
                ? $"- Repair toward {request.RequestedItemCount} numbered blanks/items, but preserve usable items and add a concrete warning if a minor count mismatch remains."
                : $"- studentPage has exactly {request.RequestedItemCount} numbered blanks/items.");
        }
        builder.AppendLine(request.IsRepairAttempt
            ? "- Each item should have enough sentence/question context to solve its blank. Prefer one blank per item; keep a mapped multi-blank item only when it is clearer than splitting and add a warning."
            : "- Each item has enough sentence/question context to solve one blank; do not put answers in blanks.");
        // Only for foreign-language exercises: each sentence must be entirely in the resolved
        // student task language apart from its blank.
        if (IsForeignLanguageExerciseRequest(request))
        {
            var targetLanguage = ResolveStudentTaskLanguageName(request);
            builder.AppendLine($"- Each gap-fill sentence must be a complete {targetLanguage} sentence except for the blank.");
            builder.AppendLine("- Do not insert classroom-language words or translated vocabulary into target-language sentences unless explicitly requested.");
        }

        builder.AppendLine("- Preserve the teacher's requested target type using only teacher instructions, Focus items, must-haves, must-not-haves, and selected source/context as subject-content sources.");
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Fill-in-the-gap sentence content and blanks");
        builder.AppendLine(outputParts.IncludeSolutions
            ? "- solution uses matching numbering and gives only the correct completed forms/answers."
            : "- solution is empty because solutions were not requested.");
        // The vocabulary wording asks for base forms, so the Focus list does not just repeat the
        // inflected answers found in solution.
        builder.AppendLine(outputParts.IncludeFocus
            ? "- vocabulary lists base forms/key words, not only conjugated answer forms."
            : "- vocabulary stays [] because Focus/vocabulary was not requested.");
        if (HasUsableContext(contextBundle))
        {
            builder.AppendLine("- Use source vocabulary/situations where relevant and keep answer choices aligned to explicit teacher/source constraints.");
        }
    }
        /// <summary>
        /// Returns whether French is the target language. A resolved contract is authoritative: its
        /// TargetLanguage is compared via SameLanguage, with MaterialContentLanguage used when the
        /// target is null. In that case the keyword search is skipped entirely.
        /// </summary>
        private static bool IsFrenchTarget(AiTaskRequest request)
    {
        var contract = request.FinalResolvedLanguageContract;
        if (contract is not null)
        {
            return SameLanguage(contract.TargetLanguage ?? contract.MaterialContentLanguage, "French");
        }

        // Without a contract, five values are searched, which adds ResolvedTargetLanguage to the
        // four used by the multiple-choice check.
        var context = string.Join(" ", new[] { request.Subject, request.ClassroomName, GetParameter(request, "MaterialType"), GetParameter(request, "TextComprehensionTaskType"), GetParameter(request, "ResolvedTargetLanguage") });
        // Because "fran" is also tested, any value containing those four letters in any case
        // counts as French. This already covers the "Franz" and "francais" matches.
        return context.Contains("French", StringComparison.OrdinalIgnoreCase)
            || context.Contains("Franz", StringComparison.OrdinalIgnoreCase)
            || context.Contains("francais", StringComparison.OrdinalIgnoreCase)
            || context.Contains("fran", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Lean material schema with the seven fixed fields. Global JSON rules come first, then one
    /// either/or line for each optional field, and then a single-line JSON sample.
    /// </summary>
    private static void AppendMaterialJsonOutputInstructionsLean(StringBuilder builder, AiTaskRequest request)
    {
        var outputParts = AiOutputPartOptions.FromRequest(request);
        builder.AppendLine();
        builder.AppendLine("JSON schema:");
        builder.AppendLine("- Return valid JSON only. No Markdown or commentary.");
        // Raw line breaks inside a quoted value would make the reply invalid JSON, so the model is
        // told to write them as the two characters backslash and n.
        builder.AppendLine("- Escape line breaks inside JSON string values as \\n. Do not place raw unescaped line breaks inside a quoted JSON string.");
        builder.AppendLine("- Always include: title, studentPage, solution, didacticRemarks, teacherNotes, vocabulary, warnings.");
        builder.AppendLine("- Write the complete generated student activity in studentPage.");
        builder.AppendLine("- studentPage must include the student-facing instruction and the actual numbered tasks/items, not only a heading or short instruction.");
        builder.AppendLine("- studentPage = student tasks only; solution = answers only if requested.");
        builder.AppendLine("- vocabulary and warnings must be JSON arrays. Use [] when empty; do not use a string.");
        // When didactic remarks are off, one line pins three fields to empty values. Without the
        // placeholder ban, the model could write "not requested" text into them.
        if (!outputParts.ProduceDidacticRemarks)
        {
            builder.AppendLine("- ProduceDidacticRemarks=false: didacticRemarks=\"\", teacherNotes=\"\", vocabulary=[]. Do not write 'not requested' placeholders.");
        }
        builder.AppendLine(outputParts.IncludeFocus ? "- vocabulary = Focus content. Respect focus visibility rules above." : "- vocabulary = [].");
        // A missing IntendedSkeletonId becomes an empty string, so IsThirdWaveSkeleton always
        // receives a non-null id.
        var requestedSkeletonId = GetParameter(request, "IntendedSkeletonId") ?? string.Empty;
        // Three outcomes: solutions off gives "keep empty"; solutions on with a third-wave
        // skeleton gives a conditional fill; otherwise the model is told to fill matching answers.
        builder.AppendLine(outputParts.IncludeSolutions
            ? (IsThirdWaveSkeleton(requestedSkeletonId) ? "- Fill solution only when this skeleton is used as a student activity or teacher support was requested." : "- Fill solution with matching answers.")
            : "- Keep solution empty.");
        builder.AppendLine(outputParts.IncludeTeacherNotes ? "- Fill teacherNotes." : "- Keep teacherNotes empty.");
        builder.AppendLine(outputParts.IncludeDidacticRemarks ? "- Fill didacticRemarks." : "- Keep didacticRemarks empty.");
        builder.AppendLine("- warnings = real warnings only.");
        // The same seven fields as the full schema, written on one line to keep the lean prompt
        // short.
        builder.AppendLine("{\"title\":\"string\",\"studentPage\":\"string\",\"solution\":\"string\",\"didacticRemarks\":\"string\",\"teacherNotes\":\"string\",\"vocabulary\":[\"string\"],\"warnings\":[\"string\"]}");
    }
    /// <summary>
    /// Full material schema. The optional fragments list receives the name of each rule block
    /// appended, and the null-conditional Add skips this recording when the caller passes no list.
    /// </summary>
    private static void AppendMaterialJsonOutputInstructions(
        StringBuilder builder,
        AiTaskRequest request,
        List<string>? fragments = null)
    {
        var outputParts = AiOutputPartOptions.FromRequest(request);
        fragments?.Add("StructuredJsonRules");
        // Fill-in-the-gap requests switch to the GapPlan contract and return at once, so none of
        // the material rules below reach such a prompt.
        if (IsFillInTheGapRequest(request))
        {
            fragments?.Add("GapFillPlanJsonRules");
            AppendGapFillPlanJsonOutputInstructions(builder, request);
            return;
        }
        // The requested-output-parts section is written before the JSON rules, so the later
        // either/or lines follow a stated list of requested parts.
        AppendRequestedOutputPartsSection(builder, request);
        if (!outputParts.ProduceDidacticRemarks)
        {
            builder.AppendLine("ProduceDidacticRemarks=false: generate only the student-facing task/activity and solutions. Keep didacticRemarks and teacherNotes empty strings, keep vocabulary as [], and do not add explanatory placeholders.");
        }
        builder.AppendLine("Return valid JSON only. Do not wrap the JSON in Markdown. Do not include commentary before or after the JSON.");
        builder.AppendLine("Escape only JSON-required characters such as quotation marks and newlines.");
        // All fields are always present so that any consumer reading the reply finds every key.
        // Unrequested parts hold empty values instead of being left out.
        builder.AppendLine("Always return all schema fields for compatibility.");
        builder.AppendLine("If an output part was not requested, return an empty string or empty array for that field.");
        builder.AppendLine(outputParts.IncludeFocus ? "Use the vocabulary array as Focus content in v0. Keep it concise and do not automatically duplicate it into studentPage unless Focus is student-visible." : "Keep vocabulary empty.");
        builder.AppendLine("Do not omit studentPage.");
        // Adds the shared studentPage definition between the "do not omit" rule and the solution
        // separation rule.
        AppendStudentPageSemantics(builder);
        builder.AppendLine("Do not put student tasks into solution.");
        builder.AppendLine(outputParts.IncludeSolutions ? "If solutions are requested, solution contains answers only." : "If solutions were not requested, keep solution empty.");
        builder.AppendLine(outputParts.IncludeTeacherNotes ? "Fill teacherNotes because teacher notes were requested." : "Keep teacherNotes empty because teacher notes were not requested.");
        builder.AppendLine(outputParts.IncludeDidacticRemarks ? "Fill didacticRemarks because didactic remarks were requested." : "Keep didacticRemarks empty because didactic remarks were not requested.");
        builder.AppendLine("Do not invent content from metadata-only files. Use available extracted context and materials only.");
        builder.AppendLine("When extracted source context is relevant, base the task on it instead of producing unrelated generic content.");
        builder.AppendLine("Use grade level as grade level, school year as school year, performance level as performance level, and age range as age range.");
        builder.AppendLine("Keep student instructions short, clear, and level-appropriate.");
        builder.AppendLine("Do not include private student data.");
        builder.AppendLine("If context is insufficient, create a generic but appropriate draft and include a warning.");
        // Multiple-choice lines are added to the general rules and recorded as their own fragment.
        if (IsMultipleChoiceRequest(request))
        {
            fragments?.Add("MultipleChoiceRules");
            builder.AppendLine("For multiple-choice tasks, studentPage must contain numbered questions and answer options for each question.");
            builder.AppendLine(outputParts.IncludeSolutions ? "For multiple-choice tasks, solution must contain an answer key matching the numbered questions." : "For multiple-choice tasks, solution must be empty because solutions were not requested.");
            builder.AppendLine("For multiple-choice tasks, do not use fill-in-the-gap blanks as the main exercise format.");
        }

        if (IsFillInTheGapRequest(request))
        {
            fragments?.Add("FillInTheGapRules");
            AppendGapFillPlanAndRenderContract(builder, request, null);
            builder.AppendLine("For fill-in-the-gap blanks, use plain underscores such as _____. Do not write \\_ inside JSON strings.");
            builder.AppendLine("For fill-in-the-gap tasks, studentPage must contain the title, short instruction, and the complete numbered exercise with visible blanks.");
            AppendStudentTaskLanguageSubtypeRule(builder, request, "For fill-in-the-gap tasks, sentence content and blanks");
            builder.AppendLine("For fill-in-the-gap tasks, each studentPage item must include enough sentence/question context to solve one blank written with plain underscores, for example _____.");
            builder.AppendLine(outputParts.IncludeSolutions ? "For fill-in-the-gap tasks, solution must use the same numbering and provide the correct completed form/answer for each blank." : "For fill-in-the-gap tasks, solution must be empty because solutions were not requested.");
            builder.AppendLine("For fill-in-the-gap tasks, do not place the exercise only in solution and do not duplicate the full exercise there unless clearly labelled as corrected sentences.");
            builder.AppendLine("For fill-in-the-gap tasks, do not put answers in studentPage unless the task explicitly asks for worked examples.");
            builder.AppendLine(outputParts.IncludeFocus ? "For fill-in-the-gap tasks, vocabulary should contain base forms, infinitives, key words, or target vocabulary, not merely conjugated answer forms." : "For fill-in-the-gap tasks, keep vocabulary empty because Focus/vocabulary was not requested.");
            builder.AppendLine(outputParts.IncludeFocus ? "Preferred fill-in-the-gap pattern: studentPage = \"Name: __________  Class: __________  Date: __________\\n\\nInstruction...\\n\\n1. ... _____ ... (support)\\n2. ... _____ ... (support)\", solution = \"1. answer\\n2. answer\", vocabulary = [\"base word 1\", \"base word 2\"], warnings = []." : "Preferred fill-in-the-gap pattern: studentPage = \"Instruction...\\n\\n1. ... _____ ...\\n2. ... _____ ...\", solution = \"1. answer\\n2. answer\", vocabulary = [], warnings = [].");
        }

        // Text comprehension rules; the True/False block is nested inside, so it is added only for
        // comprehension requests.
        if (IsTextComprehensionRequest(request))
        {
            fragments?.Add("TextComprehensionRules");
            builder.AppendLine("For Text Comprehension, studentPage must contain all student-visible numbered source-based questions/tasks. It must not contain answers and must not be only an instruction.");
            builder.AppendLine("For Text Comprehension, studentPage may include a short Name/Date line only if followed by real numbered questions/tasks.");
            builder.AppendLine("For Text Comprehension, do not output a blank worksheet template, long underscore lines, or headers without tasks.");
            if (IsTrueFalseTextComprehensionTask(request))
            {
                fragments?.Add("TrueFalseRules");
                // Several label pairs are listed so the marker fits the task language, and the
                // items must be statements, not questions.
                builder.AppendLine("For True/False Text Comprehension, studentPage must contain numbered declarative statements, not questions, and each item must show True/False, Vrai/Faux, Richtig/Falsch, or an equivalent label.");
                builder.AppendLine("For True/False Text Comprehension, do not use question marks and do not create ordinary comprehension questions.");
                builder.AppendLine(outputParts.IncludeSolutions ? "For True/False Text Comprehension, solution must contain numbered true/false answers aligned to studentPage." : "For True/False Text Comprehension, solution must be empty because solutions were not requested.");
            }
            // The "solutions off" wording also forbids dropping the studentPage questions. Without
            // it, the model could read an empty solution as permission to shorten the task.
            builder.AppendLine(outputParts.IncludeSolutions ? "For Text Comprehension, solution must contain only matching expected answers using the same numbering. Do not put questions only in solution." : "For Text Comprehension, solution must be empty. Do not put questions only in solution, and do not omit studentPage questions because solutions were not requested.");
            builder.AppendLine("For Text Comprehension, teacherNotes and didacticRemarks must not replace studentPage or solution.");
            builder.AppendLine("For Text Comprehension, do not create fill-in-the-gap blanks unless the teacher explicitly requested cloze/gap-fill.");
            builder.AppendLine("For Text Comprehension, warnings must mention metadata-only, insufficient, too-short, missing, or mismatched source text when relevant.");
        }

        builder.AppendLine("Warnings must contain only real warnings, not generic reminders.");
        // Multi-line sample of the same seven fields, in the same order as the lean variant.
        builder.AppendLine("Use this JSON object shape:");
        builder.AppendLine("{");
        builder.AppendLine("  \"title\": \"string\",");
        builder.AppendLine("  \"studentPage\": \"string\",");
        builder.AppendLine("  \"solution\": \"string\",");
        builder.AppendLine("  \"didacticRemarks\": \"string\",");
        builder.AppendLine("  \"teacherNotes\": \"string\",");
        builder.AppendLine("  \"vocabulary\": [\"string\"],");
        builder.AppendLine("  \"warnings\": [\"string\"]");
        builder.AppendLine("}");
    }

    /// <summary>
    /// GapPlan contract: instead of final material, the model returns structured items that the
    /// application validates and renders. The request parameter is not read here, so the text is
    /// identical for every request.
    /// </summary>
    private static void AppendGapFillPlanJsonOutputInstructions(StringBuilder builder, AiTaskRequest request)
    {
        builder.AppendLine("Return valid GapPlan JSON only. Do not wrap the JSON in Markdown. Do not include commentary before or after the JSON.");
        builder.AppendLine("Do not return final material JSON. Do not include studentPage, solution, teacherNotes, or any fields outside this schema.");
        builder.AppendLine("The application will validate this plan and render the final material itself.");
        builder.AppendLine("Critical GapPlan rules:");
        builder.AppendLine("- studentInstruction must be in the student-facing target language unless the teacher explicitly requested another language.");
        builder.AppendLine("- sentenceFrameWithBlank must contain exactly one _____ blank and no parenthetical hints/translations unless hints or word bank were explicitly requested.");
        builder.AppendLine("- answerForm must fit the blank without changing visible words and must not already appear in sentenceFrameWithBlank.");
        // Ties three item fields together. For a frame "Je _____ au cinéma." and answerForm
        // "vais", completedSentence must be "Je vais au cinéma.", which lets each item be checked
        // mechanically.
        builder.AppendLine("- completedSentence must be exactly sentenceFrameWithBlank with answerForm inserted.");
        builder.AppendLine("- semanticCue and ambiguityCheck must be non-empty and meaningful.");
        builder.AppendLine("- Use answerMode only as a generic shape label: word, phrase, form, or other.");
        builder.AppendLine("- Do not duplicate answerForm unless repetition/drill practice was explicitly requested.");
        // Teacher targets are used once each before any model-added target. The source tag and the
        // required warning keep added items distinguishable.
        builder.AppendLine("- Use every teacher-provided target exactly once first; mark added same-topic targets as source=\"model-added\" and add a real warning.");
        builder.AppendLine("- If expansion is blocked by source or teacher constraints, create fewer valid items and warn.");
        builder.AppendLine("- Must-have and must-not-have constraints are mandatory; warn if they make the full request impossible.");
        builder.AppendLine("Use this JSON object shape:");
        builder.AppendLine("{");
        builder.AppendLine("  \"title\": \"string\",");
        builder.AppendLine("  \"studentInstruction\": \"string\",");
        builder.AppendLine("  \"items\": [");
        builder.AppendLine("    {");
        builder.AppendLine("      \"itemNumber\": 1,");
        builder.AppendLine("      \"targetLemma\": \"string\",");
        builder.AppendLine("      \"answerForm\": \"string\",");
        builder.AppendLine("      \"answerMode\": \"word|phrase|form|other\",");
        builder.AppendLine("      \"sentenceFrameWithBlank\": \"string with _____\",");
        builder.AppendLine("      \"completedSentence\": \"string\",");
        builder.AppendLine("      \"semanticCue\": \"string\",");
        builder.AppendLine("      \"ambiguityCheck\": \"string\",");
        builder.AppendLine("      \"source\": \"teacher-provided|context-derived|model-added\"");
        builder.AppendLine("    }");
        builder.AppendLine("  ],");
        builder.AppendLine("  \"vocabulary\": [\"string\"],");
        builder.AppendLine("  \"warnings\": [\"string\"],");
        builder.AppendLine("  \"didacticRemarks\": \"string\"");
        builder.AppendLine("}");
    }

    /// <summary>
    /// Full worksheet schema. It takes no request, so its text never varies; optional-field
    /// emptiness is described as allowed rather than chosen by output-part flags.
    /// </summary>
    private static void AppendWorksheetJsonOutputInstructions(StringBuilder builder)
    {
        builder.AppendLine("Return valid JSON only. Do not wrap the JSON in Markdown. Do not include commentary before or after the JSON.");
        // Asks the model to avoid a property name with no colon or value before a closing brace or
        // comma, which would make the reply unparseable.
        builder.AppendLine("Every JSON property name must be followed by a colon and a value. Do not emit bare property names before } or ,.");
        // Limits these section fields to plain strings, so an object or array cannot take their
        // place.
        builder.AppendLine("Section title, instructions, content, solution, materialReference, and materialItemSelection must be JSON strings, never objects or arrays.");
        builder.AppendLine("Escape only JSON-required characters such as quotation marks and newlines. For fill-in-the-gap blanks, use plain underscores such as _____ . Do not write \\_ inside JSON strings.");
        builder.AppendLine("Empty fields may be empty strings. If no solution is requested, solution fields may be empty strings. If teacher notes are not requested, teacherNotes may be empty string.");
        builder.AppendLine("Do not invent content from metadata-only files. Use available extracted context and materials only.");
        builder.AppendLine("When extracted source context is relevant, base the task on it instead of producing unrelated generic content.");
        builder.AppendLine("Use grade level as grade level, school year as school year, performance level as performance level, and age range as age range.");
        builder.AppendLine("Keep student instructions short, clear, and level-appropriate.");
        builder.AppendLine("Do not include private student data.");
        builder.AppendLine("If context is insufficient, create a generic but appropriate draft and include a warning.");
        builder.AppendLine("Keep tasks age-appropriate, practical, and ready for teacher editing.");
        builder.AppendLine("Use this JSON object shape:");
        builder.AppendLine("{");
        builder.AppendLine("  \"title\": \"string\",");
        builder.AppendLine("  \"worksheetType\": \"Worksheet | Test | Exam\",");
        builder.AppendLine("  \"instructions\": \"string\",");
        builder.AppendLine("  \"sections\": [");
        builder.AppendLine("    {");
        // The sectionType list is offered as a pipe-separated menu. The lean variant repeats the
        // same list, so the two should be kept in step when types change.
        builder.AppendLine("      \"sectionType\": \"Text | Exercise | Multiple Choice | Fill-in-the-Gap | Matching | True/False | Short Answer | Open Questions | Sequencing | Note-taking Table | Source Analysis | Analysis Task | Reference | Help / Hints | Differentiation | Board Support | Writing Task | Reading Task\",");
        builder.AppendLine("      \"title\": \"string\",");
        builder.AppendLine("      \"instructions\": \"string\",");
        builder.AppendLine("      \"content\": \"string\",");
        builder.AppendLine("      \"points\": 0,");
        builder.AppendLine("      \"solution\": \"string\",");
        builder.AppendLine("      \"materialReference\": \"string\",");
        builder.AppendLine("      \"materialItemLimit\": 0,");
        // The sample value shows a range form for picking items from a referenced material, with
        // an empty string meaning no selection.
        builder.AppendLine("      \"materialItemSelection\": \"1-3 or empty string\",");
        builder.AppendLine("      \"isGeneratedCustomSection\": false,");
        builder.AppendLine("      \"generatedRequestedKind\": \"string or empty string\"");
        builder.AppendLine("    }");
        builder.AppendLine("  ],");
        builder.AppendLine("  \"solution\": \"string\",");
        builder.AppendLine("  \"teacherNotes\": \"string\",");
        builder.AppendLine("  \"warnings\": [\"string\"]");
        builder.AppendLine("}");
    }
    /// <summary>
    /// Lean worksheet schema. The general content-quality rules are replaced by rules for
    /// referencing existing materials by id instead of copying their text. The sample describes
    /// materialReference as a MaterialId.
    /// </summary>
    private static void AppendWorksheetJsonOutputInstructionsLean(StringBuilder builder)
    {
        builder.AppendLine("Output JSON only:");
        builder.AppendLine("- Return valid JSON only. No Markdown or commentary.");
        builder.AppendLine("- Every JSON property name must be followed by a colon and a value. Do not emit bare property names before } or ,.");
        builder.AppendLine("- Section title, instructions, content, solution, materialReference, and materialItemSelection must be JSON strings, never objects or arrays.");
        builder.AppendLine("- Keep section content compact. For existing materials, use materialReference instead of reproducing full material text.");
        builder.AppendLine("- For referenced existing materials, leave solution empty unless the section is newly created by you.");
        // Partial use of a referenced material is expressed through materialItemLimit or
        // materialItemSelection, which keeps section content from duplicating the material.
        builder.AppendLine("- When using part of a referenced material, set materialItemLimit or materialItemSelection; do not copy selected or full material items into content.");
        builder.AppendLine("- Multi-page worksheets are allowed when selected content needs space.");
        builder.AppendLine("- Warnings must be real warnings.");
        builder.AppendLine("{");
        builder.AppendLine("  \"title\": \"string\",");
        builder.AppendLine("  \"worksheetType\": \"Worksheet | Test | Exam\",");
        builder.AppendLine("  \"instructions\": \"string\",");
        builder.AppendLine("  \"sections\": [");
        builder.AppendLine("    {");
        builder.AppendLine("      \"sectionType\": \"Text | Exercise | Multiple Choice | Fill-in-the-Gap | Matching | True/False | Short Answer | Open Questions | Sequencing | Note-taking Table | Source Analysis | Analysis Task | Reference | Help / Hints | Differentiation | Board Support | Writing Task | Reading Task\",");
        builder.AppendLine("      \"title\": \"string\",");
        builder.AppendLine("      \"instructions\": \"string\",");
        builder.AppendLine("      \"content\": \"string\",");
        builder.AppendLine("      \"points\": 0,");
        builder.AppendLine("      \"solution\": \"string\",");
        builder.AppendLine("      \"materialReference\": \"MaterialId or empty string\",");
        builder.AppendLine("      \"materialItemLimit\": 0,");
        builder.AppendLine("      \"materialItemSelection\": \"1-3 or empty string\",");
        builder.AppendLine("      \"isGeneratedCustomSection\": false,");
        builder.AppendLine("      \"generatedRequestedKind\": \"string or empty string\"");
        builder.AppendLine("    }");
        builder.AppendLine("  ],");
        builder.AppendLine("  \"solution\": \"string\",");
        builder.AppendLine("  \"teacherNotes\": \"string\",");
        builder.AppendLine("  \"warnings\": [\"string\"]");
        builder.AppendLine("}");
    }

}
