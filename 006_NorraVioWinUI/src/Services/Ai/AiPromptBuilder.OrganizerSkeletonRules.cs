/*
 * Builds the task-specific rule text that goes into an AI prompt. The rules cover note-taking
 * tables, source profiles, cause-effect chains, explanations, notebook entries, board plans and
 * board notes, timelines, comparison tables, thesis-evidence-explanation sets and graduated hints,
 * along with shared blocks for task-intent priority and output languages. Every method writes into
 * a StringBuilder owned by the caller, which also decides the order in which blocks appear. Each
 * skeleton method reads AiOutputPartOptions.FromRequest once, and those flags decide whether lines
 * for solution, vocabulary, didacticRemarks or teacherNotes ask for content or for an empty part.
 * The skeleton methods also add a count line only when RequestedItemCount is positive, call
 * AppendStudentTaskLanguageSubtypeRule with a label for the content it governs, and branch on
 * HasUsableContext. Language wording comes from the final language contract, reached through
 * RequireFinalLanguageContract.
 */
using System.Text;
using System.Text.Json;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;
public sealed partial class AiPromptBuilder
{

    /// <summary>
    /// Adds the fixed note-taking table rules, plus up to three variable lines: a field count, one
    /// of two solution lines, and a source-facts line. The example rows are plain text for the
    /// model to imitate, not a table the code builds. With RequestedItemCount 5 the prompt gets
    /// "Create exactly 5 fields…"; with 0 it gets no count line.
    /// </summary>
    private static void AppendNoteTakingTableDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request, Models.ContextBundle contextBundle)
    {
        // Options are read from the request once, and only IncludeSolutions is used further down
        // in this method.
        var optionsNoteTakingTable = AiOutputPartOptions.FromRequest(request);

        builder.AppendLine("- For Note-taking Table, studentPage must include the table or completion fields students should fill in. solution must provide the completed fields when solutions are requested.");
        builder.AppendLine("- For Note-taking Table, studentPage must contain a table or clearly labeled fields for students to complete.");
        builder.AppendLine("- Do not turn this into ordinary gap-fill sentences.");
        // The sample shape is written as indented lines under this bullet, so the model reads it
        // as an example and not as further rules.
        builder.AppendLine("- Acceptable shape:");
        builder.AppendLine("  Instruction.");
        builder.AppendLine("  | Information | Notes |");
        builder.AppendLine("  | Person | _____ |");
        builder.AppendLine("  | Place | _____ |");
        builder.AppendLine("  | Food | _____ |");
        builder.AppendLine("- Line-based table shape is also valid: Person: _____ / Place: _____ / Food: _____.");
        builder.AppendLine("- solution contains the completed fields with the same labels.");
        builder.AppendLine("- studentPage structure: short instruction, then simple line-based person/topic headings with completion fields.");
        builder.AppendLine("- Use labels/categories and blanks/placeholders such as _____. Markdown pipe tables and line-based labels are both valid.");
        // A zero or negative count means no count was requested. In that case the "at least two …
        // at least three" guidance that follows is the only size rule the model sees.
        if (request.RequestedItemCount > 0)
        {
            // The count fills the sentence directly, and the sentence also tells the model what to
            // do when the source cannot supply that many fields: make as many as it can and add a
            // warning.
            builder.AppendLine($"- Requested item count means number of completion fields/blanks. Create exactly {request.RequestedItemCount} fields unless source/context is insufficient; then create as many valid fields as possible and add a real warning.");
        }
        builder.AppendLine("- Include at least two persons/topics/categories and at least three completion fields/placeholders where feasible.");
        builder.AppendLine("- Do not write 'Mets dans le bon ordre', 'Ordre correct', or event-order items.");
        // The label says which parts of the output the shared student-language rule applies to for
        // this task type.
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Note-taking field labels and categories");
        // Exactly one of the two lines is written, so the model always gets an explicit
        // instruction for the solution part: either fill it or leave it empty.
        builder.AppendLine(optionsNoteTakingTable.IncludeSolutions ? "- solution repeats the same fields with completed information." : "- solution is empty because solutions were not requested.");
        builder.AppendLine("- Do not create multiple-choice, open questions, gap-fill sentences, speaker matching, or sequencing output.");
        // There is no else branch, so a request without usable context gets no source-facts
        // instruction at all.
        if (HasUsableContext(contextBundle))
        {
            builder.AppendLine("- Use concrete source information such as names, times, places, transport, activities, numbers, or key facts.");
        }
    }

    /// <summary>
    /// Writes a fixed precedence block that does not depend on the request. It ranks wizard and
    /// task type first, then teacher instructions, then source, then learning objective, then
    /// defaults. The blank lines before and after set it apart from the sections around it.
    /// </summary>
    private static void AppendTaskIntentPriorityRules(StringBuilder builder)
    {
        builder.AppendLine();
        builder.AppendLine("TASK INTENT PRIORITY:");
        builder.AppendLine("- Follow the selected Micro-Wizard / task type first.");
        builder.AppendLine("- Teacher instructions and explicit task requests outrank the learning objective.");
        builder.AppendLine("- Learning Objective is background guidance, not the task command. If it conflicts with Teacher Instructions, follow Teacher Instructions.");
        builder.AppendLine("- Use source/context content next, then the learning objective, then subject/grade/proficiency defaults.");
        builder.AppendLine("- The learning objective guides level, topic, focus, and optional examples. It must not change the task type.");
        builder.AppendLine("- Do not let a grammar objective turn a content request into grammar drill.");
        builder.AppendLine("- If the teacher asks for content material, create content-based material even if the learning objective mentions a grammar focus.");
        builder.AppendLine("- Only make grammar the main task if the selected wizard or teacher instructions explicitly ask for grammar practice or grammar explanation.");
        builder.AppendLine();
    }

    /// <summary>
    /// Writes scoped language overrides from the final language contract. When the contract reports
    /// no overrides, the method returns before writing anything, not even the header.
    /// </summary>
    private static void AppendExplicitOutputLanguageOverrideRules(StringBuilder builder, AiTaskRequest request)
    {
        // RequireFinalLanguageContract supplies the contract that ResolveTeacherFacingLanguage
        // also reads, so override lines and teacher-language lines come from the same resolved
        // data.
        var overrides = RequireFinalLanguageContract(request).ExplicitOverrides;
        if (!overrides.HasAny)
        {
            return;
        }

        builder.AppendLine("SCOPED LANGUAGE OVERRIDES:");
        // Each language role is handed to AppendLineIfPresent with its own label, one call per
        // role, always in the same order.
        AppendLineIfPresent(builder, "- All output", overrides.AllOutputLanguage);
        AppendLineIfPresent(builder, "- Material content", overrides.MaterialContentLanguage);
        AppendLineIfPresent(builder, "- Student instructions", overrides.StudentInstructionLanguage);
        AppendLineIfPresent(builder, "- Student responses", overrides.StudentResponseLanguage);
        AppendLineIfPresent(builder, "- Solutions", overrides.SolutionLanguage);
        AppendLineIfPresent(builder, "- Source", overrides.SourceLanguage);
        AppendLineIfPresent(builder, "- Target", overrides.TargetLanguage);
        AppendLineIfPresent(builder, "- Teacher-facing", overrides.TeacherFacingLanguage);
        // Reminds the model that each value applies only to its own role. For example, a
        // solution-language override must not be applied to the student instructions.
        builder.AppendLine("- These scoped values are already reflected in the final language contract; do not broaden one role into another.");
        builder.AppendLine();
    }

    /// <summary>
    /// Writes the teacher-facing language section. Which lines it contains depends on the
    /// ProduceDidacticRemarks flag of the request's output options.
    /// </summary>
    private static void AppendTeacherFacingLanguageBlock(StringBuilder builder, AiTaskRequest request)
    {
        var teacherLanguage = ResolveTeacherFacingLanguage(request, out _);
        // A null or whitespace language is replaced by a descriptive phrase, so the sentence still
        // reads well, e.g. "Write warnings in the existing classroom/teacher language."
        if (string.IsNullOrWhiteSpace(teacherLanguage))
        {
            teacherLanguage = "the existing classroom/teacher language";
        }

        builder.AppendLine();
        builder.AppendLine("TEACHER-FACING LANGUAGE:");
        // When didactic remarks are turned off, only warnings get a language rule, and
        // didacticRemarks and teacherNotes are told to stay empty. The early return skips the
        // fuller block below, so the blank separator line is written here too.
        if (!AiOutputPartOptions.FromRequest(request).ProduceDidacticRemarks)
        {
            builder.AppendLine($"- Write warnings in {teacherLanguage}.");
            builder.AppendLine("- Keep didacticRemarks and teacherNotes empty because ProduceDidacticRemarks=false.");
            builder.AppendLine("- Keep student-facing task content governed by the selected Micro-Wizard, source language, and instruction-language policy.");
            builder.AppendLine();
            return;
        }

        // This line is reached only when ProduceDidacticRemarks is true. The same language then
        // covers all three teacher-facing parts.
        builder.AppendLine($"- Write didacticRemarks, teacherNotes, and warnings in {teacherLanguage}.");
        builder.AppendLine("- If the teacher explicitly requests a different language for teacher-facing notes, follow that request.");
        builder.AppendLine("- Keep student-facing task content governed by the selected Micro-Wizard, source language, and instruction-language policy.");
        builder.AppendLine("- Foreign-language examples or source excerpts may remain in the source/target language where pedagogically necessary.");
        builder.AppendLine("- Do not mix teacher-facing warnings into studentPage.");
        builder.AppendLine();
    }

    /// <summary>
    /// Returns the teacher-facing language from the final contract. The out parameter reports where
    /// that value came from: the ResolutionSources entry under "TeacherFacingLanguage" if there is
    /// one, otherwise the fixed label "FinalResolvedLanguageContract". Both callers in this code
    /// discard that source.
    /// </summary>
    private static string ResolveTeacherFacingLanguage(AiTaskRequest request, out string source)
    {
        var contract = RequireFinalLanguageContract(request);
        source = contract.ResolutionSources.TryGetValue("TeacherFacingLanguage", out var resolvedSource) ? resolvedSource : "FinalResolvedLanguageContract";
        return contract.TeacherFacingLanguage;
    }

    /// <summary>
    /// Produces the no-source warning sentence in German or English. The choice follows the
    /// teacher-facing language, since warnings are teacher-facing text. Source profile,
    /// cause-effect, thesis-evidence and graduated-hints rules paste this sentence into the prompt
    /// so the model can reuse it word for word.
    /// </summary>
    private static string BuildNoSourceWarning(AiTaskRequest request)
    {
        var language = ResolveTeacherFacingLanguage(request, out _);
        // Any language that IsGermanLanguage does not accept gets the English sentence. That
        // includes a null or empty teacher language.
        return IsGermanLanguage(language)
            ? "Kein Quellentext wurde im Kontext gefunden; die Aufgabe" + " wurde auf Basis des Themas bzw. allgemeinen Fachwissens erstellt."
            : "No source text was found in the context; the material was created from the topic or general subject knowledge.";
    }

    /// <summary>
    /// Matches by substring and ignores case. "German (Austria)" and "deutsch" both return true,
    /// "English" returns false, and null or whitespace returns false before any Contains call is
    /// made.
    /// </summary>
    private static bool IsGermanLanguage(string language)
    {
        return !string.IsNullOrWhiteSpace(language)
            && (language.Contains("German", StringComparison.OrdinalIgnoreCase)
                || language.Contains("Deutsch", StringComparison.OrdinalIgnoreCase)
                || language.Contains("deutsch", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Adds source-profile rules. Whether students get a blank template or a filled profile is left
    /// to the model through trigger phrases in the text; the code itself does not branch on it. The
    /// code does branch on four output flags and on whether usable context exists.
    /// </summary>
    private static void AppendSourceProfileDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request, Models.ContextBundle contextBundle)
    {
        var optionsSourceProfile = AiOutputPartOptions.FromRequest(request);

        builder.AppendLine("- Purpose: create a structured profile of a source/document/image/text.");
        builder.AppendLine("- studentPage shape: 'Source Profile: [short title]' plus fields such as type of source, author/speaker/creator, date/time/context, topic, audience, perspective/position, intention/purpose, key information, reliability/limitations, and first interpretation/question.");
        // The trigger phrases are quoted to the model literally, including the German
        // "Arbeitsauftrag", so that requests written in either language can be recognised.
        builder.AppendLine("- If the teacher says students should identify, students should complete, create a task, Arbeitsauftrag, students fill in, or source profile task, create a student template: studentPage has instructions, prompts, blank lines, and optional sentence starters, but no filled source-fact answers.");
        builder.AppendLine("- If the teacher explicitly asks for a ready profile, model profile, filled profile, or teacher support, a filled profile may be provided where appropriate.");
        builder.AppendLine("- In student-template mode, put the filled model profile only in solution. Do not leak topic, time, people, purpose, or source-content answers into studentPage.");
        builder.AppendLine("- Do not hallucinate author, date, place, historical context, creator, or reliability claims. If information is unknown, write 'not stated in the source' or the language-policy equivalent.");
        builder.AppendLine("- Younger/lower profiles: use fewer fields, simpler wording, concrete prompts, and sentence starters. Higher profiles: include analytical fields such as perspective, intention, reliability, and context.");
        builder.AppendLine("- Do not turn the source profile into general comprehension questions unless the teacher explicitly asks.");
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Source-profile headings, prompts, and filled entries");
        // Each of the four output parts gets exactly one line, either asking for content or
        // marking the part empty. With IncludeSolutions false, for example, the model is told that
        // solution is empty.
        builder.AppendLine(optionsSourceProfile.IncludeSolutions ? "- solution contains a filled model profile where the source supports it; unknown facts stay marked as not stated." : "- solution is empty because solutions were not requested.");
        builder.AppendLine(optionsSourceProfile.IncludeFocus ? "- vocabulary contains source-analysis terms / Focus content." : "- vocabulary stays empty unless the teacher explicitly requested focus terms.");
        builder.AppendLine(optionsSourceProfile.IncludeDidacticRemarks ? "- didacticRemarks may briefly note how to use the profile for source work." : "- didacticRemarks is empty unless requested.");
        builder.AppendLine(optionsSourceProfile.IncludeTeacherNotes ? "- teacherNotes contains only explicitly requested teacher-facing support." : "- teacherNotes is empty unless requested.");
        // With usable context the model is pointed to the excerpts. Without it, a generic template
        // is requested and the ready-made no-source warning sentence is embedded in the line.
        if (HasUsableContext(contextBundle))
        {
            builder.AppendLine("- Use source/context fields and excerpts where available.");
        }
        else
        {
            builder.AppendLine($"- If no source is available, create a generic source-profile template and add this warning: {BuildNoSourceWarning(request)}");
        }
    }

    /// <summary>
    /// Adds cause-effect chain rules. Unlike the note-taking table, the count here is approximate:
    /// "about N links", and a different count only leads to a warning. Missing context gets the
    /// embedded no-source warning.
    /// </summary>
    private static void AppendCauseEffectChainDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request, Models.ContextBundle contextBundle)
    {
        var optionsCauseEffect = AiOutputPartOptions.FromRequest(request);

        builder.AppendLine("- Purpose: create a cause-effect chain for an event, process, text, historical development, scientific process, argument, or narrative.");
        builder.AppendLine("- studentPage shape: 'Cause-Effect Chain: [topic]' followed by Cause 1 -> Effect 1 -> Effect 2 -> Consequence, or line-based entries with Cause and Effect fields.");
        builder.AppendLine("- Use clear causal language and distinguish cause, trigger, effect, and consequence where appropriate.");
        builder.AppendLine("- Student task shape may leave some fields blank; ready explanation shape may complete the chain in studentPage.");
        builder.AppendLine("- Do not invent unsupported source-specific causality. If the source is insufficient, produce a cautious chain and add a warning.");
        builder.AppendLine("- Lower profiles: short links and concrete wording. Higher profiles: include multi-causal, short-term/long-term, or direct/indirect distinctions where appropriate.");
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Cause-effect headings, links, and chain content");
        // Only positive counts add the link-count line. With 4 the text reads "Create about 4
        // links where feasible".
        if (request.RequestedItemCount > 0)
        {
            builder.AppendLine($"- Requested item count means number of chain links. Create about {request.RequestedItemCount} links where feasible; count drift is warning-only.");
        }
        builder.AppendLine(optionsCauseEffect.IncludeSolutions ? "- solution contains the expected completed chain or model links." : "- solution is empty because solutions were not requested.");
        builder.AppendLine(optionsCauseEffect.IncludeFocus ? "- vocabulary contains key causes/effects/concepts / Focus content." : "- vocabulary stays empty unless the teacher explicitly requested focus terms.");
        builder.AppendLine(optionsCauseEffect.IncludeDidacticRemarks ? "- didacticRemarks may briefly mention causal reasoning or differentiation support." : "- didacticRemarks is empty unless requested.");
        builder.AppendLine(optionsCauseEffect.IncludeTeacherNotes ? "- teacherNotes contains only explicitly requested teacher-facing support." : "- teacherNotes is empty unless requested.");
        // A single ternary writes one of two context lines. In the no-context case, the warning
        // sentence from BuildNoSourceWarning is joined onto the end.
        builder.AppendLine(HasUsableContext(contextBundle) ? "- Base source-specific chain links on provided source/context." : "- If no task/source exists, create a useful topic-based chain and add this warning when source-based work was expected: " + BuildNoSourceWarning(request));
    }

    /// <summary>
    /// Adds explanation rules. Only the solution and vocabulary parts are toggled here. This method
    /// writes no lines about didacticRemarks or teacherNotes.
    /// </summary>
    private static void AppendExplanationDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request, Models.ContextBundle contextBundle)
    {
        var optionsExplanation = AiOutputPartOptions.FromRequest(request);

        builder.AppendLine("- Purpose: create a clear explanation of the selected topic, concept, rule, event, process, grammar point, method, or idea.");
        builder.AppendLine("- studentPage shape: title, then a short learner-appropriate explanation. Optional sections: What is it? Important idea. Example. Why it matters / how to use it.");
        builder.AppendLine("- Explain; do not quiz. Do not create comprehension questions, gap-fill, matching, or worksheet tasks unless the teacher explicitly asks.");
        builder.AppendLine("- Younger/lower profiles: short sections, clear sentences, concrete examples, no overload. Higher profiles: precise concepts, abstract links, and subject terminology are allowed.");
        builder.AppendLine("- Include examples where useful. Avoid invented source-specific facts; add a warning if source-specific information is missing.");
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Explanation text and examples");
        builder.AppendLine(optionsExplanation.IncludeSolutions ? "- solution contains only requested model answer or teacher support; otherwise keep it concise." : "- solution is empty because solutions were not requested.");
        builder.AppendLine(optionsExplanation.IncludeFocus ? "- vocabulary contains key terms / Focus content." : "- vocabulary stays empty unless the teacher explicitly requested focus terms.");
        // Without context the model explains from the teacher's topic and adds a warning only when
        // important information is missing. It is not handed a fixed warning sentence.
        if (HasUsableContext(contextBundle))
        {
            builder.AppendLine("- Base the explanation on provided source/context where available.");
        }
        else
        {
            builder.AppendLine("- If no source is available, explain from the teacher topic/instructions and add a warning only when important information is missing.");
        }
    }

    /// <summary>
    /// Adds notebook-entry (Hefteintrag) rules for a short record students can copy. It toggles
    /// solution and vocabulary and writes one of two context lines, and writes no count line.
    /// </summary>
    private static void AppendNotebookEntryDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request, Models.ContextBundle contextBundle)
    {
        var optionsNotebook = AiOutputPartOptions.FromRequest(request);

        builder.AppendLine("- Purpose: create a concise notebook entry / Hefteintrag that students can copy or keep as a learning record.");
        builder.AppendLine("- studentPage shape: heading, key definition/rule/core idea, 2-4 important points, short example, optional memory sentence / Merksatz.");
        builder.AppendLine("- Keep it shorter and more copy-friendly than a full explanation. Prefer clear structure and simple sections.");
        builder.AppendLine("- Avoid worksheet-style tasks, comprehension questions, and name/date headers unless explicitly requested.");
        builder.AppendLine("- Lower profiles: short sentences and simple bullet points. Higher profiles: precise terminology is allowed.");
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Notebook entry headings, points, and examples");
        builder.AppendLine(optionsNotebook.IncludeSolutions ? "- solution contains only requested teacher support; normally keep it empty or very short." : "- solution is empty because solutions were not requested.");
        builder.AppendLine(optionsNotebook.IncludeFocus ? "- vocabulary contains key terms / Focus content." : "- vocabulary stays empty unless the teacher explicitly requested focus terms.");
        // Without usable context, the entry is built from the topic or objective, and a warning is
        // asked for only when essential information is missing.
        builder.AppendLine(HasUsableContext(contextBundle) ? "- Stay aligned with the provided source/context." : "- Create the entry from the topic/objective and warn only if essential information is missing.");
    }

    /// <summary>
    /// Adds board-plan (Tafelbild) rules. This output is teacher-facing: the text tells the model
    /// to put the layout under Teacher Notes in LEFT, CENTER, RIGHT and BOTTOM areas and to produce
    /// no Student Page.
    /// </summary>
    private static void AppendBoardPlanDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request, Models.ContextBundle contextBundle)
    {
        var optionsBoardPlan = AiOutputPartOptions.FromRequest(request);

        builder.AppendLine("- Purpose: create a board plan / Tafelbild with a clear classroom visual structure.");
        builder.AppendLine("- Board Plan means board-ready visual/structured short information for the classroom board, not a student exercise.");
        // The spatial areas and the content assigned to each are spelled out, so that the layout
        // keeps the same structure from one output to the next.
        builder.AppendLine("- This is teacher-facing primary material. In # Teacher Notes use BOARD PLAN followed by LEFT, CENTER, RIGHT and BOTTOM spatial areas. Place key term/definition on LEFT; bracketed concept/step nodes with arrows (→, ↓) in CENTER; a short example on RIGHT; takeaway at BOTTOM. Do not produce a Student Page.");
        // Square-bracket nodes and the Unicode arrows are required as literal characters, and
        // LaTeX is ruled out, so the plan stays plain text.
        builder.AppendLine("- Use literal square brackets for nodes and Unicode arrows → and ↓. Do not use LaTeX or math commands. Area headings may include a short caption after a colon.");
        builder.AppendLine("- Structure may use arrows, indentation, clusters, simple columns, cause-event-consequence chains, or short hierarchy lines.");
        builder.AppendLine("- Think like a teacher writing on the board: short phrases, visual grouping, not too verbose.");
        builder.AppendLine("- Do not create questions unless the teacher explicitly asks for board questions.");
        builder.AppendLine("- Do not create gap-fill, cloze, multiple-choice, comprehension exercises, worksheet tasks, a full lesson plan, or image-rendering instructions.");
        builder.AppendLine("- Lower profiles: fewer elements and simple wording. Higher profiles: more conceptual structure is allowed.");
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Board-plan labels and grouped content");
        builder.AppendLine(optionsBoardPlan.IncludeSolutions ? "- solution contains only requested teacher support; usually keep it empty." : "- solution is empty because solutions were not requested.");
        builder.AppendLine(optionsBoardPlan.IncludeFocus ? "- vocabulary contains key terms / Focus content." : "- vocabulary stays empty unless the teacher explicitly requested focus terms.");
        // There is no else branch, so a request without usable context gets no source-related line
        // for the board plan.
        if (HasUsableContext(contextBundle))
        {
            builder.AppendLine("- Use source/context terms and structure where relevant.");
        }
    }

    /// <summary>
    /// Adds the shorter board-note (Tafelanschrieb) route hint. Of the output options it reads only
    /// IncludeSolutions, and it adds a context line only when usable context exists.
    /// </summary>
    private static void AppendBoardNoteRouteHintRules(StringBuilder builder, AiTaskRequest request, Models.ContextBundle contextBundle)
    {
        var optionsBoardNote = AiOutputPartOptions.FromRequest(request);

        builder.AppendLine("- Board Note route hint: create a concise board-ready note / Tafelanschrieb.");
        builder.AppendLine("- Use headings, bullets, arrows, key terms, and compact phrasing that can be copied to the board.");
        // Separates this route from the board plan so the model does not produce a full board
        // layout for a board note.
        builder.AppendLine("- Board Note is shorter than Board Plan: no full board layout, no full lesson plan, and no worksheet by default.");
        builder.AppendLine("- Do not create comprehension questions unless the teacher explicitly asks for questions.");
        builder.AppendLine("- Do not create a generic list of prompts; create ready board content.");
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Board-note headings, bullets, and examples");
        builder.AppendLine(optionsBoardNote.IncludeSolutions ? "- solution contains only requested teacher support; usually keep it empty." : "- solution is empty because solutions were not requested.");
        if (HasUsableContext(contextBundle))
        {
            builder.AppendLine("- Use source/context terms and examples where relevant.");
        }
    }

    /// <summary>
    /// Adds timeline rules for one of two modes. The mode comes from the TimelineMode parameter,
    /// with "ReadyTimeline" given to FirstNonEmpty as the fallback, and it is echoed into the
    /// prompt before the branch.
    /// </summary>
    private static void AppendTimelineDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request, Models.ContextBundle contextBundle)
    {
        var optionsTimeline = AiOutputPartOptions.FromRequest(request);
        var timelineMode = FirstNonEmpty(GetParameter(request, "TimelineMode"), "ReadyTimeline");
        builder.AppendLine("- Purpose: create a chronological timeline activity or ready learning timeline from events in a source/topic.");
        builder.AppendLine($"- Timeline mode: {timelineMode}.");
        // An optional reason for the chosen mode is passed on with its label through
        // AppendLineIfPresent.
        AppendLineIfPresent(builder, "- Timeline mode reason", GetParameter(request, "TimelineModeReason"));
        // The comparison ignores case, so "exerciseordering" also selects the ordering branch. Any
        // other value takes the ReadyTimeline branch, while the line written above still echoes
        // the raw value: a mode of "Sorting" prints "Timeline mode: Sorting." and then the
        // ready-timeline rules.
        if (string.Equals(timelineMode, "ExerciseOrdering", StringComparison.OrdinalIgnoreCase))
        {
            // In ordering mode the correct order belongs only in solution, so the student page
            // does not give away the answer.
            builder.AppendLine("- ExerciseOrdering mode: create a student activity with unordered/shuffled events. Put the correct order only in solution when solutions are requested.");
            builder.AppendLine("- Title should indicate Timeline / Chronology, but the task may ask students to arrange events.");
        }
        else
        {
            builder.AppendLine("- ReadyTimeline mode: create a completed chronological timeline in studentPage.");
            builder.AppendLine("- Do not make students order events, do not shuffle events, and do not require a solution unless explicitly requested.");
        }
        builder.AppendLine("- Read and use provided source/context text when available; do not treat the learning objective as the source.");
        builder.AppendLine("- Do not invent dates/events beyond the source unless topic-only generation is clearly requested.");
        builder.AppendLine("- Lower profiles: fewer, clearer events. Higher profiles: add brief cause/context notes where useful.");
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Timeline dates, event labels, and instructions");
        if (request.RequestedItemCount > 0)
        {
            // With a count of 6 the model is asked for about or exactly 6 events. If the source
            // has fewer, it should use what exists and add a warning.
            builder.AppendLine($"- Requested item count means number of events. Create about/exactly {request.RequestedItemCount} events where the source supports it. If the source has fewer events, use available events and add a warning.");
        }
        builder.AppendLine(optionsTimeline.IncludeSolutions ? "- solution contains the correct order or completed timeline for student activity shapes." : "- solution is empty because solutions were not requested.");
        builder.AppendLine(optionsTimeline.IncludeFocus ? "- vocabulary contains key dates/terms / Focus content." : "- vocabulary stays empty unless the teacher explicitly requested focus terms.");
        // The two branches differ in when a warning is due: with context when the chronology is
        // not fully supported, without context only if a source-based timeline was requested.
        if (HasUsableContext(contextBundle))
        {
            builder.AppendLine("- Base events on provided source/context. Add a warning if chronology cannot be fully supported by the source.");
        }
        else
        {
            builder.AppendLine("- If no usable source/context text is available, work topic-only and add a warning only when the teacher requested a source-based timeline.");
        }
    }

    /// <summary>
    /// Adds comparison-table rules. The mode test is an exact, case-sensitive equality with
    /// "completion"; any other value, including a missing one, selects the completed-overview mode.
    /// For example, "Completion" gives the overview text.
    /// </summary>
    private static void AppendComparisonTableDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request, Models.ContextBundle contextBundle)
    {
            var optionsComparison = AiOutputPartOptions.FromRequest(request);

            builder.AppendLine("- Purpose: create a comparison table for two or more concepts, characters, sources, arguments, systems, events, or positions.");
            builder.AppendLine(GetParameter(request, "ComparisonMode") == "completion"
                ? "- Selected mode: student completion task. Leave intentional student blanks and provide the matching completed comparison in Solutions."
                : "- Selected mode: completed comparison overview. Fill all parallel values directly in Student Page; do not create a completion exercise.");
            // The sample rows after this line are indented so they read as an example of the
            // required pipe-table format: a header row, a separator row, then one criterion per
            // row.
            builder.AppendLine("- Student Page must contain a real, narrow Markdown pipe table: one header row, one separator row, and one criterion per data row.");
            builder.AppendLine("  | Criterion | A | B |");
            builder.AppendLine("  | --- | --- | --- |");
            builder.AppendLine("  | First criterion | value for A | value for B |");
            builder.AppendLine("- Translate table labels into the student language. Do not replace the table with a criterion list or ASCII art.");
            builder.AppendLine("- Overview mode introductory text says this is a completed comparison to read or discuss. Do not ask learners to fill or complete a table that is already completed.");
            builder.AppendLine("- Completion mode instructions identify the blank cells students should complete; its solution uses the same Markdown table with those cells filled.");
            // This rule and the next one restate the mode choice in general terms, so a completed
            // overview is not turned into a fill-in task just because its section is called
            // Student Page.
            builder.AppendLine("- The teacher's requested output shape takes priority: a ready-to-use, fully completed overview has all parallel values in studentPage itself. Do not turn that request into a fill-in task or tell students to complete it. The section name Student Page does not imply blank cells.");
            builder.AppendLine("- Leave cells blank or partially scaffolded ONLY when the teacher intentionally requests a completion exercise. Otherwise provide a completed comparison. Never move all values into solution while leaving an unrequested blank exercise in studentPage.");
            builder.AppendLine("- Make comparison criteria clear and source/context-based where possible. Do not invent unsupported source-specific comparisons.");
            builder.AppendLine("- Lower profiles: fewer criteria and simple wording. Higher profiles: more analytical criteria are allowed.");
            AppendStudentTaskLanguageSubtypeRule(builder, request, "Comparison criteria, item labels, and table instructions");
            if (request.RequestedItemCount > 0)
            {
                // A positive count sets the number of criteria or rows. As with cause-effect
                // chains, a different row count only leads to a warning.
                builder.AppendLine($"- Requested item count means number of criteria/rows. Create about/exactly {request.RequestedItemCount} criteria where feasible; row-count drift is warning-only.");
            }
            builder.AppendLine(optionsComparison.IncludeSolutions ? "- solution contains the filled comparison / expected points when studentPage is a task." : "- solution is empty because solutions were not requested.");
            builder.AppendLine(optionsComparison.IncludeFocus ? "- vocabulary contains focus terms or criteria / Focus content." : "- vocabulary stays empty unless the teacher explicitly requested focus terms.");
            if (HasUsableContext(contextBundle))
            {
                builder.AppendLine("- Use source/context for compared items and criteria.");
            }
    }

    /// <summary>
    /// Adds thesis-evidence-explanation rules. The mode parameter picks whether students supply the
    /// claim too, or get it supplied while Evidence and Explanation stay blank. Missing context
    /// gets the embedded no-source warning.
    /// </summary>
    private static void AppendThesisEvidenceExplanationDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request, Models.ContextBundle contextBundle)
    {
        var optionsThesisEvidence = AiOutputPartOptions.FromRequest(request);

        builder.AppendLine("- Purpose: create a task where students connect a claim/thesis to evidence and explanation.");
        builder.AppendLine("- studentPage shape: 'Thesis - Evidence - Explanation', a short task line, then fields: Thesis/Claim, Evidence/Quote/Source detail, Explanation, Link back to question.");
        builder.AppendLine("- Keep the distinction clear: Thesis = claim; Evidence = text/source support; Explanation = why the evidence supports the claim.");
        // Each set is fixed as three separate labelled lines with blank placeholders, so the
        // structure can be told apart from a table or a paragraph.
        builder.AppendLine("- For EACH set use three separate labelled lines, translated to the student language: Claim: ..., Evidence: ____, Explanation: ____. Keep Evidence and Explanation as blank placeholders, not completed statements. Do not merge these fields into a table or a paragraph.");
        // Only the exact value "student-claim" turns on the advanced mode. Any other value keeps
        // the default mode, where the claim is supplied in full or in part.
        builder.AppendLine(GetParameter(request, "ThesisEvidenceMode") == "student-claim"
            ? "- Advanced mode: students formulate the thesis, identify source evidence, and explain the connection. Leave all three intellectual fields for students to complete; models belong only in Solutions."
            : "- Default mode: supply or partly supply the claim. Leave Evidence and Explanation blank for students to identify source support and explain why it supports the claim. Do not pre-fill the evidence. Completed models belong only in Solutions.");
        builder.AppendLine("- Do not invent quotes. If a direct quote is unavailable, use source detail/evidence instead.");
        builder.AppendLine("- Do not turn this into general comprehension questions unless the teacher asks.");
        builder.AppendLine("- Lower profiles: one thesis, one or two evidence items, sentence starters, simple explanation prompts. Higher profiles: multiple claims and stronger reasoning are allowed.");
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Thesis-evidence-explanation headings, prompts, and examples");
        if (request.RequestedItemCount > 0)
        {
            // Unlike the timeline and comparison rules, this count is given as "exactly" with no
            // shortfall clause. With 3 the model is asked for exactly 3 sets.
            builder.AppendLine($"- Requested item count means number of claim/evidence/explanation sets. Create exactly {request.RequestedItemCount} sets.");
        }
        builder.AppendLine(optionsThesisEvidence.IncludeSolutions ? "- solution contains model thesis/evidence/explanation sets; use quotes only when present in the source." : "- solution is empty because solutions were not requested.");
        builder.AppendLine(optionsThesisEvidence.IncludeFocus ? "- vocabulary contains focus concepts, evidence terms, or sentence starters / Focus content." : "- vocabulary stays empty unless the teacher explicitly requested focus terms.");
        builder.AppendLine(optionsThesisEvidence.IncludeDidacticRemarks ? "- didacticRemarks may briefly note argumentation support or source limitations." : "- didacticRemarks is empty unless requested.");
        builder.AppendLine(optionsThesisEvidence.IncludeTeacherNotes ? "- teacherNotes contains only explicitly requested teacher-facing support." : "- teacherNotes is empty unless requested.");
        builder.AppendLine(HasUsableContext(contextBundle) ? "- Base evidence/source details on provided source/context." : "- If no source is available, create a generic template or topic-based example and add this warning: " + BuildNoSourceWarning(request));
    }

    /// <summary>
    /// Adds graduated-hints rules for an existing task. The student page must contain the target
    /// task together with hints that grow in support. The number of hint levels always appears in
    /// the prompt.
    /// </summary>
    private static void AppendGraduatedHintsDedicatedSkeletonRules(StringBuilder builder, AiTaskRequest request, Models.ContextBundle contextBundle)
    {
        var optionsHints = AiOutputPartOptions.FromRequest(request);
        // A positive count is used as-is, while zero or a negative value falls back to 3. A count
        // of 5 gives "Create about 5 hint levels" and a count of 0 gives "about 3".
        var hintLevelCount = request.RequestedItemCount > 0 ? request.RequestedItemCount : 3;
        builder.AppendLine("- Purpose: create hints in increasing support levels for an existing task, question, text, problem, or material.");
        builder.AppendLine("- For Graduated Hints, studentPage must include the actual target question/task and the increasing hint levels.");
        builder.AppendLine("- Do not create unrelated tasks.");
        // The named levels show how support should grow. The real number of levels still comes
        // from the hint-level count computed above.
        builder.AppendLine("- studentPage shape: 'Graduated Hints: [task/topic]' followed by Hint 1 - Small nudge, Hint 2 - More support, Hint 3 - Strong support, and optionally Hint 4 - Almost there.");
        builder.AppendLine("- Hints must become gradually more helpful. Early hints should not reveal the answer.");
        builder.AppendLine("- Later hints may provide sentence starters, keywords, steps, partial structures, or a stronger scaffold.");
        builder.AppendLine("- Do not provide the full solution unless the teacher asks for it.");
        builder.AppendLine($"- Create about {hintLevelCount} hint levels. If the requested item count is present, it means number of hints.");
        AppendStudentTaskLanguageSubtypeRule(builder, request, "Graduated hint labels and hint text");
        builder.AppendLine(optionsHints.IncludeSolutions ? "- solution contains full answer/support notes only if the teacher requested solutions or answer support." : "- solution is empty because solutions were not requested.");
        builder.AppendLine(optionsHints.IncludeFocus ? "- vocabulary contains key support terms, keywords, or strategy cues / Focus content." : "- vocabulary stays empty unless the teacher explicitly requested focus terms.");
        builder.AppendLine(optionsHints.IncludeDidacticRemarks ? "- didacticRemarks may briefly note how to hand out or reveal the hints." : "- didacticRemarks is empty unless requested.");
        builder.AppendLine(optionsHints.IncludeTeacherNotes ? "- teacherNotes contains only explicitly requested teacher-facing support." : "- teacherNotes is empty unless requested.");
        // Without usable context the model creates generic topic hints, and the no-source warning
        // is added only when a task or source was expected.
        builder.AppendLine(HasUsableContext(contextBundle) ? "- Base hints on the provided task/source/material." : "- If no task/source exists, create generic hints for the topic and add this warning when source/task context was expected: " + BuildNoSourceWarning(request));
    }
}
