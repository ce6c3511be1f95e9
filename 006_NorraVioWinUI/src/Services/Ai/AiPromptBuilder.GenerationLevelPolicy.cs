/*
 * Writes the generation-level and classroom-communication sections of an AI task prompt into a
 * shared StringBuilder, and supplies small lookup helpers and private record types used alongside
 * them. AppendGenerationLevelPolicy always writes the detected level, difficulty interpretation
 * and target-language content lines, then stops unless the policy marks an early foreign-language
 * learner. For such learners it adds beginner guidance and then up to three optional blocks (split
 * language, source context, listening comprehension) in that fixed order. Text lands in the
 * builder in call order, so where these helpers are called decides where their sections appear in
 * the prompt.
 */
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiPromptBuilder
{
    /// <summary>
    /// Turns the policy result into prompt lines; the request is consulted only to choose which
    /// task formats the beginner block prefers.
    /// </summary>
    private static void AppendGenerationLevelPolicy(StringBuilder builder, GenerationLevelPolicyResult policy, AiTaskRequest request)
    {
        // The blank line keeps this section apart from whatever the builder already holds.
        builder.AppendLine();
        builder.AppendLine("Generation level policy:");
        builder.AppendLine($"- Detected level: {policy.DetectionLevel}.");
        builder.AppendLine($"- Interpret difficulty as: {policy.DifficultyInterpretation}.");
        builder.AppendLine($"- Target-language exercise content: {policy.TargetLanguageContent}.");
        // This line comes before the early-learner check, so it appears for any detected level
        // whenever the override flag is set.
        if (policy.ExplicitTargetLanguageOnlyOverride)
        {
            builder.AppendLine("- The teacher explicitly requested target-language-only output; respect that language request while keeping task difficulty level-appropriate.");
        }

        // The split-language, source-context and listening blocks below sit after this return, so
        // their flags have no effect unless the learner is early.
        if (!policy.IsEarlyForeignLanguageLearner)
        {
            return;
        }

        builder.AppendLine("- This appears to be an early foreign-language / A1-style task.");
        builder.AppendLine("- Use short sentences, familiar classroom/everyday vocabulary, vocabulary from source context, the requested target grammar only, short questions, and controlled answer formats.");
        // The multiple-choice check wins over the text-comprehension check; only when neither
        // matches is the general list, which includes gap-fill, used.
        builder.AppendLine(IsMultipleChoiceRequest(request)
            ? "- Prefer simple multiple-choice recognition questions with controlled answer options."
            : IsTextComprehensionRequest(request)
                ? "- Prefer simple numbered comprehension questions, matching, true/false, vocabulary-in-context, or short-answer tasks; do not use gap-fill unless explicitly requested."
                : "- Prefer simple recognition, matching, true/false, multiple-choice, gap-fill, or short-answer tasks.");
        builder.AppendLine("- Avoid grammar structures beyond the stated learning target, unintroduced tenses, complex subordinate or relative clauses, idioms beyond beginner level, and interpretation tasks above the requested level.");
        builder.AppendLine("- Prefer simple question patterns, statements, matching, true/false, multiple-choice, or controlled short-answer tasks.");
        // The comparison ignores case, so a subject language of "french" or "FRENCH" also adds the
        // French A1 line.
        if (string.Equals(policy.SubjectLanguage, "French", StringComparison.OrdinalIgnoreCase))
        {
            builder.AppendLine("- For French A1, use classroom-language instructions when appropriate and keep target-language task items simple.");
        }
        builder.AppendLine("- Interpret Standard difficulty relative to the detected beginner language-learning level, not only the general school grade.");
        builder.AppendLine("- Mixed performance level should produce an accessible baseline; enrichment/challenge should appear only when explicitly requested.");
        builder.AppendLine("- For verb-focused beginner tasks, focus on the requested tense/forms and do not mix unrelated tenses or advanced forms unless requested.");

        // Each optional block starts with a blank line and a heading, and the three are written in
        // a fixed order: split language, context, listening.
        if (policy.SameAsSubjectLanguageSoftened)
        {
            builder.AppendLine();
            builder.AppendLine("Split language policy:");
            builder.AppendLine("- The classroom setting says Same as subject language, but this is softened for beginner foreign-language learners.");
            builder.AppendLine("- Student-facing task instructions should use the classroom/school language by default.");
            builder.AppendLine("- Short target-language labels are allowed where pedagogically helpful.");
            builder.AppendLine("- Target-language examples, source phrases, dialogue snippets, and exercise content should remain in the target language.");
            builder.AppendLine("- Solution explanations should use the classroom/school language unless only short target-language answers are needed.");
            builder.AppendLine("- Didactic remarks and teacher notes should use the classroom/school language.");
            builder.AppendLine("- Do not produce long blocks of target-language explanation for beginner learners.");
            builder.AppendLine("- Use simple beginner-level target-language content only in actual exercise items.");
            builder.AppendLine("- JSON title: classroom/school language or a simple bilingual title.");
            builder.AppendLine("- JSON studentPage/instructions: classroom/school-language instructions plus simple target-language task items.");
            builder.AppendLine("- JSON solution: classroom/school-language labels/explanations plus target-language answers where needed.");
            builder.AppendLine("- JSON teacherNotes, didacticRemarks, and warnings: classroom/school language.");
            builder.AppendLine("- JSON vocabulary: target-language items with optional classroom-language glosses.");
        }

        if (policy.SourceContextPresent)
        {
            builder.AppendLine();
            builder.AppendLine("Context-based difficulty control:");
            builder.AppendLine("- Do not make the task linguistically harder than the source transcript/text/context.");
            builder.AppendLine("- Reuse source vocabulary and preserve key names, situations, and facts accurately.");
            builder.AppendLine("- Do not introduce new difficult vocabulary unless necessary.");
            builder.AppendLine("- Do not transform beginner comprehension into advanced interpretation.");
            builder.AppendLine("- If the context is insufficient or metadata-only, add a warning.");
        }

        if (policy.IsListeningComprehensionLike)
        {
            builder.AppendLine();
            builder.AppendLine("Beginner listening-comprehension guidance:");
            builder.AppendLine("- Use a scaffolded structure when the teacher requests global/detail/language-focus work.");
            builder.AppendLine("- Global comprehension: 2-3 simple multiple-choice, matching, or gist items with classroom/school-language instructions.");
            builder.AppendLine("- Detailed comprehension: 4-5 true/false, matching, or simple information items; statements may use classroom language or very simple target language depending on level and source.");
            builder.AppendLine("- Language focus: have students recognize selected words/forms from the transcript/source; do not ask them to explain grammar in the target language.");
            builder.AppendLine("- Solutions should be concise and numbered, without long explanations unless requested.");
            builder.AppendLine("- Teacher notes should be concise classroom/school-language notes and may mention playing or reading the transcript twice when appropriate.");
        }
    }

    /// <summary>
    /// Adds classroom communication settings to the prompt, or nothing when none of the three
    /// request fields is set.
    /// </summary>
    private static void AppendCommunicationStyle(StringBuilder builder, AiTaskRequest request)
    {
        // The section is skipped only when all three fields are blank; if just AddressingMode is
        // set, the block still runs, including the instruction-language line.
        if (string.IsNullOrWhiteSpace(request.InstructionLanguage)
            && string.IsNullOrWhiteSpace(request.AddressingMode)
            && string.IsNullOrWhiteSpace(request.FormalityLevel))
        {
            return;
        }

        // The instruction language shown comes from the final language contract's
        // StudentInstructionLanguage, not from request.InstructionLanguage, which only controls
        // the guard above.
        AppendLineIfPresent(builder, "Instruction language", RequireFinalLanguageContract(request).StudentInstructionLanguage);
        AppendLineIfPresent(builder, "Addressing mode", request.AddressingMode);
        AppendLineIfPresent(builder, "Formality level", request.FormalityLevel);
        // Once past the guard, this closing instruction is always written, even if every
        // AppendLineIfPresent call above wrote nothing.
        builder.AppendLine("Apply this classroom communication style to task instructions, worksheets, homework, board notes, feedback, and recommendations.");
    }

    /// <summary>
    /// Returns null for a missing key or a blank or whitespace-only value; any other value is
    /// returned as stored, without trimming, so " a " stays " a ".
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key)
    {
        return request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
    }

    private static int? GetIntParameter(AiTaskRequest request, string key)
    {
        // A missing key or text that is not a whole number gives null, so "12" gives 12, while
        // "12.5" and a value past int range such as "99999999999" both give null.
        return request.Parameters.TryGetValue(key, out var value) && int.TryParse(value, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed; for ("", "  x ", "y")
    /// the result is "x", and with no usable value the result is an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Bundles a resolved multiple-choice intent with the reason and source texts behind it and
    /// whether grammar intent was kept or suppressed; as a positional record it compares by value.
    /// </summary>
    private sealed record MultipleChoiceIntentResolution(
        MultipleChoiceTestIntent Intent,
        string Reason,
        TeacherInstructionSpecificity TeacherInstructionSpecificity,
        string SpecializedIntentSource,
        bool GrammarIntentIncluded,
        string GrammarIntentSuppressedReason,
        GrammarMultipleChoiceShape GrammarShape,
        string GrammarShapeSource);

    /// <summary>
    /// Holds three separate languages, one each for students, instructions and the teacher, so they
    /// can differ within one request.
    /// </summary>
    private sealed record LanguageContract(
        string StudentLanguage,
        string InstructionLanguage,
        string TeacherLanguage);
    /// <summary>
    /// Holds excerpt text together with a flag for whether it was cut and the name of the cutting
    /// strategy used.
    /// </summary>
    private sealed record CompactSourceExcerpt(
        string Text,
        bool Truncated,
        string TruncationStrategy);
    /// <summary>
    /// Pairs an identifier and a fragment identifier with a summary text of the rules that were
    /// included.
    /// </summary>
    private sealed record MaterialOutputSkeleton(
        string Id,
        string FragmentId,
        string RulesIncludedSummary);
    /// <summary>
    /// Describes one candidate plain-text source by its kind, its text and an accompanying note.
    /// </summary>
    private sealed record SectionedPlainTextSourceCandidate(
        string Kind,
        string Text,
        string Note);
}
