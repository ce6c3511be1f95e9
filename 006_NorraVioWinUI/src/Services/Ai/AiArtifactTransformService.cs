/*
 * Checks whether a piece of unstructured artifact text may be transformed inline, asks the AI task
 * service for a transformed version, and validates the result against the original. RunAsync
 * rejects bad requests before any model call and then calls ExecuteAsync, which builds the prompt
 * and task request, caps the token budget and sanitizes the output. If the validator rejects the
 * first output, one repair call is made with the validator's reason, so each request makes at most
 * two generation calls. Callers get either replacement text or a failure carrying a message, and
 * the request's own text is never written to.
 */
using NorraVio.WinUI.Models.Ai;
using NorraVio.Repositories;

namespace NorraVio.WinUI.Services.Ai;

public sealed class AiArtifactTransformService
{
    public const int MaximumGenerationAttempts = 2;
    /// <summary>
    /// Compared with the input's Length in RunAsync; longer texts are refused, never cut down.
    /// </summary>
    public const int MaximumInlineArtifactCharacters = 48_000;
    private readonly AiTaskService _tasks;
    private readonly AiProviderOptionsFactory _options;
    private readonly ArtifactTransformPromptBuilder _prompts;
    private readonly AiTransformOutputValidator _validator;
    private readonly ClassroomRepository _classrooms;

    public AiArtifactTransformService(
        AiTaskService tasks,
        AiProviderOptionsFactory options,
        ArtifactTransformPromptBuilder prompts,
        AiTransformOutputValidator validator,
        ClassroomRepository classrooms)
    {
        _tasks = tasks;
        _options = options;
        _prompts = prompts;
        _validator = validator;
        _classrooms = classrooms;
    }

    public async Task<AiInlineAssistResult> RunAsync(
        AiArtifactTransformRequest assist,
        CancellationToken cancellationToken = default)
    {
        // The checks run in a fixed order and the first one that fails decides the message, so
        // blank text is refused before the catalog is consulted.
        if (string.IsNullOrWhiteSpace(assist.CurrentText))
            return Failure("Enter or generate content before transforming it.");

        var artifact = ArtifactSemanticCatalog.Get(assist.ArtifactSemanticType);
        if (artifact.IsStructured)
            return Failure("A complete structured material must use the structured material transformation workflow.");
        if (assist.CurrentText.Length > MaximumInlineArtifactCharacters)
            return Failure("This artifact is too long for a safe inline replacement. Use the long-artifact workflow so the complete text can be processed.");
        if (!artifact.AllowedTransforms.Contains(assist.Transform))
            return Failure("That transformation does not apply to this artifact type.");
        // Translate is the only transform that needs a target language; for the others
        // TargetLanguage may be empty.
        if (assist.Transform == AiTextTransform.Translate && string.IsNullOrWhiteSpace(assist.TargetLanguage))
            return Failure("Choose a target language before translating.");

        var outputBudget = ResolveOutputBudget(assist.CurrentText.Length, assist.Transform);
        var result = await ExecuteAsync(assist, artifact, outputBudget, false, null, cancellationToken);
        if (!result.Success) return result;

        var validation = _validator.Validate(
            assist.CurrentText,
            result.Text,
            assist.Transform,
            assist.TargetLanguage);
        WriteValidation(assist, validation, false);
        // A valid first result is returned as is; only a rejected one triggers the repair pass,
        // which reuses the same output budget.
        if (validation.IsValid) return result;

        // For the repair pass the prompt builder receives repairAttempt true and the validator's
        // reason, and the repaired text is checked again against the same original.
        var repaired = await ExecuteAsync(
            assist,
            artifact,
            outputBudget,
            true,
            validation.Reason,
            cancellationToken);
        if (!repaired.Success) return repaired;

        var repairedValidation = _validator.Validate(
            assist.CurrentText,
            repaired.Text,
            assist.Transform,
            assist.TargetLanguage);
        WriteValidation(assist, repairedValidation, true);
        return repairedValidation.IsValid
            ? repaired
            : Failure("AI Transform could not produce a valid result. The original artifact was preserved.");
    }

    /// <summary>
    /// Estimates tokens as characters divided by 3.5 with a floor of 32, scales by a per-transform
    /// factor, adds 128 and clamps to 192..8192. Example: 700 characters with Expand gives 200
    /// tokens, 200 × 1.65 = 330, plus 128 = 458. Empty text with Evaluate gives 32 × 0.65 → 21 +
    /// 128 = 149, which is raised to 192.
    /// </summary>
    public static int ResolveOutputBudget(int inputCharacters, AiTextTransform transform)
    {
        var estimatedInputTokens = Math.Max(32, (int)Math.Ceiling(Math.Max(0, inputCharacters) / 3.5));
        var multiplier = transform switch
        {
            AiTextTransform.Shorten => 0.82,
            AiTextTransform.Expand => 1.65,
            AiTextTransform.MakeHarder => 1.35,
            AiTextTransform.Evaluate => 0.65,
            _ => 1.15
        };
        return Math.Clamp((int)Math.Ceiling(estimatedInputTokens * multiplier) + 128, 192, 8192);
    }

    private async Task<AiInlineAssistResult> ExecuteAsync(
        AiArtifactTransformRequest assist,
        ArtifactSemanticSpec artifact,
        int outputBudget,
        bool repairAttempt,
        string? validationReason,
        CancellationToken cancellationToken)
    {
        // A blank classroom id leaves the classroom null and skips all language-contract handling
        // below.
        var classroom = string.IsNullOrWhiteSpace(assist.ClassroomId)
            ? null
            : _classrooms.GetById(assist.ClassroomId);
        // For every transform except Translate, the language comes from the classroom's contract:
        // the material content language for student-facing artifacts, otherwise the teacher-facing
        // one. The `with` expression yields a changed copy, so the caller's request keeps its own
        // Language, and the prompt built next sees the resolved value.
        if (classroom != null && assist.Transform != AiTextTransform.Translate)
        {
            var preliminary = new AiTaskRequest
            {
                Subject = assist.TeachingContext?.Subject ?? assist.Subject
            };
            var contract = AuthoritativeLanguageContractResolver.ResolveAndApply(
                preliminary, classroom, preliminary.Subject, null, null,
                null, null, null);
            assist = assist with
            {
                Language = artifact.Audience == SparkleAudience.Student
                    ? contract.MaterialContentLanguage
                    : contract.TeacherFacingLanguage
            };
        }
        var prompt = _prompts.Build(assist, artifact, repairAttempt, validationReason);
        // The caller's language is sent as an override only when no classroom was found;
        // Parameters carry the transform metadata, budget, repair flag and topic anchors as
        // strings.
        var request = new AiTaskRequest
        {
            TaskKind = AiTaskKind.CreateText,
            PromptVerbosity = AiPromptVerbosity.Lean,
            ClassroomId = assist.ClassroomId,
            SequenceId = assist.SequenceId,
            LessonId = assist.LessonId,
            Subject = assist.TeachingContext?.Subject ?? assist.Subject,
            GradeLevel = assist.TeachingContext?.Grade ?? assist.GradeLevel,
            ClassroomName = assist.TeachingContext?.ClassroomName,
            SequenceTitle = assist.TeachingContext?.SequenceTitle,
            LessonTitle = assist.TeachingContext?.LessonTitle,
            LearningObjective = assist.TeachingContext?.LessonLearningObjectives
                ?? assist.TeachingContext?.SequenceLearningObjectives,
            InstructionLanguage = assist.Language,
            YourLanguageCodeOverride = classroom == null ? assist.Language : null,
            TargetLanguageCodeOverride = assist.TargetLanguage,
            AddressingMode = classroom?.AddressingMode,
            FormalityLevel = classroom?.FormalityLevel,
            AllowExternalProvider = false,
            ContextStateMutationAllowed = false,
            ProduceDidacticRemarks = false,
            IncludeDidacticRemarks = false,
            IncludeSolutions = false,
            IncludeTeacherNotes = false,
            UserInstructions = prompt,
            Parameters = new Dictionary<string, string>
            {
                ["InlineAssist"] = bool.TrueString,
                ["AiAssistMode"] = AiAssistMode.ArtifactTransform.ToString(),
                ["SparkleEducationalContextOnly"] = bool.TrueString,
                ["SparkleTransformationRequired"] = bool.TrueString,
                ["SparkleTransformMode"] = TransformSemanticCatalog.Get(assist.Transform).Mode,
                ["SparkleSurface"] = assist.Surface,
                ["SparkleArtifactId"] = assist.ArtifactId,
                ["SparkleArtifactType"] = assist.ArtifactSemanticType.ToString(),
                ["SparkleSemanticRole"] = artifact.SemanticRole,
                ["SparkleAudience"] = artifact.Audience.ToString(),
                ["InlineAssistFieldType"] = AiAssistFieldType.GenericShortText.ToString(),
                ["InlineAssistOperation"] = assist.Transform.ToString(),
                ["SparkleOutputBudget"] = outputBudget.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["SparkleRepairAttempt"] = repairAttempt.ToString(),
                ["SparkleTopicAnchors"] = BuildTopicAnchors(assist)
            }
        };
        // With a classroom the contract is also applied to the full request, and the target
        // language is handed to the resolver only for Translate.
        if (classroom != null)
        {
            AuthoritativeLanguageContractResolver.ResolveAndApply(
                request, classroom, request.Subject, null, null,
                null, assist.Transform == AiTextTransform.Translate ? assist.TargetLanguage : null, null);
        }

        var options = _options.CreateForTask(AiTaskKind.CreateText);
        // The budget can only lower MaxTokens; a lower provider limit is kept.
        options.MaxTokens = Math.Min(options.MaxTokens, outputBudget);
        var generated = await _tasks.RunAsync(request, options, cancellationToken);
        // Surrounding whitespace is trimmed first, then straight or curly quote characters at
        // either end, before the sanitizer runs; its out value is ignored.
        var sanitized = SparkleOutputSanitizer.Sanitize(
            generated.OutputText?.Trim().Trim('"', '\'', '“', '”'),
            out _);
        // Success needs both a successful task and non-blank sanitized text; the fourth argument
        // is false only for Evaluate. On failure the task's own error message is used, or a
        // generic one when it has none.
        return generated.Success && !string.IsNullOrWhiteSpace(sanitized)
            ? new AiInlineAssistResult(
                true,
                sanitized,
                null,
                assist.Transform != AiTextTransform.Evaluate,
                AiAssistMode.ArtifactTransform)
            : Failure(generated.ErrorMessage ?? "AI Transform could not produce a result.");
    }

    /// <summary>
    /// Drops blank values and trims the rest before joining with commas. Example: subject "Math",
    /// lesson title " Fractions " and nothing else gives "Math,Fractions," followed by the artifact
    /// type.
    /// </summary>
    private static string BuildTopicAnchors(AiArtifactTransformRequest assist)
        => string.Join(",", new[]
        {
            assist.TeachingContext?.Subject ?? assist.Subject,
            assist.TeachingContext?.SequenceTitle,
            assist.TeachingContext?.LessonTitle,
            assist.TeachingContext?.MaterialTitle,
            assist.ArtifactSemanticType.ToString()
        }.Where(value => !string.IsNullOrWhiteSpace(value))
         .Select(value => value!.Trim()));

    private static void WriteValidation(
        AiArtifactTransformRequest assist,
        AiTransformValidationResult validation,
        bool repairAttempt)
    {
    }

    /// <summary>
    /// Every failure carries empty text, the given message and a false flag.
    /// </summary>
    private static AiInlineAssistResult Failure(string message)
        => new(false, string.Empty, message, false, AiAssistMode.ArtifactTransform);
}
