/*
 * Holds the machine-local llama.cpp runtime and audio-tool settings as a mutable object with
 * public setters. Normalize is the pass that makes an instance usable. It trims and unquotes
 * paths, puts defaults back for sizes that are not positive, turns free-text choices into fixed
 * spellings, and clears the source of a blank path. The public static normalizers apply the same
 * mappings to single values without needing an instance. ApplicationDataPaths supplies the
 * fallback model and logs folders.
 */
using NorraVio.WinUI.Services;

namespace NorraVio.Models;

/// <summary>
/// Machine-local settings of the managed llama.cpp runtime and the local audio tools, stored as
/// JSON. Normalize fixes the stored values in place and returns the same instance, so a value out
/// of range reads as its default everywhere after the first normalization.
/// </summary>
public sealed class LlamaCppSettings
{
    /// <summary>
    /// This is one of the only two values AudioBackend can hold after normalization; null, empty
    /// and unrecognized names all end up here.
    /// </summary>
    public const string WhisperCliAudioBackend = "whisper.cpp CLI (recommended)";
    public const string MtmdCliAudioBackend = "Gemma 4 mtmd CLI (experimental, currently blocked)";
    /// <summary>
    /// Serves both as the initial Port and as the fallback when Normalize finds a port outside 1 to
    /// 65535.
    /// </summary>
    public const int DefaultPort = 18080;

    public bool Enabled { get; set; }
    public string RuntimeFolder { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
    /// <summary>
    /// Normalize resets each of these path sources to Empty whenever its path is blank after
    /// cleaning.
    /// </summary>
    public LocalPathSource ExecutablePathSource { get; set; }
    public string ManualTextValidationRuntimeIdentity { get; set; } = string.Empty;
    public string ManualTextValidationModelIdentity { get; set; } = string.Empty;
    public string ModelFolder { get; set; } = string.Empty;
    public string LightModelPath { get; set; } = string.Empty;
    public LocalPathSource LightModelPathSource { get; set; }
    public string DefaultModelPath { get; set; } = string.Empty;
    public LocalPathSource DefaultModelPathSource { get; set; }
    public string PerformanceModelPath { get; set; } = string.Empty;
    public LocalPathSource PerformanceModelPathSource { get; set; }
    public string VisionModelPath { get; set; } = string.Empty;
    public LocalPathSource VisionModelPathSource { get; set; }
    public string MmprojPath { get; set; } = string.Empty;
    public LocalPathSource MmprojPathSource { get; set; }
    public string DefaultImageDescriptionVisionProfileId { get; set; } = "default-vision";
    public string DefaultOcrVisionProfileId { get; set; } = "default-vision";
    /// <summary>
    /// Normalize fills a null value with Standard. The global:: prefix is needed because inside
    /// this class the bare name VisionDetailLevel means this property, not the enum.
    /// </summary>
    public VisionDetailLevel? VisionDetailLevel { get; set; } = global::NorraVio.Models.VisionDetailLevel.Standard;
    public bool VisionDetailOverrideEnabled { get; set; }
    /// <summary>
    /// Normalize never lets the maximum end below the minimum: a minimum of 800 with a maximum of
    /// 600 becomes 800 and 800.
    /// </summary>
    public int VisionImageMinTokens { get; set; } = 560;
    public int VisionImageMaxTokens { get; set; } = 560;
    public int VisionBatchSize { get; set; } = 1024;
    public int VisionUBatchSize { get; set; } = 1024;
    public bool SupportsImageUnderstanding { get; set; }
    public bool NoMmprojOffloadForVision { get; set; }
    public bool RetryVisionWithoutMmprojOffload { get; set; } = true;
    public bool AllowUnverifiedVisionProjectorPairing { get; set; }
    public bool UseReducedContextForVision { get; set; } = true;
    public int VisionContextSize { get; set; } = 4096;
    /// <summary>
    /// 10 * 1024 * 1024 is 10,485,760 bytes; Normalize restores this value for zero or negative
    /// input.
    /// </summary>
    public int VisionMaxImageBytes { get; set; } = 10 * 1024 * 1024;
    public bool SupportsAudioTranscription { get; set; }
    public string AudioBackend { get; set; } = WhisperCliAudioBackend;
    public string AudioMtmdCliExecutablePath { get; set; } = string.Empty;
    public string AudioModelPath { get; set; } = string.Empty;
    public string AudioAdapterPath { get; set; } = string.Empty;
    public string WhisperExecutablePath { get; set; } = string.Empty;
    public LocalPathSource WhisperExecutablePathSource { get; set; }
    public string WhisperModelPath { get; set; } = string.Empty;
    public LocalPathSource WhisperModelPathSource { get; set; }
    public string WhisperModelPreset { get; set; } = "Balanced";
    public bool WhisperTranslateToEnglish { get; set; }
    public int WhisperThreads { get; set; }
    public string WhisperGpuMode { get; set; } = "Auto";
    public int AudioContextSize { get; set; } = 4096;
    public int AudioMaxOutputTokens { get; set; } = 1024;
    public double AudioTemperature { get; set; } = 0.1;
    public string AudioDefaultLanguage { get; set; } = "Auto";
    public bool EnableAudioDiagnosticsLogging { get; set; }
    public bool UseStrongerAudioSyntheticProbe { get; set; }
    public bool UnloadOtherRuntimesForAudio { get; set; } = true;
    public int DefaultContextSize { get; set; } = 8192;
    public int LightContextSize { get; set; } = 8192;
    public int PerformanceContextSize { get; set; } = 8192;
    public int Port { get; set; } = DefaultPort;
    /// <summary>
    /// The default -1 is kept; Normalize raises anything lower to -1, so -5 becomes -1, while 0 and
    /// above pass through unchanged.
    /// </summary>
    public int GpuLayers { get; set; } = -1;
    public int Threads { get; set; }
    public int BatchSize { get; set; } = 2048;
    public int PhysicalBatchSize { get; set; } = 512;
    public int MaxConcurrentPredictions { get; set; } = 1;
    public string SelectedDeviceId { get; set; } = "auto";
    public string ModelSelectionMode { get; set; } = "Auto";
    public string ManualModelTier { get; set; } = "Default";
    public bool UseFlashAttention { get; set; } = true;
    public bool DisableReasoning { get; set; } = true;
    public bool AutoStartOnAppLaunch { get; set; }
    public bool WarmLoadDefaultModel { get; set; }
    public bool UseMmap { get; set; } = true;
    public bool UseMlock { get; set; }
    public string ExtraArguments { get; set; } = string.Empty;
    public string LogsFolder { get; set; } = string.Empty;
    public bool EnableRuntimeLogging { get; set; }
    public bool EnableRequestMetadataLogging { get; set; }
    public bool AllowAutomaticPerformanceModelRouting { get; set; }

    /// <summary>
    /// Normalize calls this when ModelFolder is blank.
    /// </summary>
    public static string GetDefaultModelFolder() => ApplicationDataPaths.ModelsDirectory;

    /// <summary>
    /// Mutates this instance and returns the same object, so the call can be used inline in an
    /// expression.
    /// </summary>
    public LlamaCppSettings Normalize()
    {
        // Paths are cleaned before the source reset further down, so a value made only of quotes
        // and spaces counts as blank there. Whitespace is trimmed before quotes, so '
        // "D:\models\a.gguf"  ' becomes D:\models\a.gguf.
        RuntimeFolder = Clean(RuntimeFolder);
        ExecutablePath = Clean(ExecutablePath);
        // The two identity strings are only turned from null into empty; they are never trimmed.
        ManualTextValidationRuntimeIdentity ??= string.Empty;
        ManualTextValidationModelIdentity ??= string.Empty;
        // ModelFolder is trimmed but, unlike the paths above, keeps any surrounding quotes; a
        // blank value becomes the default models folder.
        ModelFolder = string.IsNullOrWhiteSpace(ModelFolder) ? GetDefaultModelFolder() : ModelFolder.Trim();
        LightModelPath = Clean(LightModelPath);
        DefaultModelPath = Clean(DefaultModelPath);
        PerformanceModelPath = Clean(PerformanceModelPath);
        VisionModelPath = Clean(VisionModelPath);
        MmprojPath = Clean(MmprojPath);
        AudioMtmdCliExecutablePath = Clean(AudioMtmdCliExecutablePath);
        AudioModelPath = Clean(AudioModelPath);
        AudioAdapterPath = Clean(AudioAdapterPath);
        WhisperExecutablePath = Clean(WhisperExecutablePath);
        WhisperModelPath = Clean(WhisperModelPath);
        // A blank path never keeps a source, so a cleared field cannot claim to be user-owned.
        ExecutablePathSource = SourceFor(ExecutablePath, ExecutablePathSource);
        LightModelPathSource = SourceFor(LightModelPath, LightModelPathSource);
        DefaultModelPathSource = SourceFor(DefaultModelPath, DefaultModelPathSource);
        PerformanceModelPathSource = SourceFor(PerformanceModelPath, PerformanceModelPathSource);
        VisionModelPathSource = SourceFor(VisionModelPath, VisionModelPathSource);
        MmprojPathSource = SourceFor(MmprojPath, MmprojPathSource);
        WhisperExecutablePathSource = SourceFor(WhisperExecutablePath, WhisperExecutablePathSource);
        WhisperModelPathSource = SourceFor(WhisperModelPath, WhisperModelPathSource);
        DefaultImageDescriptionVisionProfileId = OrDefault(DefaultImageDescriptionVisionProfileId, "default-vision");
        DefaultOcrVisionProfileId = OrDefault(DefaultOcrVisionProfileId, "default-vision");
        // The minimum is fixed first so that the maximum can be compared against it: a minimum of
        // 0 and a maximum of 300 give 560, then max(560, 300) = 560.
        VisionImageMinTokens = Positive(VisionImageMinTokens, 560);
        VisionImageMaxTokens = Math.Max(VisionImageMinTokens, Positive(VisionImageMaxTokens, 560));
        VisionBatchSize = Positive(VisionBatchSize, 1024);
        VisionUBatchSize = Positive(VisionUBatchSize, 1024);
        VisionContextSize = Positive(VisionContextSize, 4096);
        VisionMaxImageBytes = Positive(VisionMaxImageBytes, 10 * 1024 * 1024);
        AudioBackend = NormalizeAudioBackend(AudioBackend);
        WhisperModelPreset = NormalizeWhisperModelPreset(WhisperModelPreset);
        WhisperGpuMode = NormalizeWhisperGpuMode(WhisperGpuMode);
        // Zero is kept and negatives become zero; unlike the context sizes, thread counts are not
        // replaced by a positive default.
        WhisperThreads = Math.Max(0, WhisperThreads);
        AudioContextSize = Positive(AudioContextSize, 4096);
        AudioMaxOutputTokens = Positive(AudioMaxOutputTokens, 1024);
        // NaN needs its own check because Math.Clamp returns NaN for NaN input; other values are
        // held to 0 through 2, so 3.5 becomes 2.
        AudioTemperature = double.IsNaN(AudioTemperature) ? 0.1 : Math.Clamp(AudioTemperature, 0, 2);
        AudioDefaultLanguage = OrDefault(AudioDefaultLanguage, "Auto");
        DefaultContextSize = Positive(DefaultContextSize, 8192);
        LightContextSize = Positive(LightContextSize, 8192);
        PerformanceContextSize = Positive(PerformanceContextSize, 8192);
        // Only 1 through 65535 are kept; 0, negative values and 70000 all become DefaultPort.
        Port = Port is > 0 and <= 65535 ? Port : DefaultPort;
        GpuLayers = Math.Max(-1, GpuLayers);
        Threads = Math.Max(0, Threads);
        BatchSize = Positive(BatchSize, 2048);
        PhysicalBatchSize = Positive(PhysicalBatchSize, 512);
        MaxConcurrentPredictions = Positive(MaxConcurrentPredictions, 1);
        SelectedDeviceId = OrDefault(SelectedDeviceId, "auto");
        // Only "Manual" selects manual mode, in any case and with surrounding spaces; null or any
        // other text becomes "Auto".
        ModelSelectionMode = string.Equals(ModelSelectionMode?.Trim(), "Manual", StringComparison.OrdinalIgnoreCase) ? "Manual" : "Auto";
        // Light and Performance are matched without regard to case and stored in fixed casing;
        // null or unknown tiers become "Default".
        ManualModelTier = ManualModelTier?.Trim() switch
        {
            var tier when string.Equals(tier, "Light", StringComparison.OrdinalIgnoreCase) => "Light",
            var tier when string.Equals(tier, "Performance", StringComparison.OrdinalIgnoreCase) => "Performance",
            _ => "Default"
        };
        ExtraArguments = ExtraArguments?.Trim() ?? string.Empty;
        // A blank logs folder falls back to the application's logs directory.
        LogsFolder = string.IsNullOrWhiteSpace(LogsFolder) ? ApplicationDataPaths.LogsDirectory : LogsFolder.Trim();
        VisionDetailLevel ??= global::NorraVio.Models.VisionDetailLevel.Standard;
        return this;
    }

    /// <summary>
    /// Unknown or empty names map to the recommended whisper.cpp backend; the mtmd backend is kept
    /// only when named as such.
    /// </summary>
    public static string NormalizeAudioBackend(string? value)
        => !string.IsNullOrWhiteSpace(value) &&
           (string.Equals(value.Trim(), MtmdCliAudioBackend, StringComparison.OrdinalIgnoreCase) ||
            value.Contains("mtmd", StringComparison.OrdinalIgnoreCase))
            ? MtmdCliAudioBackend
            : WhisperCliAudioBackend;

    /// <summary>
    /// Matches by prefix, so "fast", "Fast / lower accuracy" and "Faster" all become the Fast
    /// label; null and unknown text become "Balanced".
    /// </summary>
    public static string NormalizeWhisperModelPreset(string? value)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        if (trimmed.StartsWith("Fast", StringComparison.OrdinalIgnoreCase))
        {
            return "Fast / lower accuracy";
        }

        return trimmed.StartsWith("Accurate", StringComparison.OrdinalIgnoreCase) ? "Accurate / slower" : "Balanced";
    }

    /// <summary>
    /// Matches whole values only, unlike the preset normalizer: " cpu " gives "CPU", but "CPU only"
    /// gives "Auto".
    /// </summary>
    public static string NormalizeWhisperGpuMode(string? value)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        if (string.Equals(trimmed, "CPU", StringComparison.OrdinalIgnoreCase))
        {
            return "CPU";
        }

        return string.Equals(trimmed, "GPU", StringComparison.OrdinalIgnoreCase) ? "GPU" : "Auto";
    }

    /// <summary>
    /// Strips every leading and trailing quote after trimming whitespace, but leaves whitespace
    /// that sits inside the quotes, so '" x "' becomes ' x '.
    /// </summary>
    private static string Clean(string? path) => path?.Trim().Trim('"') ?? string.Empty;

    private static string OrDefault(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Zero counts as invalid along with negative values, so a stored 0 reads back as the fallback.
    /// </summary>
    private static int Positive(int value, int fallback) => value > 0 ? value : fallback;

    private static LocalPathSource SourceFor(string path, LocalPathSource source)
        => string.IsNullOrWhiteSpace(path) ? LocalPathSource.Empty : source;
}
