/*
 * Holds the machine-level AI settings and keeps them consistent. Normalize repairs the instance in
 * place and returns it, so the other methods chain it after building or before reading.
 * FromRuntimeProjection builds an instance from an AppPreferences, and ApplyTo and
 * CreateRuntimeProjection copy a subset of fields back. The nested settings objects are copied
 * through a JSON round-trip rather than shared. HasCompletedSetup checks the saved setup evidence
 * against the current values and the file system, and ManualTextConfiguration snapshots the
 * text-endpoint part of a configuration.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorraVio.Models;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Models.Ai.Runtime;

/// <summary>
/// Machine-level AI configuration.
/// Owns normalization (defaults/fallbacks) and cloning, and can be serialized
/// independently of portable data.
/// </summary>
public sealed class MachineAiConfiguration
{
    /// <summary>
    /// Normalize raises a lower stored version to this value but keeps a higher one: a stored 3
    /// becomes 4, a stored 5 stays 5.
    /// </summary>
    public const int CurrentConfigurationVersion = 4;

    public int ConfigurationVersion { get; set; } = CurrentConfigurationVersion;
    public string SelectedProvider { get; set; } = "LocalHttpApi";
    public string AiProvider { get; set; } = "LM Studio";
    public string LocalHttpBaseUrl { get; set; } = "http://127.0.0.1:1234/v1";
    public string LocalHttpModelName { get; set; } = string.Empty;
    /// <summary>
    /// HasCompletedSetup compares this with the base URL, with trailing slashes removed, plus a
    /// newline plus the model name. Normalize never changes it, and it is not projected to
    /// AppPreferences.
    /// </summary>
    public string TextEndpointVerificationIdentity { get; set; } = string.Empty;
    public double Temperature { get; set; } = 0.7;
    public int MaterialMaxTokens { get; set; } = 4096;
    public int WorksheetMaxTokens { get; set; } = 4096;
    public int LessonMaxTokens { get; set; } = 4096;
    public int RequestTimeoutSeconds { get; set; } = 120;
    public bool AllowOnlyLocalEndpoints { get; set; } = true;
    public bool LocalHttpSupportsImageUnderstanding { get; set; }
    public int LocalHttpContextWindow { get; set; } = 8192;
    /// <summary>
    /// Normalize allows -1 as the lowest value, and anything below it becomes -1.
    /// </summary>
    public int LocalHttpGpuOffloadLayers { get; set; } = -1;
    public double LocalHttpTopP { get; set; } = 0.95;
    public double LocalHttpRepeatPenalty { get; set; }
    public int LocalHttpSeed { get; set; } = -1;
    public LlamaCppSettings LlamaCppSettings { get; set; } = new();
    public AiPipelinePreferences AiPipelinePreferences { get; set; } = new();
    public MachineAiRuntimeConfiguration Runtime { get; set; } = new();
    public List<MachineAiModelInstallation> ModelInstallations { get; set; } = [];
    public List<MachineAiCapabilityBinding> CapabilityBindings { get; set; } = [];
    public Dictionary<string, AiCapabilityManagementMode> CapabilityManagementModes { get; set; } = [];
    public List<MachineAiExecutionProfileBinding> ExecutionProfileBindings { get; set; } = [];
    public ManualTextConfiguration? SavedManualTextConfiguration { get; set; }
    /// <summary>
    /// The property starts as "BuiltInDefault", but Normalize replaces a blank value with
    /// "MachineStore", not with this default.
    /// </summary>
    public string Source { get; set; } = "BuiltInDefault";
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? SetupCompletedAtUtc { get; set; }
    public DateTimeOffset? LastCatalogCheckAtUtc { get; set; }
    public string CatalogSource { get; set; } = "NeverChecked";
    public string CatalogManifestId { get; set; } = "";

    /// <summary>
    /// Changes this instance rather than a copy. Examples: a NaN Temperature becomes 0.7, 3.5
    /// becomes 2, and a MaterialMaxTokens of 0 becomes 4096.
    /// </summary>
    public MachineAiConfiguration Normalize()
    {
        ConfigurationVersion = Math.Max(CurrentConfigurationVersion, ConfigurationVersion);
        // Only exact, case-sensitive matches of the four listed modes are kept, and anything else,
        // including null, becomes "LocalHttpApi".
        SelectedProvider = NormalizeMode(SelectedProvider);
        AiProvider = string.IsNullOrWhiteSpace(AiProvider) ? "LM Studio" : AiProvider.Trim();
        LocalHttpBaseUrl = string.IsNullOrWhiteSpace(LocalHttpBaseUrl) ? "http://127.0.0.1:1234/v1" : LocalHttpBaseUrl.Trim();
        LocalHttpModelName = LocalHttpModelName?.Trim() ?? string.Empty;
        Temperature = Clamp(Temperature, 0d, 2d, 0.7d);
        MaterialMaxTokens = PositiveOrDefault(MaterialMaxTokens, 4096);
        WorksheetMaxTokens = PositiveOrDefault(WorksheetMaxTokens, 4096);
        LessonMaxTokens = PositiveOrDefault(LessonMaxTokens, 4096);
        RequestTimeoutSeconds = PositiveOrDefault(RequestTimeoutSeconds, 120);
        LocalHttpContextWindow = PositiveOrDefault(LocalHttpContextWindow, 8192);
        LocalHttpGpuOffloadLayers = Math.Max(-1, LocalHttpGpuOffloadLayers);
        LocalHttpTopP = Clamp(LocalHttpTopP, 0d, 1d, 0.95d);
        LocalHttpRepeatPenalty = Clamp(LocalHttpRepeatPenalty, 0d, 2d, 0d);
        LocalHttpSeed = Math.Max(-1, LocalHttpSeed);
        // The order matters: Runtime.Normalize receives the LlamaCppSettings that was already
        // normalized here and writes its executable path and folder back into it.
        LlamaCppSettings = (LlamaCppSettings ?? new LlamaCppSettings()).Normalize();
        AiPipelinePreferences = (AiPipelinePreferences ?? new AiPipelinePreferences()).Normalize();
        Runtime = (Runtime ?? new MachineAiRuntimeConfiguration()).Normalize(LlamaCppSettings);
        // These lists may be null after deserialization, so they are replaced with empty
        // collections. Their entries are not checked.
        ModelInstallations ??= [];
        CapabilityBindings ??= [];
        CapabilityManagementModes ??= [];
        ExecutionProfileBindings ??= [];
        Source = string.IsNullOrWhiteSpace(Source) ? "MachineStore" : Source.Trim();
        CatalogSource = string.IsNullOrWhiteSpace(CatalogSource) ? "NeverChecked" : CatalogSource.Trim();
        CatalogManifestId = CatalogManifestId?.Trim() ?? string.Empty;
        return this;
    }

    /// <summary>
    /// Reads the current values without normalizing them. It needs SetupCompletedAtUtc, then any
    /// one of three routes. The checks touch the file system on each call.
    /// </summary>
    public bool HasCompletedSetup()
    {
        if (SetupCompletedAtUtc is null)
            return false;

        if (SelectedProvider == "LocalHttpApi"
            && !string.IsNullOrWhiteSpace(LocalHttpModelName)
            && TextEndpointVerificationIdentity == LocalHttpBaseUrl.TrimEnd('/') + "\n" + LocalHttpModelName)
        {
            return true;
        }

        if (SelectedProvider == "ControlledLlamaCppServer"
            && Runtime.State == MachineAiComponentState.Ready
            && TextAiSetupService.HasCurrentEvidence(LlamaCppSettings))
        {
            return true;
        }

        // This route is open to any provider when no manual validation identity is recorded, but
        // the runtime executable must exist on disk.
        if (string.IsNullOrEmpty(LlamaCppSettings.ManualTextValidationRuntimeIdentity)
            && Runtime.State == MachineAiComponentState.Ready
            && !string.IsNullOrWhiteSpace(Runtime.EffectiveRuntimePath)
            && File.Exists(Runtime.EffectiveRuntimePath))
        {
            // An empty installation list gives false. One model that is ready, exists on disk and
            // has a hash is enough.
            return ModelInstallations.Any(model =>
                model.State == MachineAiComponentState.Ready
                && !string.IsNullOrWhiteSpace(model.LocalPath)
                && File.Exists(model.LocalPath)
                && !string.IsNullOrWhiteSpace(model.Sha256));
        }

        return false;
    }

    /// <summary>
    /// Fields that AppPreferences does not carry keep their constructor defaults, such as Runtime,
    /// the installations, the bindings and the timestamps. The nested settings are cloned, so the
    /// result shares no objects with preferences.
    /// </summary>
    public static MachineAiConfiguration FromRuntimeProjection(AppPreferences preferences, string source = "MachineStoreProjection")
    {
        ArgumentNullException.ThrowIfNull(preferences);
        return new MachineAiConfiguration
        {
            SelectedProvider = preferences.AiProcessingMode,
            AiProvider = preferences.AiProvider,
            LocalHttpBaseUrl = preferences.AiBaseUrl,
            LocalHttpModelName = preferences.AiModelName,
            Temperature = preferences.AiTemperature,
            MaterialMaxTokens = preferences.AiMaxTokensMaterial,
            WorksheetMaxTokens = preferences.AiMaxTokensWorksheet,
            LessonMaxTokens = preferences.AiMaxTokensLesson,
            RequestTimeoutSeconds = preferences.AiRequestTimeoutSeconds,
            AllowOnlyLocalEndpoints = preferences.AllowOnlyEldeNorEndpoints,
            LocalHttpSupportsImageUnderstanding = preferences.LocalHttpApiSupportsImageUnderstanding,
            LocalHttpContextWindow = preferences.LocalHttpContextWindow,
            LocalHttpGpuOffloadLayers = preferences.LocalHttpGpuOffloadLayers,
            LocalHttpTopP = preferences.LocalHttpTopP,
            LocalHttpRepeatPenalty = preferences.LocalHttpRepeatPenalty,
            LocalHttpSeed = preferences.LocalHttpSeed,
            LlamaCppSettings = CloneLlamaSettings(preferences.LlamaCppSettings),
            AiPipelinePreferences = ClonePipelinePreferences(preferences.AiPipelinePreferences),
            Source = source
        }.Normalize();
    }

    /// <summary>
    /// Normalizes this instance first, which changes it. It then copies only the fields that are
    /// mapped below. The verification identity, Runtime, the installations, the bindings and the
    /// catalog data are not carried over.
    /// </summary>
    public void ApplyTo(AppPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        var normalized = Normalize();
        preferences.AiProcessingMode = normalized.SelectedProvider;
        preferences.AiProvider = normalized.AiProvider;
        preferences.AiBaseUrl = normalized.LocalHttpBaseUrl;
        preferences.AiModelName = normalized.LocalHttpModelName;
        preferences.AiTemperature = normalized.Temperature;
        preferences.AiMaxTokensMaterial = normalized.MaterialMaxTokens;
        preferences.AiMaxTokensWorksheet = normalized.WorksheetMaxTokens;
        preferences.AiMaxTokensLesson = normalized.LessonMaxTokens;
        preferences.AiRequestTimeoutSeconds = normalized.RequestTimeoutSeconds;
        preferences.AllowOnlyEldeNorEndpoints = normalized.AllowOnlyLocalEndpoints;
        preferences.LocalHttpApiSupportsImageUnderstanding = normalized.LocalHttpSupportsImageUnderstanding;
        preferences.LocalHttpContextWindow = normalized.LocalHttpContextWindow;
        preferences.LocalHttpGpuOffloadLayers = normalized.LocalHttpGpuOffloadLayers;
        preferences.LocalHttpTopP = normalized.LocalHttpTopP;
        preferences.LocalHttpRepeatPenalty = normalized.LocalHttpRepeatPenalty;
        preferences.LocalHttpSeed = normalized.LocalHttpSeed;
        preferences.LlamaCppSettings = CloneLlamaSettings(normalized.LlamaCppSettings);
        preferences.AiPipelinePreferences = ClonePipelinePreferences(normalized.AiPipelinePreferences);
    }

    /// <summary>
    /// Every field that ApplyTo does not set keeps the value from AppPreferences' own constructor.
    /// </summary>
    public AppPreferences CreateRuntimeProjection()
    {
        var preferences = new AppPreferences();
        ApplyTo(preferences);
        return preferences;
    }

    /// <summary>
    /// Normalizes the input before it is serialized, so the caller's object is changed too. Only
    /// the properties that System.Text.Json serializes survive. A null input or a null result gives
    /// fresh default settings.
    /// </summary>
    public static LlamaCppSettings CloneLlamaSettings(LlamaCppSettings settings)
        => JsonSerializer.Deserialize<LlamaCppSettings>(JsonSerializer.Serialize((settings ?? new LlamaCppSettings()).Normalize())) is LlamaCppSettings clone
            ? clone.Normalize()
            : new LlamaCppSettings();

    public static AiPipelinePreferences ClonePipelinePreferences(AiPipelinePreferences preferences)
        => JsonSerializer.Deserialize<AiPipelinePreferences>(JsonSerializer.Serialize((preferences ?? new AiPipelinePreferences()).Normalize())) is AiPipelinePreferences clone
            ? clone.Normalize()
            : new AiPipelinePreferences();

    /// <summary>
    /// Serializes this instance without normalizing it first, and only the copy is normalized. The
    /// JsonIgnore property IsAvailable on a saved ManualTextConfiguration is not stored but is
    /// computed again.
    /// </summary>
    public MachineAiConfiguration DeepClone() =>
        JsonSerializer.Deserialize<MachineAiConfiguration>(JsonSerializer.Serialize(this))?.Normalize()
        ?? new MachineAiConfiguration();

    private static string NormalizeMode(string value) => value?.Trim() switch
    {
        "ControlledLlamaCppServer" => "ControlledLlamaCppServer",
        "ControlledLocalRunner" => "ControlledLocalRunner",
        "SoldeRenCloudService" => "SoldeRenCloudService",
        "PrivateApi" => "PrivateApi",
        _ => "LocalHttpApi"
    };

    /// <summary>
    /// Zero or negative values fall back: -10 with fallback 120 gives 120.
    /// </summary>
    private static int PositiveOrDefault(int value, int fallback) => value > 0 ? value : fallback;

    /// <summary>
    /// Only NaN uses the fallback, while infinities clamp to the bounds: positive infinity with a
    /// range of 0–1 gives 1.
    /// </summary>
    private static double Clamp(double value, double min, double max, double fallback) =>
        double.IsNaN(value) ? fallback : Math.Clamp(value, min, max);
}

/// <summary>
/// A snapshot of the provider, endpoint, model name and llama.cpp settings, taken by Capture.
/// </summary>
public sealed class ManualTextConfiguration
{
    public string Provider { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string ModelName { get; set; } = "";
    public LlamaCppSettings Settings { get; set; } = new();

    /// <summary>
    /// Computed on each read and left out of JSON. For a provider other than LocalHttpApi it checks
    /// that both the executable and the default model file exist on disk.
    /// </summary>
    [JsonIgnore]
    public bool IsAvailable
        => Provider == "LocalHttpApi"
            ? !string.IsNullOrWhiteSpace(Endpoint) && !string.IsNullOrWhiteSpace(ModelName)
            : File.Exists(Settings.ExecutablePath) && File.Exists(Settings.DefaultModelPath);

    /// <summary>
    /// The settings are copied through CloneLlamaSettings, which also normalizes
    /// config.LlamaCppSettings in place. The strings are copied as they are, without trimming.
    /// </summary>
    public static ManualTextConfiguration Capture(MachineAiConfiguration config) => new()
    {
        Provider = config.SelectedProvider,
        Endpoint = config.LocalHttpBaseUrl,
        ModelName = config.LocalHttpModelName,
        Settings = MachineAiConfiguration.CloneLlamaSettings(config.LlamaCppSettings)
    };
}
