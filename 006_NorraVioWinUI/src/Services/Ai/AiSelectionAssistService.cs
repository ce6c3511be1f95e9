/*
 * Runs an AI edit of a selected passage with at most two generations: the first result is
 * validated against the original text, and if it fails validation, one repair generation is made
 * with the validation reason fed into the prompt and then validated again. Any provider failure,
 * empty output or second validation failure returns a failure result with empty text, so the
 * selection is never handed back unvalidated output. Both generations share one output token
 * budget derived from selection length and transform.
 */
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Sole canonical runner for selected-text assistance. Policy: selected text is the only editable authority;
/// validation or repair failure must return a failure result before any caller can replace selection.
/// </summary>
public sealed class AiSelectionAssistService
{
    public const int MaximumGenerationAttempts = 2;
    private readonly AiTaskService _tasks;
    private readonly AiProviderOptionsFactory _options;
    private readonly SelectionAssistPromptBuilder _prompts;
    private readonly AiTransformOutputValidator _validator;

    public AiSelectionAssistService(AiTaskService tasks, AiProviderOptionsFactory options, SelectionAssistPromptBuilder prompts, AiTransformOutputValidator validator)
    {
        _tasks = tasks;
        _options = options;
        _prompts = prompts;
        _validator = validator;
    }

    public async Task<AiInlineAssistResult> RunAsync(AiSelectionAssistRequest assist, CancellationToken cancellationToken = default)
    {
        // Guards run in order and each returns a user-facing failure before any generation: blank
        // selection, a transform outside the canonical selection set, then a translation with no
        // target language.
        if (string.IsNullOrWhiteSpace(assist.SelectedText))
        {
            return Failure("Select text before using AI Assist.");
        }
        if (!SelectionTransformCatalog.CanonicalTransforms.Contains(assist.Transform))
        {
            return Failure("That operation is not available for selection assistance.");
        }
        if (assist.Transform == AiTextTransform.Translate && string.IsNullOrWhiteSpace(assist.TargetLanguage))
        {
            return Failure("Choose a target language before translating.");
        }

        var outputBudget = ResolveOutputBudget(assist.SelectedText.Length, assist.Transform);
        var initial = await ExecuteAsync(assist, outputBudget, false, null, cancellationToken);
        if (!initial.Success)
        {
            return initial;
        }

        var validation = _validator.Validate(assist.SelectedText, initial.Text, assist.Transform, assist.TargetLanguage);
        WriteValidation(assist, validation, false);
        if (validation.IsValid)
        {
            return initial;
        }

        // The repair attempt runs only once; its own provider failure is returned as is, with no
        // third try.
        var repaired = await ExecuteAsync(assist, outputBudget, true, validation.Reason, cancellationToken);
        if (!repaired.Success)
        {
            return repaired;
        }

        var repairValidation = _validator.Validate(assist.SelectedText, repaired.Text, assist.Transform, assist.TargetLanguage);
        WriteValidation(assist, repairValidation, true);
        return repairValidation.IsValid
            ? repaired
            : Failure("AI Assist could not produce a valid edit. Your original selection was preserved.");
    }

    /// <summary>
    /// Estimates tokens at about 3.5 characters each (minimum 16, negative counts treated as 0),
    /// scales by transform, adds 48 and clamps to 96–1536. For 700 characters with Expand: 700/3.5
    /// = 200, times 1.75 = 350, plus 48 gives 398. For 10 characters: 16 × 1.15 rounds up to 19,
    /// plus 48 is 67, raised to 96.
    /// </summary>
    public static int ResolveOutputBudget(int selectedCharacters, AiTextTransform transform)
    {
        var sourceEstimate = Math.Max(16, (int)Math.Ceiling(Math.Max(0, selectedCharacters) / 3.5));
        var multiplier = transform switch
        {
            AiTextTransform.Shorten => 0.85,
            AiTextTransform.Expand => 1.75,
            AiTextTransform.MakeHarder => 1.35,
            _ => 1.15
        };
        return Math.Clamp((int)Math.Ceiling(sourceEstimate * multiplier) + 48, 96, 1536);
    }

    private async Task<AiInlineAssistResult> ExecuteAsync(
        AiSelectionAssistRequest assist,
        int outputBudget,
        bool repairAttempt,
        string validationReason,
        CancellationToken cancellationToken)
    {
        var prompt = _prompts.Build(assist, repairAttempt, validationReason);
        // The request forbids external providers and context-state changes, uses an empty context
        // bundle with zero budget, and passes selection metadata as string parameters, numbers
        // formatted with the invariant culture.
        var request = new AiTaskRequest
        {
            TaskKind = AiTaskKind.CreateText,
            PromptVerbosity = AiPromptVerbosity.Lean,
            InstructionLanguage = assist.Language,
            YourLanguageCodeOverride = assist.Language,
            TargetLanguageCodeOverride = assist.TargetLanguage,
            PromptContextBundleOverride = new Models.ContextBundle { MaxTokenBudget = 0, IsWithinBudget = true },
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
                ["AiAssistMode"] = AiAssistMode.SelectionAssist.ToString(),
                ["SparkleEducationalContextOnly"] = bool.FalseString,
                ["SparkleTransformationRequired"] = bool.TrueString,
                ["SparkleTransformMode"] = TransformSemanticCatalog.Get(assist.Transform).Mode,
                ["SparkleSurface"] = assist.Surface,
                ["SparkleFieldId"] = assist.FieldId,
                ["InlineAssistFieldType"] = assist.FieldType.ToString(),
                ["InlineAssistOperation"] = assist.Transform.ToString(),
                ["SparkleSelectionChars"] = assist.SelectedText.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["SparkleOutputBudget"] = outputBudget.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["SparkleRepairAttempt"] = repairAttempt.ToString()
            }
        };

        var options = _options.CreateForTask(AiTaskKind.CreateText);
        // The budget can only lower the task's token limit, never raise it.
        options.MaxTokens = Math.Min(options.MaxTokens, outputBudget);
        var result = await _tasks.RunAsync(request, options, cancellationToken);
        // Output is trimmed of whitespace, then of straight and curly quote characters, then
        // sanitized; a result that is blank after cleaning is a failure even when the task
        // succeeded.
        var clean = SparkleOutputSanitizer.Sanitize(result.OutputText?.Trim().Trim('"', '\'', '“', '”'), out _);
        // On failure the task's error message is surfaced, or a generic message when it is null.
        return result.Success && !string.IsNullOrWhiteSpace(clean)
            ? new AiInlineAssistResult(true, clean, null, true, AiAssistMode.SelectionAssist)
            : Failure(result.ErrorMessage ?? "AI Assist could not edit the selected text.");
    }

    private static void WriteValidation(AiSelectionAssistRequest assist, AiTransformValidationResult validation, bool repairAttempt)
    {
        // Selection assistance diagnostics intentionally avoid logging generated educational text.
    }

    private static AiInlineAssistResult Failure(string message)
    {
        return new AiInlineAssistResult(false, string.Empty, message, true, AiAssistMode.SelectionAssist);
    }
}
