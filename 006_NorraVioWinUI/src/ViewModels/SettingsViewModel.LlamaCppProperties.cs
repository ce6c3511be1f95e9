/*
 * Backs the llama.cpp part of the settings view model with bindable properties for vision, audio
 * and whisper transcription, context and batch sizes, device choice, runtime status text and
 * automatic-manager text. Setters clamp or normalize the incoming value before storing it, and
 * they raise change notifications for any status string that reads the changed field. The vision
 * detail level and the four numeric vision fields are linked: picking a named level writes that
 * preset's numbers, and a later hand edit that leaves them switches the level to Custom, with
 * _isApplyingVisionPreset stopping the two from feeding each other. Device selection is kept both
 * as an id and as an option object, and a device id of "none" forces GPU layers to -1. LoadAsync
 * fixes the load order and refreshes devices and runtime status only after the main load succeeds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32;
using SoldeRen.Repository.Contracts;
using SoldeRen.Repository.Contracts.Models;
using NorraVio.Infrastructure.Entitlements;
using NorraVio.Models;
using NorraVio.Security.Entitlements;
using NorraVio.WinUI.Models.ModelCatalog;
using NorraVio.WinUI;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.ModelCatalog;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase
{
    public string LlamaCppDefaultOcrVisionProfileId
    {
        get => _llamaCppDefaultOcrVisionProfileId;
        set => SetProperty(ref _llamaCppDefaultOcrVisionProfileId, value);
    }

    public string LlamaCppVisionDetailLevel
    {
        get => _llamaCppVisionDetailLevel;
        set
        {
            // Unparseable or null text becomes "Standard", so the stored level always names a
            // defined enum value. A preset is applied only when the stored text changes and the
            // level is not Custom, so choosing Custom keeps whatever numbers are already set.
            var normalized = NormalizeVisionDetailLevelText(value);
            if (SetProperty(ref _llamaCppVisionDetailLevel, normalized) &&
                ParseVisionDetailLevel(normalized) is { } parsed &&
                parsed != VisionDetailLevel.Custom)
            {
                // The four numeric setters run under _isApplyingVisionPreset here, so writing the
                // preset does not immediately mark it Custom.
                ApplyVisionPreset(parsed);
            }
        }
    }

    public bool LlamaCppVisionDetailOverrideEnabled
    {
        get => _llamaCppVisionDetailOverrideEnabled;
        set => SetProperty(ref _llamaCppVisionDetailOverrideEnabled, value);
    }

    public int LlamaCppVisionImageMinTokens
    {
        get => _llamaCppVisionImageMinTokens;
        set
        {
            // Zero or negative input is stored as 1 (for example 0 becomes 1). The Custom check
            // runs only when the stored value actually changed, and the max-token and both batch
            // setters below follow the same pattern.
            if (SetProperty(ref _llamaCppVisionImageMinTokens, Math.Max(1, value)))
            {
                MarkVisionPresetCustomIfNeeded();
            }
        }
    }

    public int LlamaCppVisionImageMaxTokens
    {
        get => _llamaCppVisionImageMaxTokens;
        set
        {
            if (SetProperty(ref _llamaCppVisionImageMaxTokens, Math.Max(1, value)))
            {
                MarkVisionPresetCustomIfNeeded();
            }
        }
    }

    public int LlamaCppVisionBatchSize
    {
        get => _llamaCppVisionBatchSize;
        set
        {
            if (SetProperty(ref _llamaCppVisionBatchSize, Math.Max(1, value)))
            {
                MarkVisionPresetCustomIfNeeded();
            }
        }
    }

    public int LlamaCppVisionUBatchSize
    {
        get => _llamaCppVisionUBatchSize;
        set
        {
            if (SetProperty(ref _llamaCppVisionUBatchSize, Math.Max(1, value)))
            {
                MarkVisionPresetCustomIfNeeded();
            }
        }
    }

    public bool LlamaCppSupportsImageUnderstanding
    {
        get => _llamaCppSupportsImageUnderstanding;
        set
        {
            // Both image status strings are notified so bound text refreshes when this flag flips.
            if (SetProperty(ref _llamaCppSupportsImageUnderstanding, value))
            {
                RaisePropertyChanged(nameof(LlamaCppImageUnderstandingStatusText));
                RaisePropertyChanged(nameof(ImageUnderstandingStatusText));
            }
        }
    }

    public string LlamaCppImageUnderstandingStatusText
    {
        get
        {
            // Checks run in order: disabled first, then the file checks, and only then the
            // available message. The file checks hit the disk on every read.
            if (!LlamaCppSupportsImageUnderstanding)
            {
                return "Image understanding: Disabled for controlled llama.cpp.";
            }

            if (!LlamaCppImageUnderstandingAvailable)
            {
                return "Image understanding: Add an existing vision GGUF and matching mmproj file.";
            }

            return "Image understanding: Available. Vision model will be loaded before the next image task.";
        }
    }

    public string LlamaCppProjectorMatchWarningText =>
        "The multimodal projector must match the selected vision model. NorraVio cannot verify this automatically. A mismatched projector may crash llama.cpp or produce invalid output.";

    /// <summary>
    /// True only when the flag is set, both paths are non-blank, and both files exist at the moment
    /// of reading. Whether the projector matches the model is not checked here, which is why the
    /// warning text above exists.
    /// </summary>
    private bool LlamaCppImageUnderstandingAvailable =>
        LlamaCppSupportsImageUnderstanding &&
        !string.IsNullOrWhiteSpace(LlamaCppMmprojPath) &&
        !string.IsNullOrWhiteSpace(LlamaCppVisionModelPath) &&
        File.Exists(LlamaCppVisionModelPath) &&
        File.Exists(LlamaCppMmprojPath);

    public bool LlamaCppNoMmprojOffloadForVision
    {
        get => _llamaCppNoMmprojOffloadForVision;
        set => SetProperty(ref _llamaCppNoMmprojOffloadForVision, value);
    }

    public bool LlamaCppRetryVisionWithoutMmprojOffload
    {
        get => _llamaCppRetryVisionWithoutMmprojOffload;
        set => SetProperty(ref _llamaCppRetryVisionWithoutMmprojOffload, value);
    }

    public bool LlamaCppAllowUnverifiedVisionProjectorPairing
    {
        get => _llamaCppAllowUnverifiedVisionProjectorPairing;
        set => SetProperty(ref _llamaCppAllowUnverifiedVisionProjectorPairing, value);
    }

    public bool LlamaCppUseReducedContextForVision
    {
        get => _llamaCppUseReducedContextForVision;
        set => SetProperty(ref _llamaCppUseReducedContextForVision, value);
    }

    public int LlamaCppVisionContextSize
    {
        get => _llamaCppVisionContextSize;
        // The vision context has a floor of 4096, so 2048 is stored as 4096, while larger values
        // pass through.
        set => SetProperty(ref _llamaCppVisionContextSize, Math.Max(4096, value));
    }

    public int LlamaCppVisionMaxImageBytes
    {
        get => _llamaCppVisionMaxImageBytes;
        set => SetProperty(ref _llamaCppVisionMaxImageBytes, Math.Max(1, value));
    }

    public bool LlamaCppSupportsAudioTranscription
    {
        get => _llamaCppSupportsAudioTranscription;
        set
        {
            if (SetProperty(ref _llamaCppSupportsAudioTranscription, value))
            {
                RaisePropertyChanged(nameof(LlamaCppAudioTranscriptionStatusText));
            }
        }
    }

    public string LlamaCppAudioBackend
    {
        get => _llamaCppAudioBackend;
        set
        {
            // The value is first normalized by LlamaCppSettings, then passed to EnsureOption with
            // the backend options and the whisper.cpp label as the fallback argument. Status text
            // is notified only when the stored backend changes.
            if (SetProperty(
                ref _llamaCppAudioBackend,
                EnsureOption(
                    LlamaCppAudioBackendOptions,
                    LlamaCppSettings.NormalizeAudioBackend(value),
                    "whisper.cpp CLI (recommended)")))
            {
                RaisePropertyChanged(nameof(LlamaCppAudioTranscriptionStatusText));
            }
        }
    }

    public string LlamaCppAudioMtmdCliExecutablePath
    {
        get => _llamaCppAudioMtmdCliExecutablePath;
        set
        {
            // Each audio path setter notifies the transcription status, because that getter reads
            // these paths and checks the files.
            if (SetProperty(ref _llamaCppAudioMtmdCliExecutablePath, value))
            {
                RaisePropertyChanged(nameof(LlamaCppAudioTranscriptionStatusText));
            }
        }
    }

    public string LlamaCppAudioModelPath
    {
        get => _llamaCppAudioModelPath;
        set
        {
            if (SetProperty(ref _llamaCppAudioModelPath, value))
            {
                RaisePropertyChanged(nameof(LlamaCppAudioTranscriptionStatusText));
            }
        }
    }

    public string LlamaCppAudioAdapterPath
    {
        get => _llamaCppAudioAdapterPath;
        set
        {
            if (SetProperty(ref _llamaCppAudioAdapterPath, value))
            {
                RaisePropertyChanged(nameof(LlamaCppAudioTranscriptionStatusText));
            }
        }
    }

    public string LlamaCppWhisperExecutablePath
    {
        get => _llamaCppWhisperExecutablePath;
        set
        {
            if (SetProperty(ref _llamaCppWhisperExecutablePath, value))
            {
                RaisePropertyChanged(nameof(LlamaCppAudioTranscriptionStatusText));
                // A new whisper executable path changes both the status message and the
                // path-source hint.
                RaisePropertyChanged(nameof(LlamaCppWhisperExecutablePathSourceHint));
            }
        }
    }

    public LocalPathSource LlamaCppWhisperExecutablePathSource
    {
        get => _llamaCppWhisperExecutablePathSource;
        set
        {
            // Changing only the source affects the hint, not the transcription status.
            if (SetProperty(ref _llamaCppWhisperExecutablePathSource, value))
            {
                RaisePropertyChanged(nameof(LlamaCppWhisperExecutablePathSourceHint));
            }
        }
    }

    /// <summary>
    /// Recomputed on each read from the path and its source. Both the path setter and the source
    /// setter notify it.
    /// </summary>
    public string LlamaCppWhisperExecutablePathSourceHint =>
        FormatPathSourceHint(LlamaCppWhisperExecutablePath, LlamaCppWhisperExecutablePathSource);

    public string LlamaCppWhisperModelPath
    {
        get => _llamaCppWhisperModelPath;
        set
        {
            if (SetProperty(ref _llamaCppWhisperModelPath, value))
            {
                RaisePropertyChanged(nameof(LlamaCppAudioTranscriptionStatusText));
                RaisePropertyChanged(nameof(LlamaCppWhisperModelPathSourceHint));
                // Keeps the selected whisper model in step with a typed or browsed path.
                // SelectedWhisperModel's setter writes a path back only while
                // _isRefreshingWhisperModels is false.
                RefreshSelectedWhisperModelFromPath();
            }
        }
    }

    public LocalPathSource LlamaCppWhisperModelPathSource
    {
        get => _llamaCppWhisperModelPathSource;
        set
        {
            if (SetProperty(ref _llamaCppWhisperModelPathSource, value))
            {
                RaisePropertyChanged(nameof(LlamaCppWhisperModelPathSourceHint));
            }
        }
    }

    public string LlamaCppWhisperModelPathSourceHint =>
        FormatPathSourceHint(LlamaCppWhisperModelPath, LlamaCppWhisperModelPathSource);

    public InstalledModelInfo? SelectedWhisperModel
    {
        get => _selectedWhisperModel;
        set
        {
            if (SetProperty(ref _selectedWhisperModel, value))
            {
                // The path is copied only for the InstalledReady, Invalid and IncompleteDownload
                // states. Any other state, a null selection, or a change made while whisper models
                // are being refreshed leaves LlamaCppWhisperModelPath as it was.
                if (!_isRefreshingWhisperModels &&
                    value is not null &&
                    value.InstallState is ModelInstallState.InstalledReady or ModelInstallState.Invalid or ModelInstallState.IncompleteDownload)
                {
                    LlamaCppWhisperModelPath = value.FilePath;
                }

                // Runs on every selection change, including a change to null.
                UpdateWhisperModelInstallStateText();
            }
        }
    }

    public string WhisperModelInstallStateText
    {
        get => _whisperModelInstallStateText;
        set => SetProperty(ref _whisperModelInstallStateText, value);
    }

    /// <summary>
    /// Computed from LlamaCppModelFolder through the catalog service on each read. Nothing in this
    /// setter list raises a notification for it.
    /// </summary>
    public string WhisperModelFolderPath => _modelCatalogService.GetManagedSpeechWhisperFolder(LlamaCppModelFolder);

    public string LlamaCppWhisperModelPreset
    {
        get => _llamaCppWhisperModelPreset;
        set => SetProperty(
            ref _llamaCppWhisperModelPreset,
            EnsureOption(LlamaCppWhisperModelPresetOptions, LlamaCppSettings.NormalizeWhisperModelPreset(value), "Balanced"));
    }

    public bool LlamaCppWhisperTranslateToEnglish
    {
        get => _llamaCppWhisperTranslateToEnglish;
        set => SetProperty(ref _llamaCppWhisperTranslateToEnglish, value);
    }

    public int LlamaCppWhisperThreads
    {
        get => _llamaCppWhisperThreads;
        // Negative thread counts are stored as 0, and 0 itself is accepted.
        set => SetProperty(ref _llamaCppWhisperThreads, Math.Max(0, value));
    }

    public string LlamaCppWhisperGpuMode
    {
        get => _llamaCppWhisperGpuMode;
        set => SetProperty(
            ref _llamaCppWhisperGpuMode,
            EnsureOption(LlamaCppWhisperGpuModeOptions, LlamaCppSettings.NormalizeWhisperGpuMode(value), "Auto"));
    }

    public int LlamaCppAudioContextSize
    {
        get => _llamaCppAudioContextSize;
        set => SetProperty(ref _llamaCppAudioContextSize, Math.Max(4096, value));
    }

    public int LlamaCppAudioMaxOutputTokens
    {
        get => _llamaCppAudioMaxOutputTokens;
        set => SetProperty(ref _llamaCppAudioMaxOutputTokens, Math.Max(1, value));
    }

    public double LlamaCppAudioTemperature
    {
        get => _llamaCppAudioTemperature;
        // NaN becomes 0.1, then the value is clamped to the range 0.0 to 2.0. For example, 3.5 is
        // stored as 2.0, -1 is stored as 0.0, and positive infinity is stored as 2.0.
        set => SetProperty(ref _llamaCppAudioTemperature, Math.Clamp(double.IsNaN(value) ? 0.1 : value, 0.0, 2.0));
    }

    public string LlamaCppAudioDefaultLanguage
    {
        get => _llamaCppAudioDefaultLanguage;
        // Unlike the other option setters, the language is not normalized first. It goes straight
        // to EnsureOption with "Auto" as the fallback argument.
        set => SetProperty(ref _llamaCppAudioDefaultLanguage, EnsureOption(LlamaCppAudioLanguageOptions, value, "Auto"));
    }

    public bool LlamaCppEnableAudioDiagnosticsLogging
    {
        get => _llamaCppEnableAudioDiagnosticsLogging;
        set => SetProperty(ref _llamaCppEnableAudioDiagnosticsLogging, value);
    }

    public bool LlamaCppUseStrongerAudioSyntheticProbe
    {
        get => _llamaCppUseStrongerAudioSyntheticProbe;
        set => SetProperty(ref _llamaCppUseStrongerAudioSyntheticProbe, value);
    }

    public bool LlamaCppUnloadOtherRuntimesForAudio
    {
        get => _llamaCppUnloadOtherRuntimesForAudio;
        set => SetProperty(ref _llamaCppUnloadOtherRuntimesForAudio, value);
    }

    public string LlamaCppAudioTranscriptionStatusText
    {
        get
        {
            // The branches are ordered, so the first matching message wins. The "Auto" backend
            // uses whisper.cpp only when both whisper files exist; otherwise it falls through to
            // the Gemma model checks. Example: Auto, an empty whisper path, an existing audio
            // model and a blank adapter reach the final Server API message.
            if (!LlamaCppSupportsAudioTranscription)
            {
                return "Audio transcription: Disabled for controlled llama.cpp.";
            }

            if (string.Equals(LlamaCppAudioBackend, "whisper.cpp CLI (recommended)", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(LlamaCppAudioBackend, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(LlamaCppWhisperExecutablePath) &&
                    File.Exists(LlamaCppWhisperExecutablePath) &&
                    !string.IsNullOrWhiteSpace(LlamaCppWhisperModelPath) &&
                    File.Exists(LlamaCppWhisperModelPath))
                {
                    // When both whisper files exist, the message comes from the probe service on
                    // every read, not from these fields.
                    var whisperStatus = _audioRuntimeProbeService.GetSpeechStatusForCurrentConfiguration();
                    return whisperStatus.Message;
                }
            }

            // For the whisper.cpp backend, missing whisper files stop here with a configuration
            // hint instead of reaching the Gemma checks.
            if (string.Equals(LlamaCppAudioBackend, "whisper.cpp CLI (recommended)", StringComparison.OrdinalIgnoreCase))
            {
                return "Audio transcription: whisper.cpp is not configured. Select a whisper executable and model file, then run Test audio runtime.";
            }

            // The audio model check runs before the backend-specific messages. So "Faster Whisper"
            // with no audio model file shows the Gemma model message, not the Faster Whisper one.
            if (string.IsNullOrWhiteSpace(LlamaCppAudioModelPath) || !File.Exists(LlamaCppAudioModelPath))
            {
                return "Audio transcription: Add an existing experimental Gemma audio GGUF only if you are testing quarantined backends.";
            }

            // A blank adapter path is allowed. Only a non-blank path that points to a missing file
            // is reported.
            if (!string.IsNullOrWhiteSpace(LlamaCppAudioAdapterPath) && !File.Exists(LlamaCppAudioAdapterPath))
            {
                return "Audio transcription: Adapter/projector path is configured but missing.";
            }

            if (string.Equals(LlamaCppAudioBackend, "Faster Whisper (future, disabled)", StringComparison.OrdinalIgnoreCase))
            {
                return "Audio transcription: Faster Whisper is reserved for a future local ASR backend.";
            }

            if (string.Equals(LlamaCppAudioBackend, "Gemma 4 mtmd CLI (experimental, currently blocked)", StringComparison.OrdinalIgnoreCase))
            {
                return "Audio transcription: Gemma 4 mtmd CLI is experimental and currently blocked. Use whisper.cpp for local transcription.";
            }

            return "Audio transcription: Server API path is experimental and currently blocked. Use whisper.cpp for local transcription.";
        }
    }

    public int LlamaCppDefaultContextSize
    {
        get => _llamaCppDefaultContextSize;
        // The general context sizes only have a floor of 1, unlike the vision and audio contexts,
        // whose floor is 4096.
        set => SetProperty(ref _llamaCppDefaultContextSize, Math.Max(1, value));
    }

    public int LlamaCppLightContextSize
    {
        get => _llamaCppLightContextSize;
        set => SetProperty(ref _llamaCppLightContextSize, Math.Max(1, value));
    }

    public int LlamaCppPerformanceContextSize
    {
        get => _llamaCppPerformanceContextSize;
        set => SetProperty(ref _llamaCppPerformanceContextSize, Math.Max(1, value));
    }

    public int LlamaCppPort
    {
        get => _llamaCppPort;
        set => SetProperty(ref _llamaCppPort, value);
    }

    public int LlamaCppGpuLayers
    {
        get => _llamaCppGpuLayers;
        // While the device is CPU-only, any value is stored as -1. For example, setting 20 with
        // device "none" stores -1.
        set => SetProperty(ref _llamaCppGpuLayers, IsLlamaCppCpuOnly ? -1 : value);
    }

    public int LlamaCppThreads
    {
        get => _llamaCppThreads;
        set => SetProperty(ref _llamaCppThreads, Math.Max(0, value));
    }

    public int LlamaCppBatchSize
    {
        get => _llamaCppBatchSize;
        set => SetProperty(ref _llamaCppBatchSize, Math.Max(1, value));
    }

    public int LlamaCppPhysicalBatchSize
    {
        get => _llamaCppPhysicalBatchSize;
        set => SetProperty(ref _llamaCppPhysicalBatchSize, Math.Max(1, value));
    }

    public int LlamaCppMaxConcurrentPredictions
    {
        get => _llamaCppMaxConcurrentPredictions;
        set => SetProperty(ref _llamaCppMaxConcurrentPredictions, Math.Max(1, value));
    }

    public string LlamaCppSelectedDeviceId
    {
        get => _llamaCppSelectedDeviceId;
        set
        {
            // NormalizeDeviceSelection runs first, so the stored id and the CPU-only check both
            // see the normalized form.
            var normalized = NormalizeDeviceSelection(value);
            if (SetProperty(ref _llamaCppSelectedDeviceId, normalized))
            {
                // Keeps the option object in step with the id. The option setter writes only the
                // id field, not this property, so it does not come back into this setter.
                SelectDeviceOptionById(normalized);

                // The field is written directly and notified by hand, so the GPU-layer setter is
                // skipped. Switching back from "none" to a GPU device does not restore the earlier
                // layer count, so it stays -1 until it is set again.
                if (IsLlamaCppCpuOnly && _llamaCppGpuLayers != -1)
                {
                    _llamaCppGpuLayers = -1;
                    RaisePropertyChanged(nameof(LlamaCppGpuLayers));
                }

                // Both derived flags are raised on every id change, because either direction can
                // flip them.
                RaisePropertyChanged(nameof(IsLlamaCppCpuOnly));
                RaisePropertyChanged(nameof(IsLlamaCppGpuLayersEnabled));
            }
        }
    }

    public LlamaCppDeviceOption? LlamaCppSelectedDeviceOption
    {
        get => _llamaCppSelectedDeviceOption;
        set
        {
            if (SetProperty(ref _llamaCppSelectedDeviceOption, value))
            {
                // A null option goes through NormalizeDeviceSelection just like a null id. The
                // field, not the property, is written here so the id setter's
                // SelectDeviceOptionById call does not run again.
                _llamaCppSelectedDeviceId = NormalizeDeviceSelection(value?.DeviceId);
                RaisePropertyChanged(nameof(LlamaCppSelectedDeviceId));

                // This is the same forcing of GPU layers to -1 as in the id setter, so both ways
                // of selecting a device leave the same state.
                if (IsLlamaCppCpuOnly && _llamaCppGpuLayers != -1)
                {
                    _llamaCppGpuLayers = -1;
                    RaisePropertyChanged(nameof(LlamaCppGpuLayers));
                }

                RaisePropertyChanged(nameof(IsLlamaCppCpuOnly));
                RaisePropertyChanged(nameof(IsLlamaCppGpuLayersEnabled));
            }
        }
    }

    public string LlamaCppDetectedDevicesText
    {
        get => _llamaCppDetectedDevicesText;
        set => SetProperty(ref _llamaCppDetectedDevicesText, value);
    }

    public string LlamaCppModelSelectionMode
    {
        get => _llamaCppModelSelectionMode;
        set
        {
            // The manual tier flag depends on this mode, so it is raised only when the normalized
            // mode changes.
            if (SetProperty(ref _llamaCppModelSelectionMode, NormalizeModelSelectionMode(value)))
            {
                RaisePropertyChanged(nameof(IsLlamaCppManualModelTierEnabled));
            }
        }
    }

    public string LlamaCppManualModelTier
    {
        get => _llamaCppManualModelTier;
        set => SetProperty(ref _llamaCppManualModelTier, NormalizeManualModelTier(value));
    }

    /// <summary>
    /// CPU-only means exactly the id "none", compared case-insensitively. GPU layers are enabled as
    /// its opposite.
    /// </summary>
    public bool IsLlamaCppCpuOnly => string.Equals(LlamaCppSelectedDeviceId, "none", StringComparison.OrdinalIgnoreCase);

    public bool IsLlamaCppGpuLayersEnabled => !IsLlamaCppCpuOnly;

    /// <summary>
    /// Manual tier editing is enabled only when the mode is "Manual", in any letter case.
    /// </summary>
    public bool IsLlamaCppManualModelTierEnabled =>
        string.Equals(LlamaCppModelSelectionMode, "Manual", StringComparison.OrdinalIgnoreCase);

    public bool LlamaCppUseFlashAttention
    {
        get => _llamaCppUseFlashAttention;
        set => SetProperty(ref _llamaCppUseFlashAttention, value);
    }

    public bool LlamaCppDisableReasoning
    {
        get => _llamaCppDisableReasoning;
        set => SetProperty(ref _llamaCppDisableReasoning, value);
    }

    public bool LlamaCppAutoStartOnAppLaunch
    {
        get => _llamaCppAutoStartOnAppLaunch;
        set => SetProperty(ref _llamaCppAutoStartOnAppLaunch, value);
    }

    public bool LlamaCppWarmLoadDefaultModel
    {
        get => _llamaCppWarmLoadDefaultModel;
        set => SetProperty(ref _llamaCppWarmLoadDefaultModel, value);
    }

    public bool LlamaCppUseMmap
    {
        get => _llamaCppUseMmap;
        set => SetProperty(ref _llamaCppUseMmap, value);
    }

    public bool LlamaCppUseMlock
    {
        get => _llamaCppUseMlock;
        set => SetProperty(ref _llamaCppUseMlock, value);
    }

    public string LlamaCppExtraArguments
    {
        get => _llamaCppExtraArguments;
        set => SetProperty(ref _llamaCppExtraArguments, value);
    }

    public bool LlamaCppEnableRuntimeLogging
    {
        get => _llamaCppEnableRuntimeLogging;
        set => SetProperty(ref _llamaCppEnableRuntimeLogging, value);
    }

    public bool LlamaCppEnableRequestMetadataLogging
    {
        get => _llamaCppEnableRequestMetadataLogging;
        set => SetProperty(ref _llamaCppEnableRequestMetadataLogging, value);
    }

    public bool LlamaCppAllowAutomaticPerformanceModelRouting
    {
        get => _llamaCppAllowAutomaticPerformanceModelRouting;
        set => SetProperty(ref _llamaCppAllowAutomaticPerformanceModelRouting, value);
    }

    public bool IsBusy
    {
        // LoadAsync sets this flag during the main load and clears it in its finally block.
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    public string LlamaCppRuntimeStatusText
    {
        get => _llamaCppRuntimeStatusText;
        set => SetProperty(ref _llamaCppRuntimeStatusText, value);
    }

    public string LlamaCppRuntimeModelTierText
    {
        get => _llamaCppRuntimeModelTierText;
        set => SetProperty(ref _llamaCppRuntimeModelTierText, value);
    }

    public string LlamaCppRuntimeModelFileName
    {
        get => _llamaCppRuntimeModelFileName;
        set => SetProperty(ref _llamaCppRuntimeModelFileName, value);
    }

    public string LlamaCppRuntimeContextSizeText
    {
        get => _llamaCppRuntimeContextSizeText;
        set => SetProperty(ref _llamaCppRuntimeContextSizeText, value);
    }

    public string LlamaCppRuntimePortText
    {
        get => _llamaCppRuntimePortText;
        set => SetProperty(ref _llamaCppRuntimePortText, value);
    }

    public string LlamaCppRuntimeProcessIdText
    {
        get => _llamaCppRuntimeProcessIdText;
        set => SetProperty(ref _llamaCppRuntimeProcessIdText, value);
    }

    public string LlamaCppRuntimeHealthText
    {
        get => _llamaCppRuntimeHealthText;
        set => SetProperty(ref _llamaCppRuntimeHealthText, value);
    }

    public string LlamaCppRuntimeLastErrorText
    {
        get => _llamaCppRuntimeLastErrorText;
        set => SetProperty(ref _llamaCppRuntimeLastErrorText, value);
    }

    public string LlamaCppRoutingPolicyText
    {
        get => _llamaCppRoutingPolicyText;
        set => SetProperty(ref _llamaCppRoutingPolicyText, value);
    }

    public string AutoManagerSystemText
    {
        get => _autoManagerSystemText;
        // The automatic-manager strings have private setters, so only this class writes them.
        private set => SetProperty(ref _autoManagerSystemText, value);
    }

    public string AutoManagerRuntimeText
    {
        get => _autoManagerRuntimeText;
        private set => SetProperty(ref _autoManagerRuntimeText, value);
    }

    public string AutoManagerModelsText
    {
        get => _autoManagerModelsText;
        private set => SetProperty(ref _autoManagerModelsText, value);
    }

    public string AutoManagerCatalogText
    {
        get => _autoManagerCatalogText;
        private set => SetProperty(ref _autoManagerCatalogText, value);
    }

    public string AutoManagerIntegrityText
    {
        get => _autoManagerIntegrityText;
        private set => SetProperty(ref _autoManagerIntegrityText, value);
    }

    /// <summary>
    /// Loads every section of the settings page. A failure anywhere in the try block leaves a
    /// status message and returns before the device and runtime refreshes.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        // The flag is cleared first and set only after preferences and whisper models are in
        // place, so any check of it during ApplyPreferences or the whisper refresh sees false.
        _preferencesLoaded = false;
        try
        {
            // Option lists are loaded before preferences are applied, so setters that check values
            // against an option list have the lists to check against.
            LoadDynamicOptions();
            ApplyPreferences(GetTeachingPreferencesWithMachineAiConfiguration());
            await RefreshInstalledWhisperModelsAsync();
            _preferencesLoaded = true;
            await RefreshAiPipelineCardsAsync();
            await ApplyStandardFolderInheritedPathsAsync();
            await RefreshLocalModelScanAsync(LocalModelScanReason.SettingsOpened);
            await RefreshAutomaticManagerAsync();
            await TryWriteSupportConfigurationSnapshotAsync();
            var defaultProfile = _teachingDataProfiles.GetDefaultProfile();
            // The default profile's database path wins, and the repository path is used when there
            // is no profile.
            DatabasePath = defaultProfile?.DatabasePath ?? _preferencesRepository.GetDatabasePath();
            // Path.GetDirectoryName returns null for a root or null path, and then the full path
            // itself is shown as the location.
            DatabaseLocation = Path.GetDirectoryName(DatabasePath) ?? DatabasePath;
            // With no default profile the scope reads "Only me"; otherwise the profile's storage
            // scope is turned into its friendly name.
            DatabaseStorageScope = defaultProfile is null
                ? "Only me"
                : TeachingDatabaseLocationPolicy.GetFriendlyScope(defaultProfile.StorageScope);
            RefreshBackupSettings();
            StatusText = "Settings loaded.";
        }
        catch (Exception)
        {
            StatusText = "Settings could not be loaded. Existing runtime settings were left unchanged.";
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // These run after IsBusy is cleared and outside the try, so their exceptions reach the
        // caller. On success the pipeline cards are refreshed a second time, after device and
        // runtime status are known.
        await RefreshLlamaCppDevicesAsync();
        await RefreshLlamaCppRuntimeStatusAsync();
        await RefreshAiPipelineCardsAsync();
    }

    /// <summary>
    /// Set only inside ApplyVisionPreset, and it makes MarkVisionPresetCustomIfNeeded return early
    /// while a preset is being written.
    /// </summary>
    private bool _isApplyingVisionPreset;

    /// <summary>
    /// Null or unknown text becomes "Standard". Otherwise the enum's own name is returned, so
    /// "custom" is stored as "Custom".
    /// </summary>
    private static string NormalizeVisionDetailLevelText(string? value)
        => (ParseVisionDetailLevel(value) ?? VisionDetailLevel.Standard).ToString();

    /// <summary>
    /// Text is trimmed and parsed ignoring case. Enum.IsDefined rejects numeric strings that parse
    /// but match no member, such as "42", which gives null.
    /// </summary>
    private static VisionDetailLevel? ParseVisionDetailLevel(string? value)
        => Enum.TryParse<VisionDetailLevel>(value?.Trim(), ignoreCase: true, out var level) && Enum.IsDefined(level)
            ? level
            : null;

    private void ApplyVisionPreset(VisionDetailLevel level)
    {
        var preset = VisionRuntimeOptions.ForPreset(level);
        // The flag is set before any write and cleared in finally, so an exception cannot leave it
        // stuck on. Without it, the first assignment would see the other three fields still
        // holding the old numbers and switch the level to Custom partway through.
        _isApplyingVisionPreset = true;
        try
        {
            // Each setter still clamps to at least 1, so a preset value below 1 would be stored as
            // 1.
            LlamaCppVisionImageMinTokens = preset.ImageMinTokens;
            LlamaCppVisionImageMaxTokens = preset.ImageMaxTokens;
            LlamaCppVisionBatchSize = preset.BatchSize;
            LlamaCppVisionUBatchSize = preset.UBatchSize;
        }
        finally
        {
            _isApplyingVisionPreset = false;
        }
    }

    /// <summary>
    /// A hand edit that leaves the numbers of the shown preset turns the detail level into Custom.
    /// </summary>
    private void MarkVisionPresetCustomIfNeeded()
    {
        // Returns with no change while a preset is being applied, when the level text does not
        // parse, or when it is already Custom.
        if (_isApplyingVisionPreset || ParseVisionDetailLevel(LlamaCppVisionDetailLevel) is not { } level || level == VisionDetailLevel.Custom)
        {
            return;
        }

        var preset = VisionRuntimeOptions.ForPreset(level);
        // If any of the four numbers differs from the preset, the level switches. For example,
        // with a named level showing its preset numbers, editing max tokens to another value makes
        // it Custom, and editing it back later does not restore the name, because Custom returns
        // early above.
        if (preset.ImageMinTokens != LlamaCppVisionImageMinTokens
            || preset.ImageMaxTokens != LlamaCppVisionImageMaxTokens
            || preset.BatchSize != LlamaCppVisionBatchSize
            || preset.UBatchSize != LlamaCppVisionUBatchSize)
        {
            // This goes through the property setter, which normalizes the text to "Custom" and
            // skips ApplyVisionPreset for Custom, so the edited numbers are kept.
            LlamaCppVisionDetailLevel = nameof(VisionDetailLevel.Custom);
        }
    }
}
