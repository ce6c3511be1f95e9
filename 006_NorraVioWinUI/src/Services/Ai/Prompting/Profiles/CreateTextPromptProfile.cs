/*
 * Builds the prompt specification for creating a plain reading text. CanHandle claims CreateText
 * requests that are not inline assists, and only while a static option enables the profile.
 * BuildPromptSpec puts the prompt sections in order from the request, the build context and a
 * resolved pedagogical context. It then wraps them in fixed input, output, parser, validation,
 * repair, renderer and diagnostics contracts. The private helpers each render one section's text
 * or answer one yes/no question. BuildPromptSpec also writes three marker entries into
 * request.Parameters, so the request still carries them after the call.
 */
using NorraVio.WinUI.Services.Ai.Parsing;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Prompting.Common;

namespace NorraVio.WinUI.Services.Ai.Prompting.Profiles;

public sealed class CreateTextPromptProfile : IMaterialTaskPromptProfile
{
    public const string ProfileId = "create-text-sectioned-plain-v1";
    public string Id => ProfileId;

    /// <summary>
    /// Rejects a request only when InlineAssist parses as true. A missing key, a value that does
    /// not parse such as "yes", or "False" all let this profile handle it, while "true" or "True"
    /// excludes it.
    /// </summary>
    public bool CanHandle(AiTaskRequest request, PromptBuildContext context)
        => AiPromptArchitectureOptions.EnableCreateTextPromptProfile
           && request.TaskKind == AiTaskKind.CreateText
           && (!request.Parameters.TryGetValue("InlineAssist", out var inline)
               || !bool.TryParse(inline, out var isInline)
               || !isInline);

    public MaterialPromptSpec BuildPromptSpec(AiTaskRequest request, PromptBuildContext context)
    {
        // The resolver gets a new ContextBundle whose Items is a new list built from
        // context.ContextItems, not the context's own collection.
        var pedagogical = PedagogicalGenerationContextResolver.Resolve(
            request,
            new ContextBundle { Items = context.ContextItems.ToList() });
        // TASK and AUDIENCE / LANGUAGE are always the first two sections. Every later section is
        // appended in the order the code below reaches it.
        var sections = new List<PromptSection>
        {
            new("TASK", BuildTeacherTask(request)),
            new("AUDIENCE / LANGUAGE", BuildAudience(context, pedagogical)),
        };

        // Fallback order: the first resolved pedagogical target, then the first non-blank of
        // Focus, PrimaryDidacticTarget and TargetGrammar, then the learning objective. If all are
        // blank, no DIDACTIC TARGET section is added and BuildLanguageLevel gets the blank value.
        var primaryTarget = pedagogical.PrimaryTargets.FirstOrDefault()
            ?? FirstParameter(request, "Focus", "PrimaryDidacticTarget", "TargetGrammar")
            ?? request.LearningObjective;
        if (!string.IsNullOrWhiteSpace(primaryTarget))
            sections.Add(new PromptSection("DIDACTIC TARGET", $"Primary target: {primaryTarget.Trim()}."));
        // LANGUAGE LEVEL reuses primaryTarget, so the same target named under DIDACTIC TARGET also
        // becomes its stated primary difficulty.
        if (IsForeignLanguageProfile(request, context))
            sections.Add(new PromptSection("LANGUAGE LEVEL", BuildLanguageLevel(primaryTarget)));
        if (!string.IsNullOrWhiteSpace(context.SourceMaterialSummary))
            sections.Add(new PromptSection("SOURCE OR CONTEXT", context.SourceMaterialSummary));

        // Each entry becomes one paragraph of the OUTPUT section. The Student Page heading is
        // always present, matching the single RequiredParts entry below.
        var output = new List<string>
        {
            "Use exactly these plain-text sections. Do not use JSON.",
            "# Student Page\nWrite only the student-facing reading text.",
        };
        if (context.OutputParts.ShouldProduceDidacticRemarks)
            output.Add($"# Didactic Remarks\nWrite concise teacher-facing remarks in {context.TeacherFacingLanguage}. Explain the primary target with 2-3 concrete examples that occur in the Student Page, mention useful challenging vocabulary or concepts, and suggest 1-2 brief follow-up activities.");
        if (context.OutputParts.IncludeTeacherNotes)
            output.Add("# Teacher Notes\nWrite only the requested teacher version or notes.");
        if (context.OutputParts.IncludeFocus)
        {
            // This order is the reverse of primaryTarget: explicit request parameters win over the
            // resolved pedagogical target. Example: Focus="past tense" with resolved target
            // "articles" gives DIDACTIC TARGET "articles" but a Focus heading naming "past tense".
            var focus = FirstParameter(request, "Focus", "PrimaryDidacticTarget", "TargetGrammar")
                ?? pedagogical.PrimaryTargets.FirstOrDefault()
                ?? request.LearningObjective;
            output.Add("# Focus\nStart with the authoritative teacher focus" + (string.IsNullOrWhiteSpace(focus) ? "." : $": {focus.Trim()}. Add text examples only when helpful; do not replace this focus with random vocabulary."));
        }
        // A blank line between entries keeps each heading in its own paragraph.
        sections.Add(new PromptSection("OUTPUT", string.Join(Environment.NewLine + Environment.NewLine, output)));
        // Repair sections appear only on a repair attempt, after OUTPUT and before the closing
        // quality rules.
        if (request.IsRepairAttempt)
        {
            sections.Add(SectionedMaterialOutputContract.RepairRulesSection(request));
            sections.Add(SectionedMaterialOutputContract.PreviousOutputSection(request));
        }
        sections.Add(new PromptSection("FINAL SHORT QUALITY RULES", "Follow the teacher request exactly. Keep the text age-appropriate and internally consistent. Do not add explanations outside the requested sections."));
        // These writes change the caller's request. They overwrite any earlier values under the
        // same three keys.
        request.Parameters["CreateTextSectionedOutput"] = bool.TrueString;
        request.Parameters["PromptArchitecturePath"] = nameof(CreateTextPromptProfile);
        request.Parameters["CreateTextOutputProtocol"] = "SectionedPlainText";

        return new MaterialPromptSpec
        {
            InputContract = new MaterialInputContract
            {
                Id = "create-text-input-v1",
                Description = "Teacher request, resolved language, pedagogical target, and selected context.",
                RequiredInputs = ["teacher request", "resolved language"],
                OptionalInputs = ["focus", "didactic remarks", "source context"],
            },
            SystemPrompt = "Create a classroom reading text. Return simple sectioned plain text.",
            DeveloperPrompt = "C# owns output fields, title derivation, validation, and parsing. Do not return JSON.",
            Sections = sections,
            OutputContract = new MaterialOutputContract
            {
                Id = "create-text-sectioned-output-v1",
                Description = "Sectioned plain text mapped deterministically to material fields.",
                RequiredParts = ["Student Page"],
                OptionalParts = context.OutputParts.OptionalParts,
                RequiresStructuredJson = false,
            },
            ParserContract = new MaterialParserContract
            {
                Id = "sectioned-material-text-parser-v1",
                Description = "Tolerant deterministic section parser.",
                IngestionBoundary = nameof(SectionedMaterialTextParser),
                NoThrowRequired = true,
            },
            ValidationPolicy = new MaterialValidationPolicy
            {
                Id = "create-text-material-validation-v1",
                Description = "Existing deterministic material guardrails.",
            },
            RepairPolicy = new MaterialRepairPolicy
            {
                Id = "create-text-one-structural-repair-v2",
                Description = "One full-output repair for structural blocking failures; optional omitted sections alone remain warnings.",
                AllowFullOutputRepair = true,
                AllowLocalizedPatchRepair = false,
            },
            RendererContract = new MaterialRendererContract
            {
                Id = "structured-material-renderer-v1",
                Description = "Existing structured material package renderer.",
                ProducedMaterialParts = [MaterialOutputPart.StudentPage, MaterialOutputPart.DidacticRemarks, MaterialOutputPart.TeacherNotes, MaterialOutputPart.Vocabulary],
            },
            DiagnosticsContract = new MaterialProfileDiagnosticsContract
            {
                Id = "create-text-diagnostics-v1",
                Description = "Prompt profile and resolved contracts remain in the debug snapshot.",
                MetadataSafeFields = ["PromptProfileId", "OutputParts", "LanguageContract", "TokenBudget"],
                RawPromptOrOutputAllowed = false,
            },
            IncludeDiagnosticLanguageContract = false,
        };
    }

    private static string BuildTeacherTask(AiTaskRequest request)
    {
        // A blank UserInstructions falls back to a generic instruction, so the TASK section always
        // has an Instructions line.
        var lines = new List<string>
        {
            "Instructions describe how the text must be designed and what it is about.",
            string.IsNullOrWhiteSpace(request.UserInstructions) ? "Instructions: Create a classroom-ready reading text." : $"Instructions: {request.UserInstructions.Trim()}",
        };
        // Each optional requirement adds a trimmed line only when non-blank. The items line is
        // followed by a rule that the items must be central to the text.
        if (!string.IsNullOrWhiteSpace(request.ItemsText))
        {
            lines.Add($"Required items (Items Tested): {request.ItemsText.Trim()}");
            lines.Add("Every required item must occur as a central, meaningful element of the reading text; do not merely mention it in passing.");
        }
        if (!string.IsNullOrWhiteSpace(request.MustHave))
            lines.Add($"Additional mandatory requirements: {request.MustHave.Trim()}");
        if (!string.IsNullOrWhiteSpace(request.MustNotHave))
            lines.Add($"Must avoid: {request.MustNotHave.Trim()}");
        return string.Join(Environment.NewLine, lines);
    }

    private static string BuildAudience(PromptBuildContext context, PedagogicalGenerationContext pedagogical)
    {
        var school = string.IsNullOrWhiteSpace(context.TargetAudienceSummary) ? "the selected classroom" : context.TargetAudienceSummary;
        // A null or non-positive LanguageLearningYear adds nothing. For 3 the line reads
        // "Audience: <summary>, language learning year 3." followed by the two language settings.
        var year = pedagogical.LanguageLearningYear is > 0 ? $", language learning year {pedagogical.LanguageLearningYear}" : string.Empty;
        return $"Audience: {school}{year}. Student material: {context.StudentTaskLanguage}. Didactic remarks: {context.TeacherFacingLanguage}.";
    }

    private static string BuildLanguageLevel(string? target)
    {
        // Raw string literal: the indentation before the closing quotes is stripped, so the
        // returned text starts without leading spaces.
        const string baseline = """
            This is a developing foreign-language class. Use common school-level vocabulary and short, clear sentences. Prefer simple everyday words when a natural expression exists. Avoid rare, literary, idiomatic, or abstract language. Keep non-target grammar simple so the requested learning target remains the main difficulty. A few useful new words are acceptable, but the text should be understandable without extensive vocabulary help.
            """;
        return string.IsNullOrWhiteSpace(target)
            ? baseline
            : baseline + Environment.NewLine + $"Primary difficulty: {target.Trim()}. Do not add major vocabulary or unrelated grammar difficulty.";
    }

    /// <summary>
    /// Returns true at the first of three tests that passes: the context flag, a
    /// LanguageEducationMode parameter containing "ForeignLanguage" in any case, or the subject
    /// check below.
    /// </summary>
    private static bool IsForeignLanguageProfile(AiTaskRequest request, PromptBuildContext context)
    {
        if (context.IsForeignLanguageExercise) return true;
        if (request.Parameters.TryGetValue("LanguageEducationMode", out var mode)
            && mode.Contains("ForeignLanguage", StringComparison.OrdinalIgnoreCase))
            return true;
        var subjectLanguage = AiLanguageCatalog.TryResolveKnownLanguageName(request.Subject);
        // Example: a subject resolving to "French" with teacher language "German" gives true
        // unless the final contract's mode is BilingualContent. A null contract makes the
        // null-conditional yield null, which never equals "BilingualContent", so it does not
        // block.
        return !string.IsNullOrWhiteSpace(subjectLanguage)
            && !string.Equals(subjectLanguage, context.TeacherFacingLanguage, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(request.FinalResolvedLanguageContract?.LanguageEducationMode.ToString(), "BilingualContent", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries the names in the given order and returns the first non-blank value, trimmed, or null
    /// if none is set. Select is lazy, so keys after a match are not looked up.
    /// </summary>
    private static string? FirstParameter(AiTaskRequest request, params string[] names)
        => names.Select(name => request.Parameters.TryGetValue(name, out var value) ? value : null)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
}
