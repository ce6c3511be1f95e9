/*
 * Builds the material-specific and constraint sections of an AI prompt by appending plain-text
 * instruction lines to a StringBuilder that the caller owns. Each method reads the AiTaskRequest,
 * mostly through GetParameter and the AiOutputPartOptions derived from it, and decides which rule
 * lines to emit. The caller therefore controls the order in which these sections land in the
 * prompt. Some methods also record rule-fragment names in an optional list, either instead of
 * writing text or alongside it. Task-type routing uses ordered, case-insensitive substring checks,
 * so the first matching branch decides which template a request gets.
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
    /// Emits the TEACHER CONSTRAINTS block from the request's must-have and must-not-have values.
    /// The whole block is skipped when both lists are empty, unless the request counts as an early
    /// narrow grammar task. In that case the heading and general rules are still written, and the
    /// beginner restrictions below are added to them.
    /// </summary>
    private static void AppendHardConstraintSection(StringBuilder builder, AiTaskRequest request)
    {
        // Only request.MustHave feeds this list, so it holds zero or one entry. A blank or
        // whitespace-only value yields an empty list.
        var mustHave = new[] { request.MustHave }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Must-not-have values come from three sources and are trimmed before the case-insensitive
        // Distinct. For example, ' No slang ' in MustNotHave and 'no slang' in ForbiddenContent
        // collapse into one line that keeps the first spelling.
        var mustNotHave = new[]
            {
                request.MustNotHave,
                GetParameter(request, "ForbiddenContent"),
                GetParameter(request, "MustNotInclude")
            }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no constraints and a task that is not an early narrow grammar task, the method
        // returns here and appends nothing. An early narrow grammar task with no constraints still
        // gets the heading, the four general rule lines and, unless it is fill-in-the-gap, the
        // beginner block.
        if (mustHave.Count == 0 && mustNotHave.Count == 0 && !IsEarlyNarrowGrammarTask(request))
        {
            return;
        }

        // The blank line separates this block from whatever section the caller appended before it.
        builder.AppendLine();
        builder.AppendLine("TEACHER CONSTRAINTS:");
        foreach (var constraint in mustHave)
        {
            builder.AppendLine($"- Must-have: {constraint}");
        }

        foreach (var constraint in mustNotHave)
        {
            builder.AppendLine($"- Must-not-have: {constraint}");
        }

        // These general rules are written whenever the section is written, including when both
        // constraint lists are empty.
        builder.AppendLine("- These override general style preferences.");
        builder.AppendLine("- Treat them as mandatory. If impossible, add a real warning instead of silently ignoring them.");
        builder.AppendLine("- Do not add positive compliance notes to warnings when a constraint is satisfied.");
        builder.AppendLine("- If forbidden content is present in source context but is not appropriate to the task, do not use it as an answer, gap, focus item, or worked example.");
        // Question-style rules go inside the constraint block, after the general rules and before
        // the beginner restrictions.
        AppendQuestionStyleConstraintRules(builder, request);
        // Fill-in-the-gap requests never receive the beginner restrictions here, even when they
        // count as early narrow grammar tasks.
        if (!IsFillInTheGapRequest(request) && IsEarlyNarrowGrammarTask(request))
        {
            builder.AppendLine("- Beginner / A1 foreign-language constraint: do not introduce unrequested verbs outside the target set.");
            builder.AppendLine("- Do not introduce unrequested advanced verb groups, tenses, structures, or vocabulary.");
            builder.AppendLine("- Respect the stated teacher target exactly; do not add unrelated target types unless explicitly requested.");
            // The reflexive-verb line depends on a keyword scan of the raw forbidden values, not
            // on the trimmed and de-duplicated list built above.
            if (TeacherMustNotHaveReflexiveVerbs(request))
            {
                builder.AppendLine("- Teacher must-not-have constraint: avoid reflexive/pronominal verbs as focus items, exercise answers, or worked examples unless needed only to understand quoted source content.");
            }
        }
    }

    /// <summary>
    /// Returns true when the combined forbidden text mentions reflexive or pronominal verbs and
    /// also contains an English or German negation cue anywhere in it. The three values are joined
    /// with spaces, so cues from different values combine. MustNotHave 'no slang' plus
    /// ForbiddenContent 'pronominal verbs' gives true, while 'reflexive verbs welcome' alone gives
    /// false because it contains no negation cue.
    /// </summary>
    private static bool TeacherMustNotHaveReflexiveVerbs(AiTaskRequest request)
    {
        // string.Join writes null entries as empty strings, so a missing parameter only adds an
        // extra space to the joined text.
        var forbidden = string.Join(" ", new[]
        {
            request.MustNotHave,
            GetParameter(request, "ForbiddenContent"),
            GetParameter(request, "MustNotInclude")
        });
        // The stem 'reflexiv' matches German forms such as 'Reflexivpronomen' that lack the
        // English ending.
        return (forbidden.Contains("reflexive", StringComparison.OrdinalIgnoreCase)
            || forbidden.Contains("reflexiv", StringComparison.OrdinalIgnoreCase)
            || forbidden.Contains("pronominal", StringComparison.OrdinalIgnoreCase))
            && (forbidden.Contains("no ", StringComparison.OrdinalIgnoreCase)
                || forbidden.Contains("avoid", StringComparison.OrdinalIgnoreCase)
                || forbidden.Contains("do not", StringComparison.OrdinalIgnoreCase)
                || forbidden.Contains("keine", StringComparison.OrdinalIgnoreCase)
                || forbidden.Contains("ohne", StringComparison.OrdinalIgnoreCase)
                || forbidden.Contains("nicht", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Writes one line per output part from AiOutputPartOptions.FromRequest, then the required and
    /// optional summaries that object provides. The student page is the only part labelled
    /// 'required' rather than 'yes'.
    /// </summary>
    private static void AppendRequestedOutputPartsSection(StringBuilder builder, AiTaskRequest request)
    {
        var parts = AiOutputPartOptions.FromRequest(request);
        builder.AppendLine();
        builder.AppendLine("Requested output parts:");
        builder.AppendLine($"- ProduceDidacticRemarks: {(parts.ProduceDidacticRemarks ? "yes" : "no")}");
        builder.AppendLine($"- StudentPage: {(parts.IncludeStudentPage ? "required" : "no")}");
        builder.AppendLine($"- Focus: {(parts.IncludeFocus ? "yes" : "no")}");
        builder.AppendLine($"- Focus visible to students: {(parts.FocusVisibleToStudents ? "yes" : "no")}");
        builder.AppendLine($"- Solution: {(parts.IncludeSolutions ? "yes" : "no")}");
        builder.AppendLine($"- TeacherNotes: {(parts.IncludeTeacherNotes ? "yes" : "no")}");
        builder.AppendLine($"- DidacticRemarks: {(parts.IncludeDidacticRemarks ? "yes" : "no")}");
        builder.AppendLine($"Required output parts: {parts.RequiredPartsSummary}");
        builder.AppendLine($"Optional output parts: {parts.OptionalPartsSummary}");
    }

    /// <summary>
    /// Maps a parameter to 'yes' only when it equals 'true' ignoring case. 'True' gives 'yes',
    /// while 'yes', '1', an empty string or a null value give 'no'.
    /// </summary>
    private static string GetYesNoParameter(AiTaskRequest request, string key)
    {
        return string.Equals(GetParameter(request, key), "true", StringComparison.OrdinalIgnoreCase)
            ? "yes"
            : "no";
    }

    /// <summary>
    /// Routes the request to one material kind, checked in this order: multiple choice,
    /// fill-in-the-gap, comprehension, text comprehension, questions to text, then a generic
    /// fallback. Multiple choice is the only kind whose rules are written to the builder here, and
    /// they are written whether or not a fragment list is passed. The other kinds only add their
    /// fragment name, and only when a list is supplied.
    /// </summary>
    private static void AppendMaterialTypeSpecificRules(
        StringBuilder builder,
        AiTaskRequest request,
        List<string>? fragments)
    {
        // Multiple choice wins even when the request would also match one of the later kinds.
        if (IsMultipleChoiceRequest(request))
        {
            // The fragment name is recorded before the rules are written; a null list just skips
            // the record.
            fragments?.Add("MultipleChoiceRules");
            AppendMultipleChoiceRules(builder, request);
            return;
        }

        // Once a kind matches, the later else-if checks are not evaluated. A request that is both
        // fill-in-the-gap and comprehension is therefore recorded only as FillInTheGapRules.
        if (IsFillInTheGapRequest(request))
        {
            if (fragments is not null)
            {
                fragments.Add("FillInTheGapRules");
                return;
            }
        }
        else if (IsComprehensionRequest(request))
        {
            if (fragments is not null)
            {
                fragments.Add("ComprehensionRules");
                return;
            }
        }
        else if (IsTextComprehensionRequest(request))
        {
            if (fragments is not null)
            {
                fragments.Add("TextComprehensionRules");
                return;
            }
        }
        else if (IsQuestionsToTextRequest(request))
        {
            if (fragments is not null)
            {
                fragments.Add("QuestionsToTextRules");
                return;
            }
        }
        else
        {
            // A request matching none of the checks records GenericMaterialRules when a list is
            // given; with a null list nothing happens at all.
            fragments?.Add("GenericMaterialRules");
        }
    }

    /// <summary>
    /// Writes the multiple-choice instructions. Both count lines are optional, and the solution
    /// line depends on whether solutions were requested.
    /// </summary>
    private static void AppendMultipleChoiceRules(StringBuilder builder, AiTaskRequest request)
    {
        var parts = AiOutputPartOptions.FromRequest(request);
        builder.AppendLine("Create a multiple-choice exercise.");
        builder.AppendLine("Do not create a fill-in-the-gap exercise. Do not use blanks as the main task format.");
        // A zero or negative requested count omits the line and leaves the number of questions
        // open. For example, RequestedItemCount 8 yields 'Create exactly 8 multiple-choice
        // questions.'
        if (request.RequestedItemCount > 0)
        {
            builder.AppendLine($"Create exactly {request.RequestedItemCount} multiple-choice questions.");
        }

        // The pattern passes only for values above zero; any other value adds no line. A value of
        // 4 yields 'exactly 4 answer options'.
        if (request.SecondaryItemCount is > 0)
        {
            builder.AppendLine($"Each multiple-choice question must have exactly {request.SecondaryItemCount} answer options.");
        }

        builder.AppendLine("Use plausible distractors and one clearly correct answer unless the teacher explicitly asks for multiple correct answers.");
        // The answer key must reuse the studentPage numbering, which ties each solution entry to
        // its question.
        builder.AppendLine(parts.IncludeSolutions
            ? "Put the answer key in solution using question numbers that match studentPage."
            : "Leave solution empty because solutions were not requested.");
        builder.AppendLine("Do not use gap-fill blanks unless the teacher explicitly requests blanks in addition to multiple choice.");
    }

    /// <summary>
    /// Builds the full text-comprehension rule block. It reads the usable-source count and task
    /// type from parameters and records TrueFalseRules or QuestionsToTextRules in the optional
    /// fragment list. It then either stops after the no-source instructions or writes the
    /// source-based rules and subtype rules. Any repair instruction and previous invalid output
    /// come last.
    /// </summary>
    private static void AppendTextComprehensionRules(
        StringBuilder builder,
        AiTaskRequest request,
        ContextBundle contextBundle,
        List<string>? fragments = null)
    {
        // A missing or unreadable count becomes 0, which on its own sends the method down the
        // no-source path below.
        var usableCount = GetIntParameter(request, "TextComprehensionUsableSourceContextCount") ?? 0;
        // When no task type is given, 'General comprehension' is used, both in the prompt text and
        // in the subtype checks.
        var taskType = FirstNonEmpty(
            GetParameter(request, "TextComprehensionTaskType"),
            "General comprehension");
        var parts = AiOutputPartOptions.FromRequest(request);
        var isTrueFalse = IsTrueFalseTextComprehensionTask(request);
        // The questions-to-text flag comes from the task type string alone, whereas the true/false
        // flag comes from the whole request.
        var isQuestionsToText = IsQuestionsToTextTaskType(taskType);
        var requireFullSentenceAnswers = ShouldRequireFullSentenceWrittenAnswers(request, taskType);
        // True/false takes precedence. A task that also counts as questions to text records only
        // TrueFalseRules.
        if (isTrueFalse)
        {
            fragments?.Add("TrueFalseRules");
        }
        else if (isQuestionsToText)
        {
            fragments?.Add("QuestionsToTextRules");
        }

        // The no-source and source-based paths both start with this opening and the task-type
        // line.
        builder.AppendLine("Create a source-based Text Comprehension material for any subject, not only foreign-language teaching.");
        builder.AppendLine($"Requested task type: {taskType}.");
        if (request.RequestedItemCount > 0)
        {
            builder.AppendLine($"Create about {request.RequestedItemCount} numbered comprehension tasks/items unless the source is too short.");
        }

        // Both the parameter count and the context bundle must show usable content. A count of 2
        // with a bundle for which HasUsableContext is false still takes this path. Only the
        // no-source lines are written, and the later rules, repair instruction and previous output
        // are skipped.
        if (usableCount == 0 || !HasUsableContext(contextBundle))
        {
            builder.AppendLine("No usable source text is available. Do not create comprehension questions from invented content.");
            builder.AppendLine("studentPage should contain only a short title/instruction telling the teacher to add or select a text source first.");
            builder.AppendLine("solution should be empty unless a real answer key can be based on provided text.");
            builder.AppendLine($"warnings must include: {BuildNoSourceWarning(request)}");
            return;
        }

        builder.AppendLine("Base all student tasks on the provided source text. Do not invent facts not supported by the source.");
        builder.AppendLine("Use the teacher's resolved instruction language unless the level-language policy says otherwise.");
        // The solution wording follows the requested parts. When solutions are off, the prompt
        // says to keep solution empty rather than supply an answer key.
        builder.AppendLine(parts.IncludeSolutions
            ? "Separate student tasks from solutions. Provide a numbered answer key with short text evidence where useful."
            : "Separate student tasks from teacher-facing support. Keep solution empty because solutions were not requested.");
        builder.AppendLine("Do not create fill-in-the-gap blanks unless the teacher explicitly requests a cloze/gap-fill task.");
        builder.AppendLine("For Questions to text, create numbered questions, not blanks.");
        // Whether full-sentence rules apply is decided by ShouldRequireFullSentenceWrittenAnswers
        // from the request and the resolved task type.
        if (requireFullSentenceAnswers)
        {
            builder.AppendLine("The teacher explicitly requested full-sentence answers. studentPage must tell students to answer in full sentences.");
            builder.AppendLine("solution must use numbered full-sentence model answers, not fragments or isolated phrases.");
            builder.AppendLine("For French target-language answers, studentPage should say: Répondez par des phrases complètes.");
            builder.AppendLine("For beginner French, use simple full sentences from the source vocabulary and avoid advanced grammar.");
        }

        builder.AppendLine("For vocabulary in context, ask meaning/use/context questions or short matching tasks; do not turn the whole task into Lueckentext unless requested.");
        // Note-taking table lines are added alongside the general vocabulary and gap-fill lines
        // above, not in place of them.
        if (IsNoteTakingTableTaskType(taskType))
        {
            builder.AppendLine("For note-taking tables / information completion, use a simple line-based completion table, not a Markdown pipe table.");
            builder.AppendLine("Do not escape underscores. Use short plain blanks such as _____. Avoid huge grids and very long single-line table strings.");
            builder.AppendLine("Example format: Personne: Jean; - Heure du lever: _____; - Transport: _____.");
        }
        // The true/false block reuses the flag computed earlier, so the recorded fragment name and
        // the emitted rules agree.
        if (isTrueFalse)
        {
            builder.AppendLine("For True/False, create numbered source-based declarative statements, not questions.");
            builder.AppendLine("Each True/False item must be a simple statement followed by True/False, Vrai/Faux, Richtig/Falsch, or the classroom-language equivalent.");
            builder.AppendLine("Do not use question marks for True/False items and do not create ordinary comprehension questions.");
            builder.AppendLine("For French True/False tasks, prefer the label Vrai / Faux and keep statements simple and source-based.");
            builder.AppendLine(parts.IncludeSolutions
                ? "For True/False, solution must list each item number and whether it is true or false, with short correction or evidence where useful."
                : "For True/False, keep solution empty because solutions were not requested.");
        }

        builder.AppendLine("If the source is too short or metadata-only, add a warning instead of hallucinating details.");
        builder.AppendLine("Student page: title, short instruction, source reference/title when useful, and numbered comprehension tasks.");
        builder.AppendLine("studentPage may include a short Name/Date line only when followed by real numbered tasks.");
        builder.AppendLine("studentPage must not consist only of headers, empty lines, long underscore lines, or a blank worksheet template.");
        builder.AppendLine("Do not output long underscore lines.");
        builder.AppendLine("Use section headings only when helpful: Global understanding, Detail understanding, Vocabulary / concepts, Evidence from the text, Interpretation / transfer.");
        // Teacher-note and didactic-remark guidance appears only when those parts were requested.
        if (parts.IncludeTeacherNotes)
        {
            builder.AppendLine("Teacher notes may include suggested use, differentiation hints, follow-up discussion, and source limitations.");
        }

        if (parts.IncludeDidacticRemarks)
        {
            builder.AppendLine("Didactic remarks may briefly state focus, cognitive level, and why the task fits the text.");
        }

        builder.AppendLine("Subject adaptation: foreign language = global/detail and vocabulary in context; literature/native language = comprehension plus preparatory analysis; history = source perspective and evidence; ethics/religion/philosophy = claims, argument steps, concepts; politics/science/geography = key concepts, cause/effect, fact extraction, explanation from text.");
        builder.AppendLine("For history, politics, religion, ethics, philosophy, science, geography, or literature, ask text/source-based questions rather than language-learning-only questions.");
        builder.AppendLine("Do not create a full essay, rubric scoring, grading, OCR/PDF extraction claims, or unsupported historical fact-checking.");
        // Repair input is appended after all the general rules. The labelled repair instruction
        // goes through AppendLineIfPresent, and the previous invalid output is added through
        // AppendOriginalPart only when it has non-whitespace content.
        AppendLineIfPresent(builder, "Targeted repair instruction", GetParameter(request, "TextComprehensionRepairInstruction"));
        var previousInvalidOutput = GetParameter(request, "PreviousInvalidMaterialOutput");
        if (!string.IsNullOrWhiteSpace(previousInvalidOutput))
        {
            AppendOriginalPart(builder, "Previous invalid Material JSON output", previousInvalidOutput);
        }
    }

    /// <summary>
    /// Compact variant of the text-comprehension rules, written as dash-prefixed bullet lines. Most
    /// wordings distinguish listening sources from reading sources. Exactly one subtype branch is
    /// chosen by checking the task type in a fixed order: true/false, questions to text, multiple
    /// choice, speaker matching, sequencing, note-taking, then mixed listening, analysis or
    /// general. A closing warnings line follows every branch, but the no-source early return skips
    /// it.
    /// </summary>
    private static void AppendTextComprehensionRulesLean(
        StringBuilder builder,
        AiTaskRequest request,
        ContextBundle contextBundle)
    {
        var parts = AiOutputPartOptions.FromRequest(request);
        // As in the full variant, a missing count defaults to 0 and forces the no-source path.
        var usableCount = GetIntParameter(request, "TextComprehensionUsableSourceContextCount") ?? 0;
        var taskType = FirstNonEmpty(
            GetParameter(request, "TextComprehensionTaskType"),
            "General comprehension");
        var isListening = IsListeningComprehensionRequest(request);
        var requireFullSentenceAnswers = ShouldRequireFullSentenceWrittenAnswers(request, taskType);
        // Listening requests get a fixed warning text, while reading requests get the text from
        // BuildNoSourceWarning.
        if (usableCount == 0 || !HasUsableContext(contextBundle))
        {
            builder.AppendLine(isListening
                ? "- No usable transcript/listening script: do not invent audio text. studentPage tells the teacher to add or select a transcript or listening text first; warnings include that no usable transcript/listening script was available."
                : "- No usable source text: do not invent a text. studentPage tells the teacher to add/select a source; warnings include: " + BuildNoSourceWarning(request));
            return;
        }

        builder.AppendLine(isListening
            ? "- Treat the source as spoken text that students hear, not as a text they read. Base all listening items on the transcript/script only."
            : "- Base all items on the source context only; preserve names, facts, situation, and vocabulary accurately.");
        builder.AppendLine(isListening
            ? "- studentPage contains title, a short listening instruction such as 'Listen to the text/transcript', and real numbered listening tasks; do not dump the full transcript by default."
            : "- studentPage contains the student-facing title/instruction and real numbered tasks; no answers, no blank template, no long underscore lines.");
        // With solutions off, the line still demands real studentPage tasks, so an empty solution
        // does not come with an empty student page.
        builder.AppendLine(parts.IncludeSolutions
            ? "- solution contains only matching numbered answers/answer key."
            : "- solution is empty because solutions were not requested; still include real studentPage tasks.");
        builder.AppendLine("- Do not create gap-fill/cloze unless explicitly requested.");
        if (requireFullSentenceAnswers)
        {
            builder.AppendLine("- The teacher explicitly requested full-sentence answers. studentPage must tell students to answer in full sentences.");
            builder.AppendLine("- solution must contain numbered full-sentence model answers, not fragments, noun phrases, option letters, or isolated prepositional phrases.");
            builder.AppendLine("- For French target-language answers, studentPage should say: Répondez par des phrases complètes.");
            builder.AppendLine("- For beginner French, use simple full sentences from the source vocabulary and avoid advanced grammar.");
        }

        // Listening-only guidance, including the subtype template, is written before the task-type
        // branches. A listening request can therefore receive both a subtype template and the
        // matching branch rules below.
        if (isListening)
        {
            builder.AppendLine("- Keep listening items short, concrete, and easier than reading-comprehension questions at the same level. Avoid long quotations and advanced inference unless requested.");
            builder.AppendLine("- Beginner foreign language: prefer recognition formats such as True/False, multiple choice, matching, who says what, names/times/places, and controlled one-word or short-phrase answers.");
            AppendListeningSubtypeProfileLean(builder, request, taskType);
            if (parts.IncludeFocus)
            {
                builder.AppendLine("- Focus/vocabulary may contain key vocabulary, names, times, places, and listening cues; do not reveal it in studentPage unless Focus is student-visible.");
            }

            if (parts.IncludeDidacticRemarks)
            {
                builder.AppendLine("- didacticRemarks may briefly mention global/detail balance, listening strategy, replay suggestion, differentiation, or source limitations.");
            }

            // A source warning from the parameters is forwarded only for listening requests;
            // reading requests in this method never include it.
            var sourceWarning = GetParameter(request, "TextComprehensionSourceWarning");
            if (!string.IsNullOrWhiteSpace(sourceWarning))
            {
                builder.AppendLine($"- warnings must include: {sourceWarning}");
            }
        }

        // Branch order decides the subtype when a task type contains several keywords. For
        // example, 'Multiple choice order', if neither of the first two checks matches it, reaches
        // the multiple-choice branch and never the sequencing one.
        if (IsTrueFalseTaskType(taskType))
        {
            builder.AppendLine("- True/False: create numbered declarative source-based statements, not questions; avoid question marks.");
            builder.AppendLine("- Use Vrai / Faux for French unless another classroom label is requested.");
            builder.AppendLine("- True/False solution: for each false item, briefly give the correct fact from the source; do not explain by repeating the false statement or with vague fragments like 'il prend'.");
        }
        else if (IsQuestionsToTextTaskType(taskType))
        {
            builder.AppendLine("- Questions to text: create numbered simple questions about the source, not blanks or answer-only prompts.");
            AppendStudentTaskLanguageSubtypeRule(builder, request, "Questions-to-text questions");
            if (requireFullSentenceAnswers)
            {
                builder.AppendLine("- Questions to text solution: answer each question with a complete, simple sentence.");
            }
        }
        else if (taskType.Contains("multiple choice", StringComparison.OrdinalIgnoreCase))
        {
            builder.AppendLine("- Multiple choice: studentPage has a short instruction, numbered items, and visible a), b), c) options; no transcript dump.");
            builder.AppendLine("- Multiple choice solution: item number plus correct option letter and optional short answer.");
            builder.AppendLine("- For early foreign-language listening MC, prefer sentence completions and simple direct question forms appropriate to the resolved proficiency profile.");
            AppendForeignLanguageMultipleChoiceLanguageRule(builder, request);
        }
        else if (taskType.Contains("speaker", StringComparison.OrdinalIgnoreCase) || taskType.Contains("who says what", StringComparison.OrdinalIgnoreCase))
        {
            // Detected speaker names are passed through verbatim when present; the generic-label
            // lines below are written either way.
            var speakers = GetParameter(request, "DetectedSpeakers");
            if (!string.IsNullOrWhiteSpace(speakers))
            {
                builder.AppendLine($"- Use these source speakers: {speakers}.");
            }

            builder.AppendLine("- Speaker matching: use named speakers when available. If only generic labels exist, use those labels, such as Speaker 1 / Speaker 2, S1 / S2, Person A / Person B, A / B, Interviewer, Student, or Teacher.");
            builder.AppendLine("- If speaker labels are weak but alternating turns are visible, create Speaker A / Speaker B items and add a warning. Only fail if no distinguishable speakers or turns can reasonably be inferred.");
            builder.AppendLine("- Speaker matching studentPage must contain an instruction such as 'Qui dit quoi ?', the speaker choices, and numbered statements to match. Do not put answers in studentPage.");
            AppendStudentTaskLanguageSubtypeRule(builder, request, "Speaker matching statements");
            builder.AppendLine("- Speaker matching solution contains only the numbered speaker mapping.");
            // The value is compared against bool.TrueString ignoring case, so only 'True' or
            // 'true' suppresses the no-clear-labels line. A missing parameter or 'yes' keeps it.
            if (!string.Equals(GetParameter(request, "TextComprehensionPrimarySourceHasSpeakerCues"), bool.TrueString, StringComparison.OrdinalIgnoreCase))
            {
                builder.AppendLine("- The selected source has no clear speaker labels; do not create who-says-what items unless the turns are clearly identifiable.");
            }
        }
        else if (taskType.Contains("order", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("sequence", StringComparison.OrdinalIgnoreCase))
        {
            builder.AppendLine(isListening
                ? "- Sequencing: studentPage contains unordered event/action statements from the transcript, not ordinary questions."
                : "- Sequencing: studentPage contains unordered event/action statements from the source text, not ordinary questions.");
            AppendStudentTaskLanguageSubtypeRule(builder, request, "Sequencing event statements");
            builder.AppendLine("- Sequencing: use a short instruction such as 'Mets les evenements dans le bon ordre', lettered events formatted as A., B., C., and an empty order line. Do not include the answer order in studentPage.");
            // Here the item count means events, not questions. RequestedItemCount 5 asks for
            // exactly 5 events labelled A through E.
            if (request.RequestedItemCount > 0)
            {
                builder.AppendLine($"- Sequencing requested item count means number of events: create exactly {request.RequestedItemCount} unordered events, labelled A through the needed final letter. If the source is insufficient, create as many as possible and add a source-insufficient warning.");
            }

            builder.AppendLine("- Sequencing solution gives the correct chronological order, e.g. 'Ordre correct: B, D, A, C'.");
        }
        else if (taskType.Contains("table", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("note", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("complete information", StringComparison.OrdinalIgnoreCase))
        {
            // This branch matches 'table', 'note' or 'complete information' only after sequencing
            // was ruled out. A task type containing both 'note' and 'order' therefore gets the
            // sequencing rules.
            builder.AppendLine("- Information completion / note-taking table: use a simple line-based completion table for names, times, places, numbers, or key facts.");
            AppendStudentTaskLanguageSubtypeRule(builder, request, "Note-taking field labels");
            if (request.RequestedItemCount > 0)
            {
                // For note-taking the count means completion fields, as an approximate target. A
                // count of 6 asks for about 6 blanks.
                builder.AppendLine($"- Note-taking requested item count means number of completion fields/blanks: create about {request.RequestedItemCount} fields and keep field labels simple for the resolved profile.");
            }

            builder.AppendLine("- Do not use Markdown pipe tables. Do not escape underscores. Use short plain blanks such as _____. Avoid huge grids and very long single-line table strings.");
            // The explicit ban on sequencing wording separates this branch's output from the
            // sequencing branch above.
            builder.AppendLine("- Do not create Sequencing. Do not write 'Mets dans le bon ordre', 'Ordre correct', or event-order items.");
            builder.AppendLine("- Preferred studentPage format: 'Ecoute le texte et complete les informations.' then 'Jean' with '- Heure du lever: _____', '- Transport: _____', '- Activite apres les cours: _____', then matching fields for 'Margo'.");
        }
        else
        {
            // The mixed-listening shape applies only to listening requests. A reading task type
            // containing 'mixed' falls through to the analysis or general lines.
            if (isListening
                && (taskType.Contains("mixed", StringComparison.OrdinalIgnoreCase)
                    || taskType.Contains("gemischt", StringComparison.OrdinalIgnoreCase)))
            {
                builder.AppendLine("- Mixed Listening: use exactly this studentPage shape: short listening instruction, 'A. Comprehension globale' with items 1-2, then 'B. Details' with remaining numbered items.");
                builder.AppendLine("- Always create at least one real item under each section; do not output headings without items; do not put tasks only in solution.");
                builder.AppendLine("- Valid item types: simple questions, Vrai/Faux statements, multiple-choice stems/options, or simple short-answer prompts.");
                AppendStudentTaskLanguageSubtypeRule(builder, request, "Mixed listening item content");
            }
            else if (taskType.Contains("analysis", StringComparison.OrdinalIgnoreCase) || taskType.Contains("analyse", StringComparison.OrdinalIgnoreCase))
            {
                builder.AppendLine("- Analysis: ask source-based preparation questions about evidence, perspective, structure, concepts, or claims; do not grade or score.");
            }
            else
            {
                // The fallback covers every task type not claimed by an earlier branch, with
                // listening and reading getting different wording and subtype labels.
                builder.AppendLine(isListening
                    ? "- Mixed listening comprehension: include some global items and some detail items; use recognition or short controlled answers where helpful."
                    : "- General comprehension: use global/detail/vocabulary or short-answer items as appropriate; no gap-fill unless requested.");
                AppendStudentTaskLanguageSubtypeRule(
                    builder,
                    request,
                    isListening ? "Mixed listening item content" : "Comprehension questions/tasks");
            }
        }

        // Written after every branch on the source-based path.
        builder.AppendLine("- warnings contains only real source limitations, mismatch, or insufficiency warnings.");
    }

    /// <summary>
    /// Emits the DIFFERENTIATION PROFILE block from the resolved profile name, matched
    /// case-insensitively. A blank or missing profile writes nothing, not even the heading. Any
    /// name other than Easier or Harder, such as 'Normal', 'Mixed' or an unrecognized value, gets
    /// the Normal/Mixed lines.
    /// </summary>
    private static void AppendDifferentiationProfileLean(StringBuilder builder, AiTaskRequest request)
    {
        var profile = GetParameter(request, "ResolvedDifferentiationProfile");
        if (string.IsNullOrWhiteSpace(profile))
        {
            return;
        }

        builder.AppendLine("DIFFERENTIATION PROFILE:");
        if (string.Equals(profile, "Easier", StringComparison.OrdinalIgnoreCase))
        {
            builder.AppendLine("- Easier: use simpler wording at the same item count unless fewer items were requested.");
            builder.AppendLine("- Prefer recognition formats: multiple choice, Vrai/Faux, matching, speaker matching, names/times/places.");
            builder.AppendLine("- Use simple direct stems, short concrete items, controlled answer formats, and concrete source facts.");
            builder.AppendLine("- Avoid inference and avoid advanced grammar.");
        }
        else if (string.Equals(profile, "Harder", StringComparison.OrdinalIgnoreCase))
        {
            builder.AppendLine("- Harder: allow more inference, justification, full-sentence answers, sequencing, and careful distractor discrimination.");
            builder.AppendLine("- Stay source-based and level-appropriate; do not invent unsupported facts.");
        }
        else
        {
            builder.AppendLine("- Normal/Mixed: use a balanced global/detail mix with some short-answer items when appropriate.");
            builder.AppendLine("- Keep all items level-appropriate and source-based.");
        }

        // The optional effect summary is appended after whichever profile lines were chosen.
        AppendLineIfPresent(builder, "- Differentiation effect", GetParameter(request, "DifferentiationEffectSummary"));
    }

    /// <summary>
    /// Writes one listening subtype template, chosen by the first matching check; each branch
    /// returns, so at most one template is written. The global and detail checks run before the
    /// mixed check. A type such as 'Mixed global and detail' that reaches them gets the Global
    /// Understanding template, and 'Mixed details' gets the Detailed template.
    /// </summary>
    private static void AppendListeningSubtypeProfileLean(StringBuilder builder, AiTaskRequest request, string taskType)
    {
        if (IsNoteTakingTableTaskType(taskType))
        {
            builder.AppendLine("- Listening subtype Information Completion stable template: create line-based completion fields only.");
            builder.AppendLine("- Do not include Sequencing, event ordering, 'Ordre correct', or 'Mets dans le bon ordre'.");
            return;
        }

        if (taskType.Contains("order", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("sequence", StringComparison.OrdinalIgnoreCase))
        {
            builder.AppendLine("- Listening subtype Sequencing stable template: create unordered event/action statements only.");
            builder.AppendLine("- Do not include note-taking field blanks or completion-table instructions.");
            return;
        }

        // 'qui dit quoi' is accepted here as a speaker-matching keyword in addition to the English
        // forms.
        if (taskType.Contains("speaker", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("who says what", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("qui dit quoi", StringComparison.OrdinalIgnoreCase))
        {
            builder.AppendLine("- Listening subtype Speaker Matching stable template: use Who Says What / Qui dit items or source-based statements to match.");
            builder.AppendLine("- Do not include sequencing or note-taking table fields.");
            return;
        }

        if (taskType.Contains("global", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("gist", StringComparison.OrdinalIgnoreCase))
        {
            builder.AppendLine("- Listening subtype Global Understanding stable template: create 3-5 broad gist items.");
            builder.AppendLine("- Ask about topic, situation, speakers, general purpose, and main idea; avoid exact times/details unless essential.");
            builder.AppendLine("- Use simple French, preferably MC / Vrai-Faux / short-answer recognition items.");
            return;
        }

        if (taskType.Contains("detail", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("detailed", StringComparison.OrdinalIgnoreCase))
        {
            builder.AppendLine("- Listening subtype Detailed Understanding stable template: ask concrete detail items.");
            builder.AppendLine("- Use times, names, transport, activities, days, places, and simple sequence facts from the transcript.");
            builder.AppendLine("- Use simple French, preferably MC / Vrai-Faux / short-answer recognition items.");
            return;
        }

        if (taskType.Contains("mixed", StringComparison.OrdinalIgnoreCase)
            || taskType.Contains("gemischt", StringComparison.OrdinalIgnoreCase))
        {
            builder.AppendLine("- Listening subtype Mixed stable template: split studentPage into two visible sections.");
            builder.AppendLine("- Section A: Comprehension globale: exactly 2 broad gist items.");
            builder.AppendLine("- Section B: Details: all remaining items are concrete details from the transcript.");
            builder.AppendLine("- Use simple French, MC / Vrai-Faux / short-answer only, and do not make all items details.");
            return;
        }

        // Questions to text is checked after all keyword templates, so a type that also contains
        // one of those keywords gets that template instead.
        if (IsQuestionsToTextTaskType(taskType))
        {
            builder.AppendLine("- Listening subtype Questions-to-transcript: create simple source-based questions about the transcript; do not output only answers.");
            return;
        }

        // Fallback when no earlier check matched.
        builder.AppendLine("- Default listening stable template: mix one or two global items with concrete detail items; use simple source-based French.");
    }

    /// <summary>
    /// Writes the rules for one dedicated output skeleton by dispatching on its Id to a
    /// per-skeleton method. The two header lines are always written. An Id that matches no case,
    /// compared as an exact case-sensitive string, leaves only those lines.
    /// </summary>
    private static void AppendDedicatedOutputSkeletonRules(
        StringBuilder builder,
        AiTaskRequest request,
        ContextBundle contextBundle,
        MaterialOutputSkeleton skeleton)
    {
        builder.AppendLine($"Dedicated output skeleton: {skeleton.Id}.");
        // The header forbids mixing skeleton formats, and exactly one per-skeleton method runs
        // below for a known Id.
        builder.AppendLine("- Use only this selected wizard skeleton. Do not borrow format rules from other Micro-Wizards.");
        // Only the cases that pass the context bundle give their rule methods access to source
        // context. The two multiple-choice cases and the true/false, short-answer and
        // open-questions cases receive just the request.
        switch (skeleton.Id)
        {
            case "gap-fill-cloze-v0":
                AppendGapFillDedicatedSkeletonRules(builder, request, contextBundle);
                break;
            case "multiple-choice-v0":
                AppendMultipleChoiceDedicatedSkeletonRules(builder, request);
                break;
            case "multiple-choice-test-plain-v0":
                AppendSectionedPlainTextMultipleChoiceDedicatedSkeletonRules(builder, request);
                break;
            case "matching-v0":
                AppendMatchingDedicatedSkeletonRules(builder, request, contextBundle);
                break;
            case "true-false-not-in-text-v0":
                AppendTrueFalseDedicatedSkeletonRules(builder, request);
                break;
            case "short-answer-questions-v0":
                AppendShortAnswerDedicatedSkeletonRules(builder, request);
                break;
            case "open-questions-v0":
                AppendOpenQuestionsDedicatedSkeletonRules(builder, request);
                break;
            case "who-says-what-v0":
                AppendWhoSaysWhatDedicatedSkeletonRules(builder, request, contextBundle);
                break;
            case "sequencing-v0":
                AppendSequencingDedicatedSkeletonRules(builder, request, contextBundle);
                break;
            case "note-taking-table-v0":
                AppendNoteTakingTableDedicatedSkeletonRules(builder, request, contextBundle);
                break;
            case "source-profile-v0":
                AppendSourceProfileDedicatedSkeletonRules(builder, request, contextBundle);
                break;
            case "cause-effect-chain-v0":
                AppendCauseEffectChainDedicatedSkeletonRules(builder, request, contextBundle);
                break;
            case "explanation-v0":
                AppendExplanationDedicatedSkeletonRules(builder, request, contextBundle);
                break;
            case "notebook-entry-v0":
                AppendNotebookEntryDedicatedSkeletonRules(builder, request, contextBundle);
                break;
            case "board-plan-v0":
                AppendBoardPlanDedicatedSkeletonRules(builder, request, contextBundle);
                break;
            case "timeline-v0":
                AppendTimelineDedicatedSkeletonRules(builder, request, contextBundle);
                break;
            case "comparison-table-v0":
                AppendComparisonTableDedicatedSkeletonRules(builder, request, contextBundle);
                break;
            case "thesis-evidence-explanation-v0":
                AppendThesisEvidenceExplanationDedicatedSkeletonRules(builder, request, contextBundle);
                break;
            case "graduated-hints-v0":
                AppendGraduatedHintsDedicatedSkeletonRules(builder, request, contextBundle);
                break;
            case "three-level-version-v0":
                AppendThreeLevelVersionDedicatedSkeletonRules(builder, request, contextBundle);
                break;
        }
    }
}
