/*
 * Picks the local model tier and context window for an AI task and returns them as a
 * ModelRequirement. Resolve reads the machine's llama.cpp settings, or defaults when configuration
 * is not initialized. Vision requests return early. Text requests go through a context preflight
 * estimate and then either manual mode or automatic routing. Automatic routing first picks a
 * conservative Light or Default tier from the task kind and multiple-choice checks. It may then
 * raise that to Performance, falls back to a tier that has a configured model path, and sizes the
 * context for the tier it ends on. Manual mode and Auto requests also write audit entries into
 * request.Parameters.
 */
using NorraVio.Models;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class AiModelRoutingPolicy : IAiModelRoutingPolicy
{
    /// <summary>
    /// Base context for ordinary text tasks when the request gives no size of its own.
    /// </summary>
    private const int NormalTaskContextSize = 4096;
    /// <summary>
    /// Base context for the heavier task kinds chosen in ResolveBaseContext.
    /// </summary>
    private const int LargerTaskContextSize = 8192;
    /// <summary>
    /// Share of DefaultContextSize that an estimate may fill before Performance routing is wanted.
    /// With a default of 8192 the limit is 6717.44, so an estimate of 6718 tokens crosses it.
    /// </summary>
    private const double DefaultContextSafetyRatio = 0.82;

    /// <summary>
    /// Read again on each Resolve call, so changed settings apply to the next request.
    /// </summary>
    private readonly IMachineAiConfigurationService _machineConfiguration;

    public AiModelRoutingPolicy(IMachineAiConfigurationService machineConfiguration)
    {
        _machineConfiguration = machineConfiguration;
    }

    public ModelRequirement Resolve(
        AiTaskRequest request,
        PromptPackage promptPackage,
        ContextBundle contextBundle,
        AiProviderOptions options)
    {
        // Settings are normalized only when machine configuration exists; otherwise a fresh
        // LlamaCppSettings supplies its own defaults.
        var settings = _machineConfiguration.IsInitialized
            ? _machineConfiguration.Current.LlamaCppSettings.Normalize()
            : new LlamaCppSettings();

        if (request.Modality == AiTaskModality.Vision)
        {
            // Uses the request's size when positive, else the configured vision size, and never
            // goes below 4096. A request for 2048 becomes 4096; a request of 0 with
            // VisionContextSize 6144 gives 6144.
            var visionContext = Math.Max(NormalTaskContextSize, request.RequestedContextSize > 0 ? request.RequestedContextSize : settings.VisionContextSize);
            // Vision skips preflight, model-path checks and fallback; every tier field is fixed to
            // Default and all three context fields carry the same value.
            return new ModelRequirement
            {
                Modality = AiTaskModality.Vision,
                VisionKind = request.VisionKind ?? VisionTaskKind.GeneralVision,
                RequestedVisionProfileId = request.RequestedVisionProfileId,
                RequestedVisionDetailLevel = request.RequestedVisionDetailLevel,
                ModelTier = ModelTier.Default,
                PreferredModelTier = ModelTier.Default,
                ResolvedModelTier = ModelTier.Default,
                RequestedContextSize = visionContext,
                ResolvedContextSize = visionContext,
                OriginalRequestedContextSize = visionContext,
                AllowModelSwitch = request.AllowModelSwitch,
                TaskKind = request.TaskKind,
                Reason = !string.IsNullOrWhiteSpace(request.ModelRequirementReason)
                    ? request.ModelRequirementReason
                    : $"Vision routing for {request.VisionKind ?? VisionTaskKind.GeneralVision}; text runtime will not be reused.",
                NoMmprojOffloadForVision = false
            };
        }

        var requestedTier = request.RequestedModelTier;
        // The larger of the two output limits. It is only recorded in the result; the routing
        // steps below do not read it.
        var completionTokens = Math.Max(options.MaxTokens, promptPackage.MaxOutputTokens);
        // An explicit positive size from the request wins; otherwise the task kind sets the base
        // window.
        var requestedContext = request.RequestedContextSize > 0
            ? request.RequestedContextSize
            : ResolveBaseContext(request, promptPackage);
        // The safety-adjusted estimate drives the Performance checks and the reason text, while
        // DesiredContextWindow later sets the final window.
        var preflight = ContextWindowPreflight.Estimate(request, promptPackage, contextBundle, requestedContext);
        var estimatedContext = preflight.SafetyAdjustedEstimateTokens;

        // Only the value "Manual", in any letter case, selects manual mode; any other value,
        // including null, continues to automatic routing.
        if (string.Equals(settings.ModelSelectionMode, "Manual", StringComparison.OrdinalIgnoreCase))
        {
            return ResolveManualRequirement(request, promptPackage, options, settings, completionTokens, estimatedContext, preflight);
        }

        var routedContext = requestedContext;
        // An explicit tier passes through unchanged; only Auto runs the conservative choice, which
        // also writes multiple-choice audit keys into the request.
        var conservativeTier = requestedTier == ModelTier.Auto
            ? ResolveConservativeAutoTier(request, promptPackage, settings)
            : requestedTier;
        var performanceAllowed = settings.AllowAutomaticPerformanceModelRouting;
        // Explicit tiers never want Performance. The safety-adjusted estimate is what
        // ShouldUsePerformance receives as its context argument.
        var wantsPerformance = requestedTier == ModelTier.Auto
            && ShouldUsePerformance(request, promptPackage, options, settings, estimatedContext);
        // Suppression is recorded when Performance was wanted but the setting disallows automatic
        // Performance routing.
        var performanceSuppressed = wantsPerformance && conservativeTier != ModelTier.Performance && !performanceAllowed;
        var performanceSuppressedReason = performanceSuppressed
            ? "Automatic Performance/12B routing is disabled; using E2B/E4B with a larger context window first."
            : string.Empty;

        // For Auto, Performance is used only when it is both wanted and allowed; otherwise the
        // conservative tier stands.
        var routedTier = requestedTier == ModelTier.Auto
            ? (performanceAllowed && wantsPerformance ? ModelTier.Performance : conservativeTier)
            : requestedTier;

        // A caller-supplied reason replaces the generated one.
        var reason = string.IsNullOrWhiteSpace(request.ModelRequirementReason)
            ? BuildRoutingReason(request, requestedTier, routedTier, routedContext, estimatedContext, performanceSuppressed)
            : request.ModelRequirementReason;

        // Auto is mapped to Default before the model-path fallback check.
        var preferredTier = routedTier == ModelTier.Auto ? ModelTier.Default : routedTier;
        var fallback = ResolveFallback(settings, preferredTier);
        // Context is sized for the tier after fallback, so a Performance request that falls back
        // to Default gets DefaultContextSize as its tier context.
        var contextDecision = ResolveContextSize(settings, fallback.Tier, routedContext, preflight.DesiredContextWindow, estimatedContext);

        // PreferredModelTier holds the conservative tier rather than the routed one, so an upgrade
        // to Performance shows only in ResolvedModelTier. ModelTier keeps the caller's tier, which
        // may be Auto.
        return new ModelRequirement
        {
            ModelTier = requestedTier,
            PreferredModelTier = conservativeTier,
            ResolvedModelTier = fallback.Tier,
            RequestedContextSize = contextDecision.Context,
            ResolvedContextSize = contextDecision.Context,
            EstimatedPromptTokens = promptPackage.EstimatedInputTokens,
            RequestedCompletionTokens = completionTokens,
            DefaultContextSize = settings.DefaultContextSize,
            PerformanceContextSize = settings.PerformanceContextSize,
            AutomaticPerformanceRoutingAllowed = performanceAllowed,
            PerformanceRoutingSuppressed = performanceSuppressed,
            PerformanceRoutingSuppressedReason = performanceSuppressedReason,
            ContextEscalationUsed = contextDecision.Used,
            ContextEscalationReason = contextDecision.Reason,
            OriginalRequestedContextSize = routedContext,
            ContextWindowWarning = contextDecision.Warning,
            AllowModelSwitch = request.AllowModelSwitch,
            AllowThinking = false,
            ThinkingMode = request.ThinkingMode,
            TaskKind = request.TaskKind,
            Reason = reason,
            FallbackUsed = fallback.Used,
            FallbackReason = fallback.Reason,
            ContextPreflightBundleEstimateTokens = preflight.ContextBundleEstimateTokens,
            ContextPreflightPromptInstructionEstimateTokens = preflight.PromptInstructionEstimateTokens,
            ContextPreflightSchemaAndRulesEstimateTokens = preflight.SchemaAndRulesEstimateTokens,
            ContextPreflightExpectedAnswerBudgetTokens = preflight.ExpectedAnswerBudgetTokens,
            ContextPreflightEstimatedTotalTokens = preflight.EstimatedTotalTokens,
            ContextPreflightSafetyAdjustedEstimateTokens = preflight.SafetyAdjustedEstimateTokens,
            ContextPreflightDesiredContextWindow = preflight.DesiredContextWindow,
            ContextPreflightSimplificationAttempted = preflight.SimplificationAttempted,
            ContextPreflightEstimateBeforeSimplificationTokens = preflight.EstimateBeforeSimplificationTokens,
            ContextPreflightEstimateAfterSimplificationTokens = preflight.EstimateAfterSimplificationTokens,
            ContextPreflightAction = preflight.Action
        };
    }

    /// <summary>
    /// Optional quality floor for a submitted <c>multiple-choice-test</c> when the resolved tier would
    /// otherwise stay on the ordinary multiple-choice floor. It is request-level only, does not change
    /// the skeleton or prompt semantics, and records audit parameters for diagnostics.
    /// </summary>
    public static ModelTier RecommendTaskQualityTierForMultipleChoice(
        AiTaskRequest request,
        bool manualMode,
        ModelTier manualTier,
        out bool grammarSensitive,
        out string reason)
    {
        // Grammar sensitivity is checked only for requests already recognised as sectioned
        // plain-text multiple choice.
        grammarSensitive = IsGrammarSensitiveSectionedMultipleChoice(request);
        // Written on every call, including manual mode, so diagnostics always show whether
        // detection fired.
        request.Parameters["GrammarSensitiveMultipleChoiceDetected"] = grammarSensitive.ToString();

        // In manual mode the result is Default for grammar-sensitive requests and the manual tier
        // otherwise. ManualModelOverrideRespected is still recorded as true, because the caller
        // only records this value.
        if (manualMode)
        {
            reason = "ManualOverride";
            request.Parameters["ModelTierRecommendedByLanguageProfile"] = grammarSensitive
                ? ModelTier.Default.ToString()
                : manualTier.ToString();
            request.Parameters["ModelTierLanguageProfileReason"] = reason;
            request.Parameters["ManualModelOverrideRespected"] = bool.TrueString;
            return grammarSensitive ? ModelTier.Default : manualTier;
        }

        // Outside manual mode a grammar-sensitive request is recommended Default.
        if (grammarSensitive)
        {
            reason = "GrammarSensitiveMultipleChoice";
            request.Parameters["ModelTierRecommendedByLanguageProfile"] = ModelTier.Default.ToString();
            request.Parameters["ModelTierLanguageProfileReason"] = reason;
            request.Parameters["ManualModelOverrideRespected"] = bool.FalseString;
            return ModelTier.Default;
        }

        // Every other automatic request is recommended Light. The reason is empty unless the
        // request is a sectioned multiple-choice test.
        reason = IsSectionedPlainTextMultipleChoiceRequest(request) ? "OrdinaryMultipleChoice" : string.Empty;
        request.Parameters["ModelTierRecommendedByLanguageProfile"] = ModelTier.Light.ToString();
        request.Parameters["ModelTierLanguageProfileReason"] = reason;
        request.Parameters["ManualModelOverrideRespected"] = bool.FalseString;
        return ModelTier.Light;
    }

    private static ModelRequirement ResolveManualRequirement(
        AiTaskRequest request,
        PromptPackage promptPackage,
        AiProviderOptions options,
        LlamaCppSettings settings,
        int completionTokens,
        int estimatedContext,
        ContextWindowPreflightResult preflight)
    {
        // Unrecognised or empty tier names resolve to Default.
        var tier = ParseManualTier(settings.ManualModelTier);
        var configuredContext = ResolveConfiguredContext(settings, tier);
        // The configured tier context is raised only when preflight wants more. For example,
        // configured 8192 with a preflight window of 12288 gives 12288 and marks escalation, with
        // no warning because 12288 is not above 16384.
        var desiredContext = Math.Max(configuredContext, preflight.DesiredContextWindow);
        var warning = desiredContext > 16384
            ? "Processing a lot of data. Generating may take longer than usual."
            : string.Empty;
        var escalated = desiredContext > configuredContext;

        // Manual tier stays user-chosen; the task-quality recommendation is only recorded.
        var recommendedTier = RecommendTaskQualityTierForMultipleChoice(
            request,
            manualMode: true,
            manualTier: tier,
            out var manualGrammarSensitive,
            out var manualQualityReason);

        // The recommendation is stored for diagnostics only; the tier used below is still the
        // manual one.
        request.Parameters["MultipleChoiceGrammarSensitiveTask"] = manualGrammarSensitive.ToString();
        request.Parameters["ModelTierRecommendedByTaskQuality"] = recommendedTier.ToString();
        request.Parameters["ModelTierQualityReason"] = manualQualityReason;

        // Manual results skip the model-path fallback, so a tier without a configured model is
        // still returned as resolved. Model switching is always allowed here, whatever the request
        // says.
        return new ModelRequirement
        {
            ModelTier = tier,
            PreferredModelTier = tier,
            ResolvedModelTier = tier,
            RequestedContextSize = desiredContext,
            ResolvedContextSize = desiredContext,
            EstimatedPromptTokens = promptPackage.EstimatedInputTokens,
            RequestedCompletionTokens = completionTokens,
            DefaultContextSize = settings.DefaultContextSize,
            PerformanceContextSize = settings.PerformanceContextSize,
            AutomaticPerformanceRoutingAllowed = false,
            PerformanceRoutingSuppressed = false,
            PerformanceRoutingSuppressedReason = string.Empty,
            ContextEscalationUsed = escalated,
            ContextEscalationReason = escalated
                ? $"Context preflight estimated {preflight.EstimatedTotalTokens} tokens; reusing the manual model tier with context {desiredContext}."
                : string.Empty,
            OriginalRequestedContextSize = configuredContext,
            ContextWindowWarning = warning,
            AllowModelSwitch = true,
            AllowThinking = false,
            ThinkingMode = request.ThinkingMode,
            TaskKind = request.TaskKind,
            Reason = $"Manual model mode selected {tier}; context preflight can request a larger window on the same model tier when needed.",
            FallbackUsed = false,
            FallbackReason = string.Empty,
            ContextPreflightBundleEstimateTokens = preflight.ContextBundleEstimateTokens,
            ContextPreflightPromptInstructionEstimateTokens = preflight.PromptInstructionEstimateTokens,
            ContextPreflightSchemaAndRulesEstimateTokens = preflight.SchemaAndRulesEstimateTokens,
            ContextPreflightExpectedAnswerBudgetTokens = preflight.ExpectedAnswerBudgetTokens,
            ContextPreflightEstimatedTotalTokens = preflight.EstimatedTotalTokens,
            ContextPreflightSafetyAdjustedEstimateTokens = preflight.SafetyAdjustedEstimateTokens,
            ContextPreflightDesiredContextWindow = preflight.DesiredContextWindow,
            ContextPreflightSimplificationAttempted = preflight.SimplificationAttempted,
            ContextPreflightEstimateBeforeSimplificationTokens = preflight.EstimateBeforeSimplificationTokens,
            ContextPreflightEstimateAfterSimplificationTokens = preflight.EstimateAfterSimplificationTokens,
            ContextPreflightAction = preflight.Action
        };
    }

    /// <summary>
    /// Returns only Light or Default, never Performance. Each branch swaps to the other tier when
    /// its own model path is empty; a tier with no model at all is left for ResolveFallback.
    /// </summary>
    private static ModelTier ResolveConservativeAutoTier(AiTaskRequest request, PromptPackage promptPackage, LlamaCppSettings settings)
    {
        var recommendedTier = RecommendTaskQualityTierForMultipleChoice(
            request,
            manualMode: false,
            manualTier: ModelTier.Auto,
            out var grammarSensitive,
            out var qualityReason);

        // Grammar-sensitive multiple choice is checked first and goes to Default whenever a
        // Default model exists.
        if (grammarSensitive)
        {
            request.Parameters["MultipleChoiceGrammarSensitiveTask"] = bool.TrueString;
            request.Parameters["ModelTierRecommendedByTaskQuality"] = recommendedTier.ToString();
            request.Parameters["ModelTierQualityReason"] = qualityReason;
            return HasModelForTier(settings, ModelTier.Default) ? ModelTier.Default : ModelTier.Light;
        }

        // Only records audit keys and does not return; the task-kind checks below still decide the
        // tier.
        if (IsSectionedPlainTextMultipleChoiceRequest(request))
        {
            request.Parameters["MultipleChoiceGrammarSensitiveTask"] = bool.FalseString;
            request.Parameters["ModelTierRecommendedByTaskQuality"] = recommendedTier.ToString();
            request.Parameters["ModelTierQualityReason"] = qualityReason;
        }

        // Checked before the light-preferred test. A MultipleChoice repair attempt therefore lands
        // on Default even though repairs would otherwise prefer Light.
        if (IsLargerDefaultTask(request, promptPackage))
        {
            return HasModelForTier(settings, ModelTier.Default) ? ModelTier.Default : ModelTier.Light;
        }

        if (IsLightPreferredTask(request, promptPackage))
        {
            return HasModelForTier(settings, ModelTier.Light) ? ModelTier.Light : ModelTier.Default;
        }

        return HasModelForTier(settings, ModelTier.Default) ? ModelTier.Default : ModelTier.Light;
    }

    /// <summary>
    /// The requestedContext argument carries the preflight's safety-adjusted estimate, not the base
    /// window.
    /// </summary>
    private static bool ShouldUsePerformance(
        AiTaskRequest request,
        PromptPackage promptPackage,
        AiProviderOptions options,
        LlamaCppSettings settings,
        int requestedContext)
    {
        // These task kinds always want Performance under Auto; whether they get it depends on
        // AllowAutomaticPerformanceModelRouting.
        if (request.TaskKind is AiTaskKind.MultipleChoice
            or AiTaskKind.MatchingActivity
            or AiTaskKind.RolePlay
            or AiTaskKind.ObservationDataTable)
        {
            return true;
        }

        // Teaching-material reviews want Performance for lesson-plan targets under either
        // parameter name, or when the estimate passes 82% of the default context.
        if (request.TaskKind == AiTaskKind.TeachingMaterialReview &&
            (string.Equals(GetParameter(request, "ReviewTargetType"), "LessonPlan", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(GetParameter(request, "TeachingMaterialReviewTargetType"), "LessonPlan", StringComparison.OrdinalIgnoreCase) ||
             requestedContext > settings.DefaultContextSize * DefaultContextSafetyRatio))
        {
            return true;
        }

        // Large output requests use a lower threshold. With MaxTokens 4096 and a default context
        // of 8192, an estimate of 5735 tokens exceeds the limit of 5734.4.
        if (options.MaxTokens >= NormalTaskContextSize && requestedContext > settings.DefaultContextSize * 0.70)
        {
            return true;
        }

        // Other tasks want Performance when the estimate passes 82% of the default context or the
        // prompt input alone passes 65%. With a default of 4096, 2663 input tokens exceed 2662.4.
        return requestedContext > settings.DefaultContextSize * DefaultContextSafetyRatio ||
               promptPackage.EstimatedInputTokens > settings.DefaultContextSize * 0.65;
    }

    private static bool IsLightPreferredTask(AiTaskRequest request, PromptPackage promptPackage)
    {
        // Repair attempts always prefer Light, unless IsLargerDefaultTask has already claimed the
        // task.
        if (request.IsRepairAttempt)
        {
            return true;
        }

        if (request.TaskKind == AiTaskKind.FillInTheGap)
        {
            return true;
        }

        // Translation and proofreading prefer Light only for inputs under 2600 estimated tokens.
        if (request.TaskKind is AiTaskKind.Translation or AiTaskKind.Proofread)
        {
            return promptPackage.EstimatedInputTokens < 2600;
        }

        // Past this point only kindergarten activities can prefer Light.
        if (request.TaskKind != AiTaskKind.KindergartenActivity)
        {
            return false;
        }

        // A kindergarten activity with substantial source material goes to Default instead.
        if (HasMeaningfulSourceContext(promptPackage))
        {
            return false;
        }

        // Missing parameters come back as null and are joined as empty text, so absent keys add
        // only spaces.
        var activityText = string.Join(" ", new[]
        {
            GetParameter(request, "MaterialType"),
            GetParameter(request, "GeneratedMaterialType"),
            GetParameter(request, "RequestedActivityIntents"),
            GetParameter(request, "IntendedSkeletonId"),
            GetParameter(request, "LiveWizardId"),
            GetParameter(request, "SourceRegistryMicroWizardId")
        });

        // Any listed activity name, matched case-insensitively as a substring, is enough;
        // otherwise only a short prompt qualifies.
        return ContainsAny(activityText, "FillInTheGap", "GapFill", "MultipleChoice", "Multiple Choice", "Matching", "TrueFalse", "True/False") ||
               promptPackage.EstimatedInputTokens < 2600;
    }

    private static bool IsSectionedPlainTextMultipleChoiceRequest(AiTaskRequest request)
    {
        // Only these identifying parameters are checked, so topic or objective text alone never
        // marks a request as multiple choice.
        var text = string.Join(" ", new[]
        {
            GetParameter(request, "IntendedSkeletonId"),
            GetParameter(request, "SourceRegistryMicroWizardId"),
            GetParameter(request, "WizardId"),
            GetParameter(request, "MaterialType"),
            GetParameter(request, "GeneratedMaterialType")
        });

        // Ordinary multiple-choice (E2B/Light): do not infer from short Topic/LearningObjective alone.
        if (text.Contains("multiple-choice-test-plain-v0", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("multiple-choice-test", StringComparison.OrdinalIgnoreCase))
        {
            // A plain identifier match is enough.
            return true;
        }

        // The display form with a space counts only when the generic "multiple-choice-v0"
        // identifier is absent.
        return text.Contains("Multiple-Choice Test", StringComparison.OrdinalIgnoreCase) &&
               !text.Contains("multiple-choice-v0", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsGrammarSensitiveSectionedMultipleChoice(AiTaskRequest request)
    {
        if (!IsSectionedPlainTextMultipleChoiceRequest(request))
        {
            return false;
        }

        // Request fields and parameters are joined into one text; null entries contribute nothing.
        var combined = string.Join(" ", new[]
        {
            request.UserInstructions,
            request.LearningObjective,
            request.ItemsText,
            request.MustHave,
            request.OutputFormat,
            request.Subject,
            GetParameter(request, "Topic"),
            GetParameter(request, "LearningObjective"),
            GetParameter(request, "Focus"),
            GetParameter(request, "RequestedActivityIntents")
        });

        // Matching is by case-insensitive substring, so short terms such as "case" or "tense" also
        // match inside longer words, for example "showcase".
        return ContainsAny(
            combined,
            "grammar",
            "verb form",
            "verb forms",
            "conjugation",
            "tense",
            "present tense",
            "passe simple",
            "passé simple",
            "simple past",
            "declension",
            "case",
            "article form",
            "article forms",
            "adjective ending",
            "adjective endings",
            "agreement",
            "morphology",
            "verb ending",
            "verb endings",
            "target-language correctness",
            "correct forms",
            "language practice requiring correct forms");
    }

    /// <summary>
    /// These task kinds, and kindergarten activities with substantial source context, start from
    /// Default even when Light preferences would apply.
    /// </summary>
    private static bool IsLargerDefaultTask(AiTaskRequest request, PromptPackage promptPackage)
    {
        if (request.TaskKind is AiTaskKind.MultipleChoice
            or AiTaskKind.MatchingActivity
            or AiTaskKind.RolePlay
            or AiTaskKind.ObservationDataTable
            or AiTaskKind.TeachingMaterialReview)
        {
            return true;
        }

        return request.TaskKind == AiTaskKind.KindergartenActivity && HasMeaningfulSourceContext(promptPackage);
    }

    /// <summary>
    /// Used only when the request gives no positive context size of its own.
    /// </summary>
    private static int ResolveBaseContext(AiTaskRequest request, PromptPackage promptPackage)
    {
        if (request.TaskKind is AiTaskKind.MultipleChoice
            or AiTaskKind.MatchingActivity
            or AiTaskKind.RolePlay
            or AiTaskKind.ObservationDataTable)
        {
            return LargerTaskContextSize;
        }

        // Reviews get 8192 when the input alone exceeds 4096 tokens or the target is a worksheet
        // or lesson plan; otherwise 4096.
        if (request.TaskKind == AiTaskKind.TeachingMaterialReview)
        {
            return promptPackage.EstimatedInputTokens > NormalTaskContextSize ||
                   string.Equals(GetParameter(request, "ReviewTargetType"), "Worksheet", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(GetParameter(request, "ReviewTargetType"), "LessonPlan", StringComparison.OrdinalIgnoreCase)
                ? LargerTaskContextSize
                : NormalTaskContextSize;
        }

        return NormalTaskContextSize;
    }

    /// <summary>
    /// Returns the tier to use, whether a fallback happened, and a reason. A tier whose model path
    /// is set is kept unchanged.
    /// </summary>
    private static (ModelTier Tier, bool Used, string Reason) ResolveFallback(LlamaCppSettings settings, ModelTier requestedTier)
    {
        if (HasModelForTier(settings, requestedTier))
        {
            return (requestedTier, false, string.Empty);
        }

        // Light and Performance both fall back to Default when Default has a model.
        if (requestedTier == ModelTier.Light && HasModelForTier(settings, ModelTier.Default))
        {
            return (ModelTier.Default, true, "Light model is not configured; Default model will be used.");
        }

        if (requestedTier == ModelTier.Performance && HasModelForTier(settings, ModelTier.Default))
        {
            return (ModelTier.Default, true, "Performance model is not configured; Default model will be used.");
        }

        // When no fallback applies, the requested tier is kept but still flagged as a fallback.
        // For example, Performance with neither a Performance nor a Default path stays Performance
        // with "No configured fallback model is available."; Auto becomes Default.
        return requestedTier == ModelTier.Default || !HasModelForTier(settings, ModelTier.Default)
            ? (requestedTier == ModelTier.Auto ? ModelTier.Default : requestedTier, true, "No configured fallback model is available.")
            : (ModelTier.Default, true, "Requested model tier is not configured; Default model will be used.");
    }

    private static (int Context, bool Used, string Reason, string Warning) ResolveContextSize(
        LlamaCppSettings settings,
        ModelTier tier,
        int originalRequestedContext,
        int desiredContextWindow,
        int estimatedContext)
    {
        // A configured size of 0 or below leaves the preflight window in charge and turns off the
        // above-configured warning.
        var tierContext = tier switch
        {
            ModelTier.Light => settings.LightContextSize,
            ModelTier.Performance => settings.PerformanceContextSize,
            _ => settings.DefaultContextSize
        };

        // Prefer the explicit tier context; preflight only raises context on the same routed tier
        // when the estimate exceeds configured context.
        var adjustedContext = Math.Max(desiredContextWindow, tierContext);
        var contextEscalationUsed = false;
        var contextReason = string.Empty;
        var warning = string.Empty;

        // Escalation is measured against the base window, not the tier context. With a base of
        // 4096, a tier context of 8192 and a preflight window of 3000, the result is 8192 and is
        // flagged as escalated.
        if (adjustedContext > originalRequestedContext)
        {
            contextEscalationUsed = true;
            contextReason = $"Context preflight estimated {estimatedContext} tokens and selected {adjustedContext}; reusing the same model tier with a larger context.";
        }

        // The over-16384 warning takes precedence; the second warning appears only when preflight
        // pushed the window above a positive configured tier context.
        if (adjustedContext > 16384)
        {
            warning = "Processing a lot of data. Generating may take longer than usual.";
        }
        else if (tierContext > 0 && adjustedContext > tierContext)
        {
            warning = $"Context preflight selected {adjustedContext}, above configured {tier} context {tierContext}; runtime will try the larger window on the same model tier.";
        }

        return (adjustedContext, contextEscalationUsed, contextReason, warning);
    }

    /// <summary>
    /// An empty or whitespace-only path counts as not configured. Auto and any other tier check the
    /// Default path.
    /// </summary>
    private static bool HasModelForTier(LlamaCppSettings settings, ModelTier tier)
    {
        var path = tier switch
        {
            ModelTier.Light => settings.LightModelPath,
            ModelTier.Performance => settings.PerformanceModelPath,
            _ => settings.DefaultModelPath
        };

        return !string.IsNullOrWhiteSpace(path);
    }

    /// <summary>
    /// Same tier-to-setting mapping as ResolveContextSize, used by manual mode.
    /// </summary>
    private static int ResolveConfiguredContext(LlamaCppSettings settings, ModelTier tier)
    {
        return tier switch
        {
            ModelTier.Light => settings.LightContextSize,
            ModelTier.Performance => settings.PerformanceContextSize,
            _ => settings.DefaultContextSize
        };
    }

    /// <summary>
    /// Comparison ignores letter case; null and unknown values give Default.
    /// </summary>
    private static ModelTier ParseManualTier(string value)
    {
        if (string.Equals(value, "Light", StringComparison.OrdinalIgnoreCase))
        {
            return ModelTier.Light;
        }

        if (string.Equals(value, "Performance", StringComparison.OrdinalIgnoreCase))
        {
            return ModelTier.Performance;
        }

        return ModelTier.Default;
    }

    /// <summary>
    /// Produces text such as "Conservative auto routing selected Default for MultipleChoice;
    /// requestedContext=8192; estimatedContext=5000." with the suppression note appended when it
    /// applies.
    /// </summary>
    private static string BuildRoutingReason(
        AiTaskRequest request,
        ModelTier requestedTier,
        ModelTier routedTier,
        int requestedContext,
        int estimatedContext,
        bool performanceSuppressed)
    {
        var prefix = requestedTier == ModelTier.Auto
            ? $"Conservative auto routing selected {routedTier}"
            : $"Explicit {requestedTier} routing";
        var adjusted = performanceSuppressed
            ? " Performance auto-routing suppressed."
            : string.Empty;

        return $"{prefix} for {request.TaskKind}; requestedContext={requestedContext}; estimatedContext={estimatedContext}.{adjusted}";
    }

    /// <summary>
    /// Either more than 800 source-context tokens or more than 1600 context tokens counts as
    /// substantial.
    /// </summary>
    private static bool HasMeaningfulSourceContext(PromptPackage promptPackage)
    {
        return promptPackage.SourceContextTokens > 800 || promptPackage.ContextTokens > 1600;
    }

    /// <summary>
    /// Stops at the first case-insensitive substring match; with no needles the result is false.
    /// </summary>
    private static bool ContainsAny(string value, params string[] needles)
    {
        foreach (var needle in needles)
        {
            if (value.Contains(needle, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Missing keys and whitespace-only values both come back as null, so callers treat them the
    /// same way.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key)
    {
        return request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
    }
}
