/*
 * Runs one AI text-generation request through a fixed sequence of gates, context assembly, prompt
 * packing and output budgeting, then hands it to a capability broker that calls the provider.
 * RunAsync checks the generation snapshot, machine configuration, student-data rules and endpoint
 * locality in that order, and returns a failure result at the first gate that fails without
 * invoking the provider. After the gates it builds a context bundle and prompt, routes to a model
 * tier, packs the prompt into a context window (retrying once with a larger window), and sets the
 * output token limit. Along the way it writes into both the request's Parameters dictionary and
 * the shared AiProviderOptions, so a caller reusing either object sees those changes. The static
 * helpers at the end turn student profile fields into differentiation labels and mismatch notes.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using Json.Schema;
using NorraVio.Application.Ai;
using NorraVio.Repositories;
using NorraVio.Models;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiTaskService : IMaterialGenerationService
{
    private readonly ContextPlannerService _contextPlannerService;
    private readonly ContextManagerViewModel _contextManagerViewModel;
    private readonly AiPromptBuilder _promptBuilder;
    private readonly IAiProvider _provider;
    private readonly StudentDataSafetyService _studentDataSafetyService;
    private readonly IAiModelRoutingPolicy _modelRoutingPolicy;
    private readonly StudentProfileRepository _studentProfileRepository;
    private readonly Repositories.PreparedMaterialSegmentRepository _preparedSegmentRepository;
    private readonly SequenceExcerptSelectionService _sequenceExcerptSelectionService;
    private readonly IEldeNorCapabilityBroker _capabilityBroker;
    private readonly IMachineAiConfigurationService _machineAiConfiguration;
    private readonly GenerationContextSnapshotResolver _generationContextSnapshotResolver;
    private readonly ContextManagerService _contextManagerService;
    /// <summary>
    /// Created per instance rather than injected; RunAsync calls Pack at least once per request and
    /// a second time when the first pass asks for a larger window.
    /// </summary>
    private readonly FinalPromptPackingService _finalPromptPackingService = new();
    /// <summary>
    /// Fixed token counts: the long and repair material-draft limits are both 4096, which is 1024
    /// above the 3072 default.
    /// </summary>
    private const int MaterialDraftDefaultOutputTokens = 3072;
    private const int MaterialDraftLongOutputTokens = 4096;
    private const int MaterialDraftRepairOutputTokens = 4096;
    private const int ContextOutputReserveTokens = 512;
    private const int MinimumUsefulMaterialDraftOutputTokens = 1024;

    /// <summary>
    /// Only stores the thirteen injected services; nothing is called here.
    /// </summary>
    public AiTaskService(
        ContextPlannerService contextPlannerService,
        ContextManagerViewModel contextManagerViewModel,
        AiPromptBuilder promptBuilder,
        IAiProvider provider,
        StudentDataSafetyService studentDataSafetyService,
        IAiModelRoutingPolicy modelRoutingPolicy,
        StudentProfileRepository studentProfileRepository,
        PreparedMaterialSegmentRepository preparedSegmentRepository,
        SequenceExcerptSelectionService sequenceExcerptSelectionService,
        IEldeNorCapabilityBroker capabilityBroker,
        IMachineAiConfigurationService machineAiConfiguration,
        GenerationContextSnapshotResolver generationContextSnapshotResolver,
        ContextManagerService contextManagerService)
    {
        _contextPlannerService = contextPlannerService;
        _contextManagerViewModel = contextManagerViewModel;
        _promptBuilder = promptBuilder;
        _provider = provider;
        _studentDataSafetyService = studentDataSafetyService;
        _modelRoutingPolicy = modelRoutingPolicy;
        _studentProfileRepository = studentProfileRepository;
        _preparedSegmentRepository = preparedSegmentRepository;
        _sequenceExcerptSelectionService = sequenceExcerptSelectionService;
        _capabilityBroker = capabilityBroker;
        _machineAiConfiguration = machineAiConfiguration;
        _generationContextSnapshotResolver = generationContextSnapshotResolver;
        _contextManagerService = contextManagerService;
    }

    /// <summary>
    /// Returns either an early failure built in this method or the AiTaskResult produced by the
    /// broker. Each successful path and the packing overflow path attach a debug snapshot, while
    /// the gate failures before packing return without one. The options object is mutated in place
    /// (context sizes, model tiers, MaxTokens).
    /// </summary>
    public async Task<AiTaskResult> RunAsync(
        AiTaskRequest request,
        AiProviderOptions options,
        CancellationToken cancellationToken = default)
    {
        // The evidence scope stays entered for the whole call and is disposed by the using
        // declaration when the method returns, on every exit path.
        using var cancellationEvidence = new RuntimeCancellationEvidence { CallerToken = cancellationToken }.Enter();
        // This check runs before anything else; its out message becomes the user-facing text of
        // the safety-blocked result.
        if (!ResolveGenerationContextSnapshot(request, options, out var contextSnapshotFailure))
            return CreateSafetyBlockedResult(request, options, contextSnapshotFailure);
        // When the machine configuration is not initialized the result reports
        // ProviderNotConfigured, and the debug details record that the provider was not invoked
        // and no content was logged. The int cast truncates the timeout, so 90.7 seconds becomes
        // 90.
        if (!_machineAiConfiguration.IsInitialized)
            return new AiTaskResult
            {
                Success = false,
                ErrorKind = AiErrorKind.ProviderNotConfigured,
                ErrorMessage = "EldeNor configuration is not ready. Open Settings to repair the machine-local configuration.",
                ProviderName = "Machine configuration",
                TimeoutSeconds = (int)options.Timeout.TotalSeconds,
                ProviderDebugDetails = "MachineConfigurationCode=" + _machineAiConfiguration.InitializationCode + "; commandAccepted=true; providerExecutionInvoked=false; contentLogged=false"
            };

        // The decision's Reason is kept and later passed into every debug snapshot this method
        // creates.
        var studentDataDecision = _studentDataSafetyService.ValidateAiRequest(request, options);
        if (!studentDataDecision.Allowed)
        {
            return CreateSafetyBlockedResult(request, options, studentDataDecision.UserMessage);
        }

        // Blocks a non-local endpoint when either the options restrict to local endpoints or the
        // request forbids external providers. Example: AllowOnlyLocalEndpoints false and
        // AllowExternalProvider true skips the URL check entirely; either flag alone turning the
        // other way makes it apply.
        if ((options.AllowOnlyLocalEndpoints || !request.AllowExternalProvider) && !IsLocalEndpoint(options.BaseUrl))
        {
            return CreateSafetyBlockedResult(request, options, "This AI endpoint is not local. External AI providers are not enabled.");
        }

        // These annotations run before the bundle and prompt are built, so anything they add to
        // the request is present when those later steps read it.
        FullSentenceAnswerInstructionDetector.Annotate(request);
        AnnotateClassroomDifferentiationSummary(request);
        // Captured before any context work so the debug snapshot can compare it with the state
        // captured after the provider call.
        var contextStateBefore = CaptureVisibleContextState();
        var contextBundle = await BuildContextBundleAsync(request, options, cancellationToken);
        // The ??= keeps an override the caller already set; only when it is null is the result of
        // CloneContextBundle stored.
        request.PromptContextBundleOverride ??= CloneContextBundle(contextBundle);
        AnnotateTextComprehensionSourceContext(request, contextBundle);
        // A null message means the preflight passed; any non-null text blocks the request.
        var safetyMessage = MaterialSourcePreflight.Check(request, contextBundle);
        if (safetyMessage != null)
            return CreateSafetyBlockedResult(request, options, safetyMessage);
        // This first prompt is used only for output budgeting and model routing; it is replaced by
        // the packed prompt once packing finishes.
        var promptPackage = _promptBuilder.BuildPrompt(request, contextBundle);
        // Computed from the unpacked prompt, and later reused both for routing and as the basis of
        // the repair budget.
        var requestedOutputBudget = ResolveRequestedOutputBudget(request, options, promptPackage);
        // Routing writes context sizes and tiers into options, which the window choice below reads
        // immediately.
        var modelRequirement = ApplyModelRouting(request, promptPackage, contextBundle, options, requestedOutputBudget);
        // Picks the first positive value among resolved size, requested size and
        // LocalHttpContextWindow. Example: resolved 0 and requested 8192 gives 8192; both 0 falls
        // back to the local HTTP window.
        var promptPackingContextWindow = options.ResolvedContextSize > 0
            ? options.ResolvedContextSize
            : options.RequestedContextSize > 0
                ? options.RequestedContextSize
                : options.LocalHttpContextWindow;
        // The lambda lets the packer rebuild the prompt for each candidate bundle it tries. The
        // model label falls back to the resolved tier name when ModelName is empty.
        var promptPacking = _finalPromptPackingService.Pack(
            request,
            contextBundle,
            promptPackingContextWindow,
            modelRequirement.ContextPreflightExpectedAnswerBudgetTokens,
            FirstNonEmpty(options.ModelName, options.ResolvedModelTier.ToString()),
            packedBundle => _promptBuilder.BuildPrompt(request, packedBundle));
        // Retries only once, and only when packing failed because the mandatory prompt needs more
        // room than the current window. Example: window 8192 with RequiredContextWindow 12000 sets
        // the window to 12000; Math.Max keeps options from ever shrinking. The warning is replaced
        // only above 16,384 tokens, otherwise the existing warning stays.
        if (!promptPacking.Fits && promptPacking.Evidence.RequiredContextWindow > promptPackingContextWindow)
        {
            promptPackingContextWindow = promptPacking.Evidence.RequiredContextWindow;
            options.RequestedContextSize = Math.Max(options.RequestedContextSize, promptPackingContextWindow);
            options.ResolvedContextSize = Math.Max(options.ResolvedContextSize, promptPackingContextWindow);
            options.ContextEscalationUsed = true;
            options.ContextEscalationReason = "Final prompt packing requested a larger context window for the mandatory prompt.";
            options.ContextWindowWarning = promptPackingContextWindow > 16_384
                ? "Processing a lot of data. Generating may take longer than usual."
                : options.ContextWindowWarning;
            // These keys mark that a runtime reload was requested; the required-window value is
            // overwritten shortly after by RecordFinalPackingEvidence with the second pass's
            // evidence.
            request.Parameters["FinalPackingRuntimeReloadRequested"] = bool.TrueString;
            request.Parameters["FinalPackingRequiredContextWindow"] = promptPackingContextWindow.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The second pass decides the outcome; there is no third attempt even if it still does
            // not fit.
            promptPacking = _finalPromptPackingService.Pack(
                request,
                contextBundle,
                promptPackingContextWindow,
                modelRequirement.ContextPreflightExpectedAnswerBudgetTokens,
                FirstNonEmpty(options.ModelName, options.ResolvedModelTier.ToString()),
                packedBundle => _promptBuilder.BuildPrompt(request, packedBundle));
        }

        // From here the packed bundle and prompt replace the originals, so the debug snapshot,
        // output budget and provider all see the packed versions.
        contextBundle = promptPacking.PackedBundle;
        promptPackage = promptPacking.PromptPackage;
        // Recorded before the fit check so the evidence is in Parameters on both the failure and
        // success paths.
        RecordFinalPackingEvidence(request, promptPacking.Evidence);
        // Still not fitting after the optional retry ends with TokenLimitExceeded; the provider is
        // never called, but a debug snapshot with before and after context state is still
        // attached.
        if (!promptPacking.Fits)
        {
            var rejected = new AiTaskResult
            {
                Success = false,
                ErrorKind = AiErrorKind.TokenLimitExceeded,
                ErrorMessage = promptPacking.ErrorMessage,
                ProviderName = _provider.ProviderName,
                PromptTokenEstimate = promptPacking.Evidence.FinalEstimatedInputSize,
                TimeoutSeconds = (int)options.Timeout.TotalSeconds,
                ProviderDebugDetails =
                    $"FinalPromptPacking=MandatoryOverflow; requestedContextSize={promptPacking.Evidence.EffectiveContextWindow}; mandatoryEstimate={promptPacking.Evidence.MandatoryPromptEstimate}; outputReserve={promptPacking.Evidence.OutputReserve}; providerExecutionInvoked=false; contentLogged=false"
            };
            rejected.DebugSnapshot = CreateDebugSnapshot(request, promptPackage, contextBundle, options, rejected, studentDataDecision.Reason, contextStateBefore, CaptureVisibleContextState());
            return rejected;
        }
        // Budgeted against the packed prompt, so trimming during packing can leave more room for
        // output than the first estimate did.
        var outputBudget = ResolveEffectiveOutputBudget(request, options, promptPackage, requestedOutputBudget);
        var effectiveMaxOutputTokens = outputBudget.EffectiveMaxOutputTokens;
        // Overwrites the configured MaxTokens that ApplyModelRouting restored; the provider call
        // uses this value.
        options.MaxTokens = effectiveMaxOutputTokens;
        // MaxOutputTokens and EffectiveMaxOutputTokens hold the same number, and
        // ResolvedContextSize here replaces the value ApplyModelRouting wrote earlier.
        request.Parameters["TaskKind"] = request.TaskKind.ToString();
        request.Parameters["RequestedMaxOutputTokens"] = requestedOutputBudget.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["EffectiveMaxOutputTokens"] = effectiveMaxOutputTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["MaxOutputTokens"] = effectiveMaxOutputTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ResolvedContextSize"] = outputBudget.ResolvedContextSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ReservedContextTokens"] = outputBudget.ReservedContextTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["AvailableOutputTokens"] = outputBudget.AvailableOutputTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["OutputBudgetClampReason"] = outputBudget.ClampReason;
        request.Parameters["MaterialOutputBudgetLikelyTooLow"] = outputBudget.MaterialOutputBudgetLikelyTooLow.ToString();
        // The repair budget is derived from the requested budget, not the clamped effective one.
        request.Parameters["RepairMaxOutputTokens"] = ResolveRepairOutputBudget(request, requestedOutputBudget).ToString(System.Globalization.CultureInfo.InvariantCulture);
        options.WorkloadLeaseOwnedByCapabilityBroker = true;
        // The broker context always declares LocalOnly true and AllowExternalProvider false,
        // whatever the request allowed, and passes the broker's own cancellation token into the
        // provider call.
        var execution = await _capabilityBroker.ExecuteAsync(
            EldeNorCapability.TextGeneration,
            new EldeNorCapabilityRequestContext
            {
                WorkloadId = request.Id,
                Purpose = $"Text generation: {request.TaskKind}",
                LocalOnly = true,
                ConfiguredProviderIsLocal = IsLocalEndpoint(options.BaseUrl),
                AllowExternalProvider = false,
                ContainsStudentData = request.ContainsStudentData,
                PrivacyPassCompleted = request.PrivacyPassCompleted,
                ContainsSensitiveStudentSupportData = request.ContainsSensitiveStudentSupportData,
                RequestedBackendAvailable = true,
                EstimatedInputTokens = promptPackage.EstimatedInputTokens,
                ExecuteOperationAsync = async brokerCancellation => await _provider.GenerateAsync(promptPackage, options, brokerCancellation)
            },
            cancellationToken);
        // Any payload that is not an AiTaskResult, including null, is turned into a broker failure
        // result so the method always returns a result object.
        var result = execution.Payload as AiTaskResult ?? CreateCapabilityBrokerFailureResult(request, options, promptPackage, execution);
        var contextStateAfter = CaptureVisibleContextState();
        result.DebugSnapshot = CreateDebugSnapshot(request, promptPackage, contextBundle, options, result, studentDataDecision.Reason, contextStateBefore, contextStateAfter);
        return result;
    }

    /// <summary>
    /// Copies packing evidence into Parameters as strings; numbers use the invariant culture, and
    /// booleans give "True" or "False".
    /// </summary>
    private static void RecordFinalPackingEvidence(AiTaskRequest request, FinalPromptPackingEvidence evidence)
    {
        request.Parameters["FinalPackingFits"] = evidence.Fits.ToString();
        request.Parameters["FinalPackingEffectiveContextWindow"] = evidence.EffectiveContextWindow.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["FinalPackingRequiredContextWindow"] = evidence.RequiredContextWindow.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["FinalPackingOutputReserve"] = evidence.OutputReserve.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["FinalPackingMandatoryEstimate"] = evidence.MandatoryPromptEstimate.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["FinalPackingOptionalSourceBudget"] = evidence.OptionalSourceBudget.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["FinalPackingEstimatedInputSize"] = evidence.FinalEstimatedInputSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["FinalPackingSafetyMargin"] = evidence.SafetyMargin.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Two decimals with a dot separator, so a factor of 1.2 is written as "1.20".
        request.Parameters["FinalPackingSafetyFactor"] = evidence.EstimationSafetyFactor.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["FinalPackingMeaningfulContextLoss"] = evidence.MeaningfulContextLoss.ToString();
        // Four separate counts over the same items. Example: items with decisions Included,
        // Included, Omitted, Shortened yield "Used 2 source(s); shortened 1; metadata-only 0;
        // omitted 1."
        request.Parameters["FinalPackingSummary"] =
            $"Used {evidence.Items.Count(item => item.FinalPackingDecision == ContextPackingDecision.Included)} source(s); shortened {evidence.Items.Count(item => item.FinalPackingDecision == ContextPackingDecision.Shortened)}; metadata-only {evidence.Items.Count(item => item.FinalPackingDecision == ContextPackingDecision.MetadataOnly)}; omitted {evidence.Items.Count(item => item.FinalPackingDecision == ContextPackingDecision.Omitted)}.";
    }

    /// <summary>
    /// The routing policy reads MaxTokens from options, so the value passed in as
    /// effectiveMaxOutputTokens (RunAsync passes the requested budget) is set only for the Resolve
    /// call and the configured value is put back afterwards. The decision is then copied onto
    /// options and mirrored into Parameters for diagnostics.
    /// </summary>
    private ModelRequirement ApplyModelRouting(
        AiTaskRequest request,
        PromptPackage promptPackage,
        ContextBundle contextBundle,
        AiProviderOptions options,
        int effectiveMaxOutputTokens)
    {
        var configuredMaxTokens = options.MaxTokens;
        options.MaxTokens = effectiveMaxOutputTokens;
        var requirement = _modelRoutingPolicy.Resolve(request, promptPackage, contextBundle, options);
        options.MaxTokens = configuredMaxTokens;
        // These assignments replace any earlier context sizes and escalation flags, including ones
        // a caller placed in options before RunAsync.
        options.RequestedModelTier = requirement.ModelTier;
        options.PreferredModelTier = requirement.PreferredModelTier;
        options.ResolvedModelTier = requirement.ResolvedModelTier;
        options.RequestedContextSize = requirement.RequestedContextSize;
        options.ResolvedContextSize = requirement.ResolvedContextSize;
        options.ModelRoutingReason = requirement.Reason;
        options.AllowModelSwitch = requirement.AllowModelSwitch;
        options.AutomaticPerformanceRoutingAllowed = requirement.AutomaticPerformanceRoutingAllowed;
        options.PerformanceRoutingSuppressed = requirement.PerformanceRoutingSuppressed;
        options.PerformanceRoutingSuppressedReason = requirement.PerformanceRoutingSuppressedReason;
        options.ContextEscalationUsed = requirement.ContextEscalationUsed;
        options.ContextEscalationReason = requirement.ContextEscalationReason;
        options.OriginalRequestedContextSize = requirement.OriginalRequestedContextSize;
        options.ContextWindowWarning = requirement.ContextWindowWarning;
        options.ModelRoutingFallbackUsed = requirement.FallbackUsed;
        options.ModelRoutingFallbackReason = requirement.FallbackReason;
        // Tiers and booleans are stored by ToString, while counts use the invariant culture so the
        // text does not depend on machine locale.
        request.Parameters["RequestedModelTier"] = requirement.ModelTier.ToString();
        request.Parameters["PreferredModelTier"] = requirement.PreferredModelTier.ToString();
        request.Parameters["ResolvedModelTier"] = requirement.ResolvedModelTier.ToString();
        request.Parameters["ModelRoutingReason"] = requirement.Reason;
        request.Parameters["RequestedContextSize"] = requirement.RequestedContextSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ResolvedContextSize"] = requirement.ResolvedContextSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["EstimatedPromptTokens"] = requirement.EstimatedPromptTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["RequestedCompletionTokens"] = requirement.RequestedCompletionTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["DefaultContextSize"] = requirement.DefaultContextSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["PerformanceContextSize"] = requirement.PerformanceContextSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["AutomaticPerformanceRoutingAllowed"] = requirement.AutomaticPerformanceRoutingAllowed.ToString();
        request.Parameters["PerformanceRoutingSuppressed"] = requirement.PerformanceRoutingSuppressed.ToString();
        request.Parameters["PerformanceRoutingSuppressedReason"] = requirement.PerformanceRoutingSuppressedReason;
        request.Parameters["ContextEscalationUsed"] = requirement.ContextEscalationUsed.ToString();
        request.Parameters["ContextEscalationReason"] = requirement.ContextEscalationReason;
        request.Parameters["OriginalRequestedContextSize"] = requirement.OriginalRequestedContextSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ContextWindowWarning"] = requirement.ContextWindowWarning;
        request.Parameters["ModelRoutingFallbackUsed"] = requirement.FallbackUsed.ToString();
        request.Parameters["ModelRoutingFallbackReason"] = requirement.FallbackReason;
        request.Parameters["AllowModelSwitch"] = requirement.AllowModelSwitch.ToString();
        request.Parameters["ContextPreflightBundleEstimateTokens"] = requirement.ContextPreflightBundleEstimateTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ContextPreflightPromptInstructionEstimateTokens"] = requirement.ContextPreflightPromptInstructionEstimateTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ContextPreflightSchemaAndRulesEstimateTokens"] = requirement.ContextPreflightSchemaAndRulesEstimateTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // This answer budget is the one RunAsync hands to the prompt packer as its output reserve
        // input.
        request.Parameters["ContextPreflightExpectedAnswerBudgetTokens"] = requirement.ContextPreflightExpectedAnswerBudgetTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ContextPreflightEstimatedTotalTokens"] = requirement.ContextPreflightEstimatedTotalTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ContextPreflightSafetyAdjustedEstimateTokens"] = requirement.ContextPreflightSafetyAdjustedEstimateTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ContextPreflightDesiredContextWindow"] = requirement.ContextPreflightDesiredContextWindow.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ContextPreflightSimplificationAttempted"] = requirement.ContextPreflightSimplificationAttempted.ToString();
        request.Parameters["ContextPreflightEstimateBeforeSimplificationTokens"] = requirement.ContextPreflightEstimateBeforeSimplificationTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ContextPreflightEstimateAfterSimplificationTokens"] = requirement.ContextPreflightEstimateAfterSimplificationTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ContextPreflightAction"] = requirement.ContextPreflightAction;
        return requirement;
    }

    /// <summary>
    /// Adds an aggregate, classroom-level differentiation summary to Parameters. It skips requests
    /// with no classroom, student-work feedback drafts, and requests that already carry a summary,
    /// so a caller-supplied value is never replaced.
    /// </summary>
    private void AnnotateClassroomDifferentiationSummary(AiTaskRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ClassroomId)
            || request.TaskKind is AiTaskKind.StudentWorkFeedbackDraft
            || request.Parameters.ContainsKey("StudentDifferentiationSummary"))
        {
            return;
        }

        NorraVio.Repositories.StudentProfileAggregateSummary summary;
        // A repository failure is swallowed and the request proceeds without any summary fields.
        try
        {
            summary = _studentProfileRepository.GetAggregateSummary(request.ClassroomId);
        }
        catch (Exception)
        {
            return;
        }

        // An empty classroom writes nothing, so no count or hash keys appear for it.
        if (summary.StudentCount == 0)
        {
            return;
        }

        // A blank summary with students present is replaced by a fixed sentence so the key is
        // never left empty.
        request.Parameters["StudentDifferentiationSummary"] = string.IsNullOrWhiteSpace(summary.DifferentiationSummary)
            ? "No individual differentiation support profiles are recorded for this classroom."
            : summary.DifferentiationSummary;
        request.Parameters["StudentDifferentiationSupportCount"] = summary.DifferentiationSupportCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["StudentCount"] = summary.StudentCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The hash goes alongside the text, which lets later steps tell whether the summary
        // changed.
        request.Parameters["StudentDifferentiationSummaryHash"] = summary.SummaryHash;
    }

    /// <summary>
    /// Any single signal is enough: the support flag, non-blank notes or support profile, or a
    /// learning profile or performance level that is not standard.
    /// </summary>
    private static bool HasDifferentiationSignal(StudentProfile student)
    {
        return student.NeedsDifferentiationSupport
            || !string.IsNullOrWhiteSpace(student.DifferentiationNotes)
            || !string.IsNullOrWhiteSpace(student.SupportProfile)
            || IsNonStandardLearningProfile(student.LearningProfile)
            || IsNonStandardLearningProfile(student.PerformanceLevel);
    }

    /// <summary>
    /// Blank values and the words Standard or Mixed, trimmed and compared case-insensitively, count
    /// as standard. Example: " mixed " returns false, "Advanced" returns true.
    /// </summary>
    private static bool IsNonStandardLearningProfile(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return !string.Equals(value.Trim(), "Standard", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(value.Trim(), "Mixed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers the learning profile, then support profile, then performance level; "Needs Support"
    /// is offered only when the flag is set, otherwise the last candidate is empty.
    /// </summary>
    private static string ResolveStudentProfileLabel(StudentProfile student)
    {
        return FirstNonEmpty(
            student.LearningProfile,
            student.SupportProfile,
            student.PerformanceLevel,
            student.NeedsDifferentiationSupport ? "Needs Support" : string.Empty);
    }

    /// <summary>
    /// Keyword-matches the classroom level and each support student's label, then applies three
    /// rules in order, and the first match wins. A null classroom level is treated as empty, so it
    /// suggests neither direction and only the third rule can apply.
    /// </summary>
    private static string BuildDifferentiationMismatchNotes(
        string classroomPerformanceLevel,
        IReadOnlyList<StudentProfile> supportStudents)
    {
        var classroom = classroomPerformanceLevel ?? string.Empty;
        // Both flags can be true at once. Example: "high support" matches both, and the first rule
        // is checked before the second.
        var classroomSuggestsSupport = ContainsAny(classroom, "support", "weak", "foundation", "needs", "foerder", "förder", "schwach");
        var classroomSuggestsExtension = ContainsAny(classroom, "strong", "advanced", "high", "leistungsstark", "fortgeschritten", "hoch");
        var hasSupport = supportStudents.Any(student => ContainsAny(ResolveStudentProfileLabel(student), "support", "reading", "writing", "language", "weak", "needs", "foerder", "förder"));
        var hasExtension = supportStudents.Any(student => ContainsAny(ResolveStudentProfileLabel(student), "advanced", "strong", "high", "gifted", "extension", "challenge", "hoch"));

        // Example: classroom "High performers" suggests extension, and a student labelled "Reading
        // support" adds a support need, so this note is returned.
        if (classroomSuggestsExtension && hasSupport)
        {
            return "Potential mismatch: the classroom level appears strong, but individual support needs are recorded.";
        }

        if (classroomSuggestsSupport && hasExtension)
        {
            return "Potential mismatch: the classroom level indicates support, but advanced or extension needs are recorded.";
        }

        // Needs a classroom level with no directional keyword and at least one support and one
        // extension student.
        if (!classroomSuggestsSupport && !classroomSuggestsExtension && hasSupport && hasExtension)
        {
            return "Potential mismatch: both support and extension needs are recorded in the same classroom.";
        }

        // An empty string means no mismatch was found.
        return string.Empty;
    }
}
