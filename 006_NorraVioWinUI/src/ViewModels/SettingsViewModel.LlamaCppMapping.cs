/*
 * Copies llama.cpp settings between the stored settings object and the settings page's bindable
 * properties, in both directions, and turns runtime status and ensure results into display
 * strings. ApplyLlamaCppSettings loads a normalized settings object into the properties.
 * CreateCurrentLlamaCppSettings rebuilds and normalizes a settings object from them, after
 * NormalizePathSourcesForSave has re-tagged where each path came from. ApplyRuntimeStatus and
 * ApplyRuntimeEnsureResult both call CreateCurrentLlamaCppSettings to refresh the routing text, so
 * showing a status can also rewrite the path-source properties. The rest are helpers: reading
 * chat-completion JSON, choosing a free file name, and keeping the device option list and its
 * selection in step.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// A null argument becomes a default settings object, and it is normalized before any property
    /// is read, so every value below is already in normalized form.
    /// </summary>
    private void ApplyLlamaCppSettings(LlamaCppSettings settings)
    {
        settings = (settings ?? new LlamaCppSettings()).Normalize();
        // The manual-text fields are written directly rather than through properties, so the
        // change notifications for the two manual-text path properties are raised by hand below.
        _manualTextRuntimePath = settings.ExecutablePath;
        _manualTextModelPath = settings.DefaultModelPath;
        _manualTextValidationRuntimeIdentity = settings.ManualTextValidationRuntimeIdentity;
        _manualTextValidationModelIdentity = settings.ManualTextValidationModelIdentity;
        // "Ready" depends only on the machine AI configuration, not on these paths. If that check
        // fails, a blank runtime or model path gives "Not configured". Two non-blank paths give
        // the candidate text, for example when both are set but the runtime component is not
        // Ready.
        ManualTextVerificationState = _machineAiConfiguration.IsInitialized && _machineAiConfiguration.Current.Runtime.State == NorraVio.WinUI.Models.Ai.Runtime.MachineAiComponentState.Ready
            ? "Ready"
            : string.IsNullOrWhiteSpace(_manualTextRuntimePath) || string.IsNullOrWhiteSpace(_manualTextModelPath)
                ? "Not configured"
                : "Candidate selected / not verified";
        RaisePropertyChanged(nameof(ManualTextRuntimePath));
        RaisePropertyChanged(nameof(ManualTextModelPath));

        LlamaCppEnabled = settings.Enabled;
        LlamaCppRuntimeFolder = settings.RuntimeFolder;
        LlamaCppExecutablePath = settings.ExecutablePath;
        LlamaCppExecutablePathSource = settings.ExecutablePathSource;
        LlamaCppModelFolder = settings.ModelFolder;
        LlamaCppLightModelPath = settings.LightModelPath;
        LlamaCppLightModelPathSource = settings.LightModelPathSource;
        LlamaCppDefaultModelPath = settings.DefaultModelPath;
        LlamaCppDefaultModelPathSource = settings.DefaultModelPathSource;
        LlamaCppPerformanceModelPath = settings.PerformanceModelPath;
        LlamaCppPerformanceModelPathSource = settings.PerformanceModelPathSource;
        LlamaCppVisionModelPath = settings.VisionModelPath;
        LlamaCppVisionModelPathSource = settings.VisionModelPathSource;
        LlamaCppMmprojPath = settings.MmprojPath;
        LlamaCppMmprojPathSource = settings.MmprojPathSource;
        LlamaCppDefaultImageDescriptionVisionProfileId = EnsureOption(LlamaCppVisionProfileOptions, settings.DefaultImageDescriptionVisionProfileId, "default-vision");
        LlamaCppDefaultOcrVisionProfileId = EnsureOption(LlamaCppVisionProfileOptions, settings.DefaultOcrVisionProfileId, "default-vision");
        LlamaCppVisionDetailOverrideEnabled = settings.VisionDetailOverrideEnabled;
        // The enum is turned into text here and parsed back by ParseVisionDetailLevel when saving,
        // which falls back to Standard if the text cannot be parsed.
        LlamaCppVisionDetailLevel = NormalizeVisionDetailLevelText(settings.VisionDetailLevel.ToString());
        LlamaCppVisionImageMinTokens = settings.VisionImageMinTokens;
        LlamaCppVisionImageMaxTokens = settings.VisionImageMaxTokens;
        LlamaCppVisionBatchSize = settings.VisionBatchSize;
        LlamaCppVisionUBatchSize = settings.VisionUBatchSize;
        LlamaCppSupportsImageUnderstanding = settings.SupportsImageUnderstanding;
        LlamaCppNoMmprojOffloadForVision = settings.NoMmprojOffloadForVision;
        LlamaCppRetryVisionWithoutMmprojOffload = settings.RetryVisionWithoutMmprojOffload;
        LlamaCppAllowUnverifiedVisionProjectorPairing = settings.AllowUnverifiedVisionProjectorPairing;
        LlamaCppUseReducedContextForVision = settings.UseReducedContextForVision;
        LlamaCppVisionContextSize = settings.VisionContextSize;
        LlamaCppVisionMaxImageBytes = settings.VisionMaxImageBytes;
        LlamaCppSupportsAudioTranscription = settings.SupportsAudioTranscription;
        LlamaCppAudioBackend = EnsureOption(LlamaCppAudioBackendOptions, settings.AudioBackend, "whisper.cpp CLI (recommended)");
        LlamaCppAudioMtmdCliExecutablePath = settings.AudioMtmdCliExecutablePath;
        LlamaCppAudioModelPath = settings.AudioModelPath;
        LlamaCppAudioAdapterPath = settings.AudioAdapterPath;
        LlamaCppWhisperExecutablePath = settings.WhisperExecutablePath;
        LlamaCppWhisperExecutablePathSource = settings.WhisperExecutablePathSource;
        LlamaCppWhisperModelPath = settings.WhisperModelPath;
        LlamaCppWhisperModelPathSource = settings.WhisperModelPathSource;
        LlamaCppWhisperModelPreset = EnsureOption(LlamaCppWhisperModelPresetOptions, settings.WhisperModelPreset, "Balanced");
        LlamaCppWhisperTranslateToEnglish = settings.WhisperTranslateToEnglish;
        LlamaCppWhisperThreads = settings.WhisperThreads;
        LlamaCppWhisperGpuMode = EnsureOption(LlamaCppWhisperGpuModeOptions, settings.WhisperGpuMode, "Auto");
        LlamaCppAudioContextSize = settings.AudioContextSize;
        LlamaCppAudioMaxOutputTokens = settings.AudioMaxOutputTokens;
        LlamaCppAudioTemperature = settings.AudioTemperature;
        LlamaCppAudioDefaultLanguage = EnsureOption(LlamaCppAudioLanguageOptions, settings.AudioDefaultLanguage, "Auto");
        LlamaCppEnableAudioDiagnosticsLogging = settings.EnableAudioDiagnosticsLogging;
        LlamaCppUseStrongerAudioSyntheticProbe = settings.UseStrongerAudioSyntheticProbe;
        LlamaCppUnloadOtherRuntimesForAudio = settings.UnloadOtherRuntimesForAudio;
        LlamaCppDefaultContextSize = settings.DefaultContextSize;
        LlamaCppLightContextSize = settings.LightContextSize;
        LlamaCppPerformanceContextSize = settings.PerformanceContextSize;
        LlamaCppPort = settings.Port;
        LlamaCppGpuLayers = settings.GpuLayers;
        LlamaCppThreads = settings.Threads;
        LlamaCppBatchSize = settings.BatchSize;
        LlamaCppPhysicalBatchSize = settings.PhysicalBatchSize;
        LlamaCppMaxConcurrentPredictions = settings.MaxConcurrentPredictions;
        LlamaCppSelectedDeviceId = settings.SelectedDeviceId;
        LlamaCppModelSelectionMode = EnsureOption(LlamaCppModelSelectionModeOptions, settings.ModelSelectionMode, "Auto");
        LlamaCppManualModelTier = EnsureOption(LlamaCppManualModelTierOptions, settings.ManualModelTier, "Default");
        LlamaCppUseFlashAttention = settings.UseFlashAttention;
        LlamaCppDisableReasoning = settings.DisableReasoning;
        LlamaCppAutoStartOnAppLaunch = settings.AutoStartOnAppLaunch;
        LlamaCppWarmLoadDefaultModel = settings.WarmLoadDefaultModel;
        LlamaCppUseMmap = settings.UseMmap;
        LlamaCppUseMlock = settings.UseMlock;
        LlamaCppExtraArguments = settings.ExtraArguments;
        LlamaCppEnableRuntimeLogging = settings.EnableRuntimeLogging;
        LlamaCppEnableRequestMetadataLogging = settings.EnableRequestMetadataLogging;
        LlamaCppAllowAutomaticPerformanceModelRouting = settings.AllowAutomaticPerformanceModelRouting;
        // No runtime information is available while loading settings, so the loaded tier is null
        // and the "loaded manually" note never appears from this call.
        LlamaCppRoutingPolicyText = BuildRoutingPolicyText(settings, loadedTier: null);
    }

    /// <summary>
    /// Fills the runtime panel from a live status snapshot. Vision shows its detail level, Audio
    /// shows a fixed label, and every other modality shows the text tier. A null tier gives "Text /
    /// ".
    /// </summary>
    private void ApplyRuntimeStatus(ModelRuntimeStatus status)
    {
        LlamaCppRuntimeStatusText = status.State.ToString();
        LlamaCppRuntimeModelTierText = status.Modality switch
        {
            ModelModality.Vision => $"Vision / {status.VisionDetailLevel}",
            ModelModality.Audio => "Audio",
            _ => $"Text / {status.LoadedTier?.ToString()}"
        };
        LlamaCppRuntimeModelFileName = string.IsNullOrWhiteSpace(status.ModelPath) ? "" : Path.GetFileName(status.ModelPath);
        // A context size or port of zero or less is shown as blank instead of as a number.
        LlamaCppRuntimeContextSizeText = status.ContextSize <= 0 ? "" : status.ContextSize.ToString(CultureInfo.InvariantCulture);
        LlamaCppRuntimePortText = status.Port <= 0 ? "" : status.Port.ToString(CultureInfo.InvariantCulture);
        LlamaCppRuntimeProcessIdText = status.ProcessId?.ToString() ?? "";
        LlamaCppRuntimeHealthText = AppendDeviceText(status.HealthCheckResult, status.DeviceBackend, status.DeviceName);
        // For the four failure-like states the status message is shown as the last error. In any
        // other state the device warning is shown, which may be empty.
        LlamaCppRuntimeLastErrorText = status.State is LlamaCppRuntimeState.Unhealthy or LlamaCppRuntimeState.DegradedFallback or LlamaCppRuntimeState.ExternalServerDetected or LlamaCppRuntimeState.Failed
            ? status.Message
            : status.DeviceWarning;
        // CreateCurrentLlamaCppSettings normalizes the path-source properties as a side effect, so
        // refreshing the routing text can change those properties too.
        LlamaCppRoutingPolicyText = BuildRoutingPolicyText(CreateCurrentLlamaCppSettings(), status.LoadedTier);
    }

    /// <summary>
    /// Mirrors ApplyRuntimeStatus, but reads from an ensure result. The tier label uses ModelTier,
    /// and the error text depends on Ready rather than on the state.
    /// </summary>
    private void ApplyRuntimeEnsureResult(ModelRuntimeEnsureResult result)
    {
        LlamaCppRuntimeStatusText = result.State.ToString();
        LlamaCppRuntimeModelTierText = result.Modality switch
        {
            ModelModality.Vision => $"Vision / {result.VisionDetailLevel}",
            ModelModality.Audio => "Audio",
            _ => $"Text / {result.ModelTier}"
        };
        LlamaCppRuntimeModelFileName = string.IsNullOrWhiteSpace(result.ModelPath) ? "" : Path.GetFileName(result.ModelPath);
        LlamaCppRuntimeContextSizeText = result.ContextSize <= 0 ? "" : result.ContextSize.ToString(CultureInfo.InvariantCulture);
        LlamaCppRuntimePortText = result.Port <= 0 ? "" : result.Port.ToString(CultureInfo.InvariantCulture);
        LlamaCppRuntimeProcessIdText = result.ProcessId?.ToString() ?? "";
        LlamaCppRuntimeHealthText = AppendDeviceText(result.HealthCheckResult, result.DeviceBackend, result.DeviceName);
        // When the runtime is ready, only fallback reasons are shown, with the device fallback
        // reason first. When it is not ready, the result message takes priority. If no candidate
        // has text, the field is set to empty.
        LlamaCppRuntimeLastErrorText = result.Ready
            ? FirstNonEmpty(result.DeviceFallbackReason, result.FallbackReason) ?? string.Empty
            : FirstNonEmpty(result.Message, result.DeviceFallbackReason, result.FallbackReason) ?? string.Empty;
        LlamaCppRoutingPolicyText = BuildRoutingPolicyText(CreateCurrentLlamaCppSettings(), result.ModelTier);
    }

    /// <summary>
    /// Builds a status update for the settings page, always labelled with the llama.cpp provider
    /// and the MaterialDraft task kind. The device fallback reason is placed both in DeviceWarning
    /// and, by priority, in FallbackReason. LastIssue repeats the message only for the Timeout and
    /// Failed phases.
    /// </summary>
    private static AiRuntimeStatusUpdate CreateSettingsRuntimeStatus(
        AiRuntimePhase phase,
        ModelRuntimeEnsureResult ensure,
        string message,
        int timeoutSeconds,
        int durationMs = 0)
    {
        return new AiRuntimeStatusUpdate
        {
            ProviderName = "llama.cpp",
            Phase = phase,
            Message = message,
            TaskKind = Models.Ai.AiTaskKind.MaterialDraft,
            RequestedModelTier = ensure.RequestedModelTier,
            ModelTier = ensure.ModelTier,
            ModelPath = ensure.ModelPath,
            ModelFileName = Path.GetFileName(ensure.ModelPath),
            ContextSize = ensure.ContextSize,
            Port = ensure.Port,
            ProcessId = ensure.ProcessId,
            TimeoutSeconds = timeoutSeconds,
            DurationMs = durationMs,
            RuntimeState = ensure.State,
            FallbackUsed = ensure.FallbackUsed,
            FallbackReason = FirstNonEmpty(ensure.DeviceFallbackReason, ensure.FallbackReason) ?? string.Empty,
            DeviceId = ensure.DeviceId,
            DeviceBackend = ensure.DeviceBackend,
            DeviceName = ensure.DeviceName,
            DeviceWarning = ensure.DeviceFallbackReason,
            LastIssue = phase == AiRuntimePhase.Timeout || phase == AiRuntimePhase.Failed ? message : string.Empty
        };
    }

    /// <summary>
    /// Reads choices[0].message.content from a chat-completion response. For example,
    /// {"choices":[{"message":{"content":"Hi"}}]} gives "Hi". If choices is missing, is not an
    /// array or is empty, or if message or content is missing or has the wrong JSON type, the
    /// result is an empty string.
    /// </summary>
    private static string ExtractCompletionText(JsonDocument document)
    {
        if (!document.RootElement.TryGetProperty("choices", out var choices) ||
            choices.ValueKind != JsonValueKind.Array ||
            choices.GetArrayLength() == 0)
        {
            return string.Empty;
        }

        var first = choices[0];
        if (!first.TryGetProperty("message", out var message) ||
            message.ValueKind != JsonValueKind.Object ||
            !message.TryGetProperty("content", out var content) ||
            content.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }

        return content.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Returns usage.&lt;propertyName&gt; as an int. The result is null when usage is missing or is
    /// not an object, when the property is absent or is not a number, or when the number does not
    /// fit an Int32, such as 3.5 or a value above 2147483647.
    /// </summary>
    private static int? TryGetUsageInt(JsonDocument document, string propertyName)
    {
        return document.RootElement.TryGetProperty("usage", out var usage) &&
               usage.ValueKind == JsonValueKind.Object &&
               usage.TryGetProperty(propertyName, out var value) &&
               value.ValueKind == JsonValueKind.Number &&
               value.TryGetInt32(out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Flattens line breaks into spaces, trims, and caps the text at 40 characters plus "...". The
    /// longest possible result is therefore 43 characters. A null input gives an empty string.
    /// </summary>
    private static string TrimForStatus(string value)
    {
        var trimmed = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        return trimmed.Length <= 40 ? trimmed : trimmed[..40] + "...";
    }

    /// <summary>
    /// Returns folder/fileName if no file exists there. Otherwise it tries stem-2 up to stem-999
    /// with the original extension; for example, an existing "model.gguf" leads to "model-2.gguf".
    /// Only the last extension is split off, so "a.tar.gz" becomes "a.tar-2.gz". If all 998
    /// numbered names are taken, a GUID suffix is used.
    /// </summary>
    private static string GetAvailableDestinationPath(string folder, string fileName)
    {
        var destination = Path.Combine(folder, fileName);
        if (!File.Exists(destination))
        {
            return destination;
        }

        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        for (var index = 2; index < 1000; index++)
        {
            destination = Path.Combine(folder, $"{stem}-{index}{extension}");
            if (!File.Exists(destination))
            {
                return destination;
            }
        }

        return Path.Combine(folder, $"{stem}-{Guid.NewGuid():N}{extension}");
    }

    /// <summary>
    /// Path sources are normalized first, because the Source properties read in the initializer
    /// below must already reflect the current paths.
    /// </summary>
    private LlamaCppSettings CreateCurrentLlamaCppSettings()
    {
        NormalizePathSourcesForSave();
        // Enabled is forced on when the controlled llama.cpp option is selected.
        // SupportsImageUnderstanding is forced on when both a vision model path and a projector
        // path are set. SupportsAudioTranscription is forced on when the audio backend text
        // matches either named backend, ignoring case. Null strings become empty strings or the
        // same defaults used on load, and the finished object is normalized before it is returned.
        return new LlamaCppSettings
        {
            Enabled = LlamaCppEnabled || IsControlledLlamaCppSelected,
            RuntimeFolder = LlamaCppRuntimeFolder ?? string.Empty,
            ExecutablePath = LlamaCppExecutablePath ?? string.Empty,
            ExecutablePathSource = LlamaCppExecutablePathSource,
            ManualTextValidationRuntimeIdentity = _manualTextValidationRuntimeIdentity,
            ManualTextValidationModelIdentity = _manualTextValidationModelIdentity,
            ModelFolder = LlamaCppModelFolder ?? string.Empty,
            LightModelPath = LlamaCppLightModelPath ?? string.Empty,
            LightModelPathSource = LlamaCppLightModelPathSource,
            DefaultModelPath = LlamaCppDefaultModelPath ?? string.Empty,
            DefaultModelPathSource = LlamaCppDefaultModelPathSource,
            PerformanceModelPath = LlamaCppPerformanceModelPath ?? string.Empty,
            PerformanceModelPathSource = LlamaCppPerformanceModelPathSource,
            VisionModelPath = LlamaCppVisionModelPath ?? string.Empty,
            VisionModelPathSource = LlamaCppVisionModelPathSource,
            MmprojPath = LlamaCppMmprojPath ?? string.Empty,
            MmprojPathSource = LlamaCppMmprojPathSource,
            DefaultImageDescriptionVisionProfileId = LlamaCppDefaultImageDescriptionVisionProfileId ?? "default-vision",
            DefaultOcrVisionProfileId = LlamaCppDefaultOcrVisionProfileId ?? "default-vision",
            VisionDetailLevel = ParseVisionDetailLevel(LlamaCppVisionDetailLevel) ?? NorraVio.Models.VisionDetailLevel.Standard,
            VisionDetailOverrideEnabled = LlamaCppVisionDetailOverrideEnabled,
            VisionImageMinTokens = LlamaCppVisionImageMinTokens,
            VisionImageMaxTokens = LlamaCppVisionImageMaxTokens,
            VisionBatchSize = LlamaCppVisionBatchSize,
            VisionUBatchSize = LlamaCppVisionUBatchSize,
            SupportsImageUnderstanding = LlamaCppSupportsImageUnderstanding ||
                (!string.IsNullOrWhiteSpace(LlamaCppVisionModelPath) && !string.IsNullOrWhiteSpace(LlamaCppMmprojPath)),
            NoMmprojOffloadForVision = LlamaCppNoMmprojOffloadForVision,
            RetryVisionWithoutMmprojOffload = LlamaCppRetryVisionWithoutMmprojOffload,
            AllowUnverifiedVisionProjectorPairing = LlamaCppAllowUnverifiedVisionProjectorPairing,
            UseReducedContextForVision = LlamaCppUseReducedContextForVision,
            VisionContextSize = LlamaCppVisionContextSize,
            VisionMaxImageBytes = LlamaCppVisionMaxImageBytes,
            SupportsAudioTranscription = LlamaCppSupportsAudioTranscription ||
                string.Equals(LlamaCppAudioBackend, "whisper.cpp CLI (recommended)", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(LlamaCppAudioBackend, "Gemma 4 mtmd CLI (experimental, currently blocked)", StringComparison.OrdinalIgnoreCase),
            AudioBackend = LlamaCppAudioBackend ?? "whisper.cpp CLI (recommended)",
            AudioMtmdCliExecutablePath = LlamaCppAudioMtmdCliExecutablePath ?? string.Empty,
            AudioModelPath = LlamaCppAudioModelPath ?? string.Empty,
            AudioAdapterPath = LlamaCppAudioAdapterPath ?? string.Empty,
            WhisperExecutablePath = LlamaCppWhisperExecutablePath ?? string.Empty,
            WhisperExecutablePathSource = LlamaCppWhisperExecutablePathSource,
            WhisperModelPath = LlamaCppWhisperModelPath ?? string.Empty,
            WhisperModelPathSource = LlamaCppWhisperModelPathSource,
            WhisperModelPreset = LlamaCppWhisperModelPreset ?? "Balanced",
            WhisperTranslateToEnglish = LlamaCppWhisperTranslateToEnglish,
            WhisperThreads = LlamaCppWhisperThreads,
            WhisperGpuMode = LlamaCppWhisperGpuMode ?? "Auto",
            AudioContextSize = LlamaCppAudioContextSize,
            AudioMaxOutputTokens = LlamaCppAudioMaxOutputTokens,
            AudioTemperature = LlamaCppAudioTemperature,
            AudioDefaultLanguage = LlamaCppAudioDefaultLanguage ?? "Auto",
            EnableAudioDiagnosticsLogging = LlamaCppEnableAudioDiagnosticsLogging,
            UseStrongerAudioSyntheticProbe = LlamaCppUseStrongerAudioSyntheticProbe,
            UnloadOtherRuntimesForAudio = LlamaCppUnloadOtherRuntimesForAudio,
            DefaultContextSize = LlamaCppDefaultContextSize,
            LightContextSize = LlamaCppLightContextSize,
            PerformanceContextSize = LlamaCppPerformanceContextSize,
            Port = LlamaCppPort,
            GpuLayers = LlamaCppGpuLayers,
            Threads = LlamaCppThreads,
            BatchSize = LlamaCppBatchSize,
            PhysicalBatchSize = LlamaCppPhysicalBatchSize,
            MaxConcurrentPredictions = LlamaCppMaxConcurrentPredictions,
            SelectedDeviceId = LlamaCppSelectedDeviceId,
            ModelSelectionMode = LlamaCppModelSelectionMode,
            ManualModelTier = LlamaCppManualModelTier,
            UseFlashAttention = LlamaCppUseFlashAttention,
            DisableReasoning = LlamaCppDisableReasoning,
            AutoStartOnAppLaunch = LlamaCppAutoStartOnAppLaunch,
            WarmLoadDefaultModel = LlamaCppWarmLoadDefaultModel,
            UseMmap = LlamaCppUseMmap,
            UseMlock = LlamaCppUseMlock,
            ExtraArguments = LlamaCppExtraArguments ?? string.Empty,
            EnableRuntimeLogging = LlamaCppEnableRuntimeLogging,
            EnableRequestMetadataLogging = LlamaCppEnableRequestMetadataLogging,
            AllowAutomaticPerformanceModelRouting = LlamaCppAllowAutomaticPerformanceModelRouting
        }.Normalize();
    }

    /// <summary>
    /// Runs the same source rule over the eight path and source pairs. Each setter lambda writes
    /// back to the matching Source property.
    /// </summary>
    private void NormalizePathSourcesForSave()
    {
        NormalizePathSourceForSave(LlamaCppExecutablePath, value => LlamaCppExecutablePathSource = value, LlamaCppExecutablePathSource);
        NormalizePathSourceForSave(LlamaCppLightModelPath, value => LlamaCppLightModelPathSource = value, LlamaCppLightModelPathSource);
        NormalizePathSourceForSave(LlamaCppDefaultModelPath, value => LlamaCppDefaultModelPathSource = value, LlamaCppDefaultModelPathSource);
        NormalizePathSourceForSave(LlamaCppPerformanceModelPath, value => LlamaCppPerformanceModelPathSource = value, LlamaCppPerformanceModelPathSource);
        NormalizePathSourceForSave(LlamaCppVisionModelPath, value => LlamaCppVisionModelPathSource = value, LlamaCppVisionModelPathSource);
        NormalizePathSourceForSave(LlamaCppMmprojPath, value => LlamaCppMmprojPathSource = value, LlamaCppMmprojPathSource);
        NormalizePathSourceForSave(LlamaCppWhisperExecutablePath, value => LlamaCppWhisperExecutablePathSource = value, LlamaCppWhisperExecutablePathSource);
        NormalizePathSourceForSave(LlamaCppWhisperModelPath, value => LlamaCppWhisperModelPathSource = value, LlamaCppWhisperModelPathSource);
    }

    /// <summary>
    /// A blank path always gets source Empty. An inherited source is kept while the path is still
    /// inside the model folder. ExplicitPath and UserSelected are never changed for a non-blank
    /// path. Any other source is worked out again from the path: with folder C:\Models, the path
    /// C:\Models\a.gguf tagged Empty becomes Inherited, and D:\a.gguf tagged Inherited becomes
    /// ExplicitPath.
    /// </summary>
    private void NormalizePathSourceForSave(string path, Action<LocalPathSource> setSource, LocalPathSource source)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            setSource(LocalPathSource.Empty);
            return;
        }

        if (source == LocalPathSource.InheritedFromStandardFolder && IsUnderFolder(path, LlamaCppModelFolder))
        {
            return;
        }

        if (source != LocalPathSource.ExplicitPath && source != LocalPathSource.UserSelected)
        {
            setSource(IsUnderFolder(path, LlamaCppModelFolder)
                ? LocalPathSource.InheritedFromStandardFolder
                : LocalPathSource.ExplicitPath);
        }
    }

    /// <summary>
    /// The folder is given exactly one trailing separator before the prefix test. This keeps
    /// C:\Models2\a.gguf from matching C:\Models, and it means the folder itself does not count as
    /// under itself. The comparison ignores case. Any exception from resolving either path makes
    /// the result false.
    /// </summary>
    private static bool IsUnderFolder(string path, string folder)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        try
        {
            var fullPath = Path.GetFullPath(path);
            var fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The "loaded manually" note appears only when automatic routing is off and the Performance
    /// tier is the one loaded. The closing sentence about context sizes is fixed text and does not
    /// read the context-size settings.
    /// </summary>
    private static string BuildRoutingPolicyText(LlamaCppSettings settings, Models.Ai.Runtime.ModelTier? loadedTier)
    {
        var recommendation = settings.AllowAutomaticPerformanceModelRouting
            ? "Automatic Performance routing: enabled."
            : "Automatic Performance routing: disabled.";
        var loadedNote = !settings.AllowAutomaticPerformanceModelRouting && loadedTier == Models.Ai.Runtime.ModelTier.Performance
            ? " Performance model is loaded manually or from previous settings."
            : string.Empty;
        return recommendation + loadedNote + " Normal tasks: 4096. Worksheet/Lesson: 8192.";
    }

    /// <summary>
    /// Resets the list to exactly two entries, "auto" first and "none" second, which drops any
    /// earlier detected or placeholder entries. The current selection is not touched here.
    /// </summary>
    private void EnsureBaseDeviceOptions()
    {
        LlamaCppDeviceOptions.Clear();
        LlamaCppDeviceOptions.Add(new LlamaCppDeviceOption("auto", "Auto recommended", "Auto", "Prefers discrete GPUs, integrated GPUs, then CPU; uses successful devices within each class"));
        LlamaCppDeviceOptions.Add(new LlamaCppDeviceOption("none", "CPU only", "CPU", "CPU only"));
    }

    /// <summary>
    /// An id that is not in the list and is not "auto" gets a placeholder entry inserted before the
    /// last entry. With the base list [auto, none], "cuda0" ends up at index 1, between them. A
    /// later call with the same id finds that placeholder, so no duplicate is added. If the id is
    /// "auto" and nothing matches, the first entry is used, or null on an empty list. A change
    /// notification is raised only when the selection actually changes.
    /// </summary>
    private void SelectDeviceOptionById(string deviceId)
    {
        var normalized = NormalizeDeviceSelection(deviceId);
        var selected = LlamaCppDeviceOptions.FirstOrDefault(item =>
            string.Equals(item.DeviceId, normalized, StringComparison.OrdinalIgnoreCase));

        if (selected is null && !string.Equals(normalized, "auto", StringComparison.OrdinalIgnoreCase))
        {
            selected = new LlamaCppDeviceOption(normalized, normalized + " - not currently detected", normalized.Equals("none", StringComparison.OrdinalIgnoreCase) ? "CPU" : normalized, "Not currently detected");
            var customInsertIndex = Math.Max(0, LlamaCppDeviceOptions.Count - 1);
            LlamaCppDeviceOptions.Insert(customInsertIndex, selected);
        }

        selected ??= LlamaCppDeviceOptions.FirstOrDefault();
        if (!Equals(_llamaCppSelectedDeviceOption, selected))
        {
            _llamaCppSelectedDeviceOption = selected;
            RaisePropertyChanged(nameof(LlamaCppSelectedDeviceOption));
        }
    }

    /// <summary>
    /// Maps blank, "auto" and the "Auto recommended" label to "auto", and maps "cpu" and "none" to
    /// "none", ignoring case; for example, " CPU " gives "none". Any other value comes back
    /// trimmed, with its case kept.
    /// </summary>
    private static string NormalizeDeviceSelection(string value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed) ||
            string.Equals(trimmed, "auto", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmed, "Auto recommended", StringComparison.OrdinalIgnoreCase))
        {
            return "auto";
        }

        if (string.Equals(trimmed, "cpu", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmed, "none", StringComparison.OrdinalIgnoreCase))
        {
            return "none";
        }

        return trimmed;
    }

    /// <summary>
    /// Any value other than "Manual", including null, falls back to "Auto". The match ignores case
    /// and surrounding spaces.
    /// </summary>
    private static string NormalizeModelSelectionMode(string value)
    {
        return string.Equals(value?.Trim(), "Manual", StringComparison.OrdinalIgnoreCase)
            ? "Manual"
            : "Auto";
    }

    /// <summary>
    /// Returns "Light" or "Performance" when the value matches, ignoring case and spaces. Anything
    /// else, including null, becomes "Default".
    /// </summary>
    private static string NormalizeManualModelTier(string value)
    {
        if (string.Equals(value?.Trim(), "Light", StringComparison.OrdinalIgnoreCase))
        {
            return "Light";
        }

        if (string.Equals(value?.Trim(), "Performance", StringComparison.OrdinalIgnoreCase))
        {
            return "Performance";
        }

        return "Default";
    }

    /// <summary>
    /// Joins the backend and device name with " / ", skipping blank parts and dropping duplicates
    /// that differ only by case. For example, "OK", "CUDA" and "cuda" give "OK (device: CUDA)". If
    /// the health text is blank, the result is "Device: ..."; if both device parts are blank, the
    /// health text is returned on its own, or an empty string if it is null.
    /// </summary>
    private static string AppendDeviceText(string healthText, string deviceBackend, string deviceName)
    {
        var device = string.Join(" / ", new[] { deviceBackend, deviceName }.Where(part => !string.IsNullOrWhiteSpace(part)).Distinct(StringComparer.OrdinalIgnoreCase));
        if (device.Length == 0)
        {
            return healthText ?? string.Empty;
        }

        return string.IsNullOrWhiteSpace(healthText) ? "Device: " + device : $"{healthText} (device: {device})";
    }
}
