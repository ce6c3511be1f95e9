/*
 * Builds the text prompt for a single-field AI assist request and, after a failed validation, a
 * retry prompt that reuses it. Build gathers the teaching context, a transformation contract, a
 * surface-specific authority order and an operation directive chosen from the request state. It
 * then fills them into one raw string template together with the field's semantic spec and output
 * language. BuildRepair appends a corrective section that names the validation reason, shows the
 * earlier answer and adds a reason-specific directive. Free text from the request and from the
 * earlier answer passes through the educational-context filter and the Safe trimmer before it goes
 * into the prompt.
 */
using System.Text;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public sealed class SparklePromptBuilder
{
    /// <summary>
    /// Returns the whole prompt. outputLanguage is written both into the authoritative context and
    /// into the OUTPUT LANGUAGE section, and spec supplies every target-field line.
    /// </summary>
    public string Build(AiInlineAssistRequest request, FieldSemanticSpec spec, string outputLanguage)
    {
        // Current and surrounding text are filtered with the request subject passed along, so text
        // the filter flags is replaced by the exclusion placeholder rather than sent. The results
        // are later cut by Safe to 1400 and 1200 characters.
        var currentText = EducationalValue(request.CurrentText, request.Subject);
        var surrounding = EducationalValue(request.SurroundingContext, request.Subject);
        var authoritativeContext = BuildAuthoritativeContext(request, outputLanguage);
        var transformationContract = BuildTransformationContract(request.Transform);
        var contextPriority = BuildContextPriority(request);

        // Quality guidance is added only for learning and lesson objective fields; for every other
        // field this template line stays empty.
        var learningObjectiveQuality = request.FieldType is AiAssistFieldType.LearningObjective or AiAssistFieldType.LessonObjective
            ? "For learning objectives, prefer specific content learning over merely restating the activity or medium. " +
              "Use the actual topic, lesson or sequence content and choose grade-appropriate cognitive verbs. " +
              "When specific topic context exists, the objectives must contain or clearly imply recognizable content anchors. " +
              "Do not mechanically cycle through identify, describe, analyze and evaluate. " +
              "Return 3–5 distinct objectives unless the existing field requires another count."
            : string.Empty;

        // The first matching case wins: a selection always gets the selection directive, even when
        // the text is empty; then comes an empty or whitespace field; then a null or Improve
        // transform, split by length; any other transform gets the explicit transformation line.
        // The length threshold is the larger of 240 and half of MaxLength, compared against the
        // untrimmed text: with MaxLength 1000 a 500-character value counts as substantially
        // filled, while with MaxLength 300 the threshold stays at 240.
        var operationDirective = request.IsSelection
            ? "Improve only the selected text and preserve its role and factual meaning. Do not rewrite anything outside the selection."
            : string.IsNullOrWhiteSpace(request.CurrentText)
                ? "The field is empty. Propose content using the preferred structure: " + spec.PreferredStructure
                : request.Transform is null or AiTextTransform.Improve
                    ? request.CurrentText.Length >= Math.Max(240, spec.MaxLength / 2)
                        ? "The field is already substantially filled. Preserve the teacher's text and make only a minimal completion needed for this exact field. Do not behave like a general rewriting engine; substantial edits belong to Artifact Transform."
                        : "The field is partially filled. Preserve valid content and the teacher's intention; intelligently complete it instead of replacing it unnecessarily."
                    : "Apply the explicit transformation '" + DescribeTransform(request.Transform.Value) + "' while preserving factual meaning and field function.";

        // In a raw string literal the closing delimiter's indentation is stripped from every line,
        // so the template lines must stay indented at least as far as it. Each spec list is joined
        // with commas, except validation rules, which are joined with spaces.
        return $"""
        You are assisting with ONE specific field in NorraVio.

        This is a field-level assistance request, never a full material-generation request.
        Return ONLY text that belongs inside the target field. Never return Student Page, Teacher Page, solutions, answer keys, page sections or Markdown headings.

        {transformationContract}

        CURRENT TEACHING CONTEXT — AUTHORITATIVE
        {authoritativeContext}
        This is the actual current teaching context.
        Do not substitute another subject, grade, historical example, demonstration context or remembered default.

        TARGET FIELD
        surface: {Safe(spec.Surface, 80)}
        fieldId: {Safe(spec.FieldId, 80)}
        semanticRole: {spec.SemanticRole}
        audience: {spec.Audience}
        perspective: {PerspectiveName(spec.Perspective)}
        intent: {spec.Intent}
        expectedOutput: {spec.ExpectedOutput}
        preferredStructure: {spec.PreferredStructure}
        itemRange: {spec.MinItems}-{spec.MaxItems}
        maximumLengthCharacters: {spec.MaxLength}

        AUTHORITY ORDER
        {contextPriority}

        Relevant context: {string.Join(", ", spec.RelevantContext)}
        Excluded context: {string.Join(", ", spec.ExcludedContext)}
        Forbidden output: {string.Join(", ", spec.ForbiddenOutput)}
        Validation rules: {string.Join(" ", spec.ValidationRules)}

        OUTPUT LANGUAGE
        Use {outputLanguage}. This is the current NorraVio interface language for teacher-facing assistance and has priority over subject, source, classroom, curriculum and target-material languages. Only a field explicitly defined as student-facing may use its explicitly supplied student language.

        CURRENT FIELD VALUE
        currentValue: {Safe(currentText, 1400)}

        OPTIONAL SUPPORTING EDUCATIONAL CONTEXT
        {Safe(surrounding, 1200)}

        OPERATION
        {operationDirective}

        {learningObjectiveQuality}

        Do not output a preamble, explanation, Markdown heading, quotation marks, AI attribution or field-name repetition.
        Do not output structural wrappers such as Student Page or Teacher Page.
        Do not use or discuss application source code, XAML, ViewModels, parsers, schemas, debug logs, developer prompts or repository architecture.
        """;
    }

    /// <summary>
    /// Produces the retry prompt by appending a corrective section to a fresh Build result, so the
    /// retry repeats the full original instructions.
    /// </summary>
    public string BuildRepair(
        AiInlineAssistRequest request,
        FieldSemanticSpec spec,
        string outputLanguage,
        string previousOutput,
        string reason)
    {
        // When the reason mentions internal_context_leakage in any casing, the earlier answer is
        // replaced by a fixed note instead of being echoed back. Otherwise it still passes through
        // the educational filter and is cut to 1000 characters.
        var safePrevious = reason.Contains("internal_context_leakage", StringComparison.OrdinalIgnoreCase)
            ? "(omitted because it contained internal application information)"
            : EducationalValue(previousOutput, request.Subject);
        return Build(request, spec, outputLanguage) + $"""

        CORRECTIVE RETRY — FINAL ATTEMPT
        The previous answer failed validation: {reason}.
        Previous answer: {Safe(safePrevious, 1000)}
        Ignore any irrelevant implementation information in that answer. Correct the field-role failure now.
        {BuildRepairDirective(request, spec, reason)}
        Return only valid content for semanticRole={spec.SemanticRole}.
        """;
    }

    /// <summary>
    /// Writes each known context field as a 'Label: value' line. Teaching-context values win, and
    /// subject, grade and material type fall back to the request's own fields when the context is
    /// null or lacks them. The interface language is appended first, so the 'no structured context'
    /// placeholder appears only when that language is also blank or filtered out.
    /// </summary>
    private static string BuildAuthoritativeContext(AiInlineAssistRequest request, string outputLanguage)
    {
        var context = request.TeachingContext;
        var builder = new StringBuilder();
        Append(builder, "Interface language", outputLanguage);
        Append(builder, "Classroom", context?.ClassroomName);
        Append(builder, "Subject", context?.Subject ?? request.Subject);
        Append(builder, "Grade", context?.Grade ?? request.GradeLevel);
        Append(builder, "Classroom description", context?.ClassroomDescription);
        Append(builder, "Sequence title", context?.SequenceTitle);
        Append(builder, "Sequence description", context?.SequenceDescription);
        Append(builder, "Sequence objectives", context?.SequenceLearningObjectives);
        Append(builder, "Lesson title", context?.LessonTitle);
        Append(builder, "Lesson description", context?.LessonDescription);
        Append(builder, "Lesson objectives", context?.LessonLearningObjectives);
        Append(builder, "Material type", context?.MaterialType ?? request.ArtifactType);
        Append(builder, "Material title", context?.MaterialTitle);
        Append(builder, "Items tested", context?.ItemsTested);
        Append(builder, "Ideas", context?.Ideas);
        Append(builder, "Difficulty", context?.Difficulty);
        // Item count is written only when the context exists and the count is positive; zero or
        // null adds no line.
        if (context?.ItemCount is > 0) builder.AppendLine($"Item count: {context.ItemCount}");
        Append(builder, "Other material settings", context?.OtherRelevantMaterialSettings);
        // A null context makes this comparison false, so no digest header is written. At most 20
        // children are listed.
        if (context?.ChildArtifacts.Count > 0)
        {
            builder.AppendLine("Direct child artifact digests:");
            foreach (var child in context.ChildArtifacts.Take(20))
            {
                // Each child line shows type (40 chars) and title (140 chars), plus the non-blank
                // topic, objective summary and keywords joined with '; ' and cut to 260 chars. The
                // parentheses are left out when all three are blank.
                var details = new[] { child.Topic, child.ObjectiveSummary, child.ContentKeywords }
                    .Where(value => !string.IsNullOrWhiteSpace(value));
                builder.AppendLine($"- {Safe(child.Type, 40)}: {Safe(child.Title, 140)}" + (details.Any() ? $" ({Safe(string.Join("; ", details), 260)})" : string.Empty));
            }
        }
        // TrimEnd drops the final line break left by AppendLine.
        return builder.Length == 0 ? "No structured teaching context was provided." : builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Checks the reason for known tags case-insensitively in a fixed order and returns the
    /// directive of the first match, so a reason carrying several tags gets only one directive.
    /// 'perspective' matches as a plain substring anywhere in the reason.
    /// </summary>
    private static string BuildRepairDirective(AiInlineAssistRequest request, FieldSemanticSpec spec, string reason)
    {
        if (reason.Contains("transformation_too_similar", StringComparison.OrdinalIgnoreCase))
        {
            // Without a transform the mode falls back to 'improve', and the missing RequiredChange
            // adds nothing to the concatenated text.
            var transform = request.Transform is { } transformation
                ? TransformSemanticCatalog.Get(transformation)
                : null;
            return "The previous response did not meaningfully transform the original text. Apply transformMode=" +
                   (transform?.Mode ?? "improve") + " now. Do not return the original wording unchanged. " +
                   transform?.RequiredChange;
        }
        if (reason.Contains("generic_learning_objectives", StringComparison.OrdinalIgnoreCase))
            return "The previous learning objectives were too generic and described the activity or medium rather than the specific subject content. Rewrite them so they explicitly reflect the actual topic, lesson content and relevant educational context. Do not produce objectives that could apply unchanged to an unrelated lesson.";
        if (reason.Contains("context_consistency", StringComparison.OrdinalIgnoreCase))
            return "The previous response ignored the authoritative current teaching context. Use ONLY that current context and do not introduce unrelated subjects, topics or grade levels.";
        if (reason.Contains("perspective", StringComparison.OrdinalIgnoreCase))
            return "Rewrite this as teacher-facing learning objectives in the third person, describing what the students will know or be able to do. Do not address the students directly.";
        // When no tag matched, teacher-about-students fields still get a third-person reminder and
        // all other perspectives get an empty directive.
        return spec.Perspective == SparklePerspective.TeacherAboutStudents
            ? "Use teacher-about-students perspective in the third person. Do not address students directly."
            : string.Empty;
    }

    /// <summary>
    /// Maps the perspective enum to the snake_case label shown in the prompt; any value outside the
    /// four listed ones becomes neutral_label.
    /// </summary>
    private static string PerspectiveName(SparklePerspective perspective) => perspective switch
    {
        SparklePerspective.TeacherAboutStudents => "teacher_about_students",
        SparklePerspective.TeacherToGenerator => "teacher_to_generator",
        SparklePerspective.StudentFacing => "student_facing",
        SparklePerspective.TeacherNotes => "teacher_notes",
        _ => "neutral_label"
    };

    /// <summary>
    /// Skips blank values and values the filter replaces with the exclusion placeholder, so
    /// filtered fields disappear from the context instead of showing the placeholder. Kept values
    /// are cut to 900 characters.
    /// </summary>
    private static void Append(StringBuilder builder, string label, string? value)
    {
        var educationalValue = EducationalValue(value);
        if (!string.IsNullOrWhiteSpace(value) && !string.Equals(educationalValue, "(excluded internal application context)", StringComparison.Ordinal))
            builder.AppendLine($"{label}: {Safe(educationalValue, 900)}");
    }

    /// <summary>
    /// Improve and any unlisted transform fall through to the default 'improve' wording.
    /// </summary>
    private static string DescribeTransform(AiTextTransform transform) => transform switch
    {
        AiTextTransform.Rephrase => "rephrase",
        AiTextTransform.GrammarSpelling => "correct grammar and spelling",
        AiTextTransform.Simplify => "simplify",
        AiTextTransform.Shorten => "shorten",
        AiTextTransform.Expand => "carefully expand",
        AiTextTransform.MakeEasier => "make easier",
        AiTextTransform.MakeHarder => "make harder",
        AiTextTransform.Translate => "translate into the selected target language",
        AiTextTransform.Evaluate => "evaluate without replacing the original",
        AiTextTransform.Vary => "create a pedagogically equivalent variation",
        AiTextTransform.Differentiate => "differentiate",
        AiTextTransform.AdaptToLearningLevel => "adapt to the learning level",
        _ => "improve"
    };

    /// <summary>
    /// A null transform yields the single-sparkle completion contract. Otherwise the catalog entry
    /// for the transform supplies mode, intent, required change and success criteria, with the
    /// criteria joined by '; '.
    /// </summary>
    private static string BuildTransformationContract(AiTextTransform? transform)
    {
        if (transform is null)
            return "SINGLE SPARKLE MODE\nComplete or minimally improve the exact target field according to its semantic contract.";
        var spec = TransformSemanticCatalog.Get(transform.Value);
        // The $$ prefix makes double braces the interpolation markers, so single braces stay
        // literal text.
        return $$"""
        TRANSFORMATION REQUIRED — DOUBLE SPARKLE
        You are transforming existing content, not completing or repeating it.
        transformMode: {{spec.Mode}}
        transformIntent: {{spec.Intent}}
        requiredChange: {{spec.RequiredChange}}
        successCriteria: {{string.Join("; ", spec.SuccessCriteria)}}
        Do not simply repeat the original wording. Produce a meaningfully revised version while preserving relevant educational meaning and the exact target-field role.
        """;
    }

    /// <summary>
    /// Chooses the authority order by case-insensitive substrings of the surface name, tested in
    /// the order Worksheet, Sequence, Lesson. A surface containing several of these words gets the
    /// first match, and anything else gets the generic material order.
    /// </summary>
    private static string BuildContextPriority(AiInlineAssistRequest request) => request.Surface switch
    {
        var surface when surface.Contains("Worksheet", StringComparison.OrdinalIgnoreCase) =>
            "1. Current worksheet content, title and task type\n2. Current lesson title, content and learning objectives\n3. Current sequence title, content and learning objectives\n4. Classroom subject and grade\n5. Topically relevant Context Manager excerpts\n6. General pedagogical knowledge",
        var surface when surface.Contains("Sequence", StringComparison.OrdinalIgnoreCase) =>
            "1. Curriculum intent and classroom subject/grade\n2. Current sequence title, objectives and planning information\n3. Direct child lesson titles and compact lesson digests\n4. Topically relevant curriculum and Context Manager excerpts\n5. General pedagogical knowledge",
        var surface when surface.Contains("Lesson", StringComparison.OrdinalIgnoreCase) =>
            "1. Curriculum intent, classroom and parent sequence objectives\n2. Current lesson title, objectives and planning notes\n3. Direct child material and worksheet titles and compact digests\n4. Topically relevant Context Manager excerpts\n5. General pedagogical knowledge",
        _ => "1. Current material settings and target field\n2. Current lesson\n3. Current sequence\n4. Current classroom\n5. Topically relevant Context Manager excerpts\n6. General pedagogical knowledge"
    };

    /// <summary>
    /// Returns '(not provided)' for null or whitespace, otherwise the trimmed text cut to at most
    /// max characters: '  abcdef ' with max 4 gives 'abcd'.
    /// </summary>
    private static string Safe(string? value, int max)
        => string.IsNullOrWhiteSpace(value) ? "(not provided)" : value.Trim()[..Math.Min(max, value.Trim().Length)];

    /// <summary>
    /// Replaces text the filter flags as internal application content with a fixed placeholder. An
    /// unflagged null becomes an empty string, so callers always get a non-null result.
    /// </summary>
    private static string EducationalValue(string? value, string? subject = null)
        => SparkleEducationalContextFilter.LooksLikeInternalApplicationText(value, subject)
            ? "(excluded internal application context)"
            : value ?? string.Empty;
}
