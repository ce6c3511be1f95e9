/*
 * Builds setup recommendations for local Text, Vision and Audio AI from the paths in the user's
 * preferences, and can save a complete recommendation into the machine-wide configuration. Each
 * Build method normalizes the preferences' LlamaCppSettings and keeps only configured paths that
 * point to existing files. It fills an EldeNorAutoConfigurationResult and marks it complete only
 * when the module's required files are present. The matching Apply method saves nothing unless the
 * result belongs to its module, is complete and the machine configuration service is initialized.
 * It then writes the paths into the machine's normalized settings, tags each with a source from
 * ResolveSource, and persists everything with one UpdateAsync call.
 */
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai.Runtime;
using EldeNorDetectedFile = NorraVio.WinUI.Services.Ai.Runtime.EldeNorDetectedFile;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class EldeNorAutoConfigurator : IEldeNorAutoConfigurator
{
    /// <summary>
    /// Holds the machine-wide configuration that the Apply methods read through Current and persist
    /// through UpdateAsync; the Build methods never touch it and work only from the caller's
    /// preferences.
    /// </summary>
    private readonly IMachineAiConfigurationService _machineConfiguration;

    public EldeNorAutoConfigurator(IMachineAiConfigurationService machineConfiguration)
    {
        _machineConfiguration = machineConfiguration;
    }

    public Task<EldeNorAutoConfigurationResult> BuildTextRecommendationAsync(AppPreferences preferences, CancellationToken cancellationToken = default)
    {
        // A null LlamaCppSettings falls back to a new default instance, so the lookups below read
        // a normalized settings object instead of dereferencing null.
        var settings = (preferences.LlamaCppSettings ?? new LlamaCppSettings()).Normalize();
        // FirstExisting yields null both for a missing file and for an existing file without an
        // .exe extension, so a runtime configured as server.bat ends up as an empty RuntimePath.
        var runtimePath = FirstExisting(settings.ExecutablePath, executable: true);
        // The default model fills both ModelPath and DefaultModelPath; of the three text models it
        // is the only one that completeness depends on.
        var selectedModelPath = FirstExisting(settings.DefaultModelPath, executable: false) ?? string.Empty;
        var recommendation = EldeNorAutoConfigurationResult.ForModule(EldeNorModuleKind.Text, settings.ModelFolder);
        recommendation.RuntimePath = runtimePath ?? string.Empty;
        recommendation.ModelPath = selectedModelPath;
        recommendation.LightModelPath = FirstExisting(settings.LightModelPath, executable: false) ?? string.Empty;
        recommendation.DefaultModelPath = selectedModelPath;
        recommendation.PerformanceModelPath = FirstExisting(settings.PerformanceModelPath, executable: false) ?? string.Empty;
        // Empty or missing paths fail File.Exists and drop out, and a file set for more than one
        // role is listed once under a case-insensitive comparison; light and default pointing at
        // the same file give one entry, with Score 0.
        recommendation.DetectedModels.AddRange(new[] { recommendation.LightModelPath, recommendation.DefaultModelPath, recommendation.PerformanceModelPath }
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(path => new EldeNorDetectedFile(path, 0)));
        // Light and performance models are optional; only the runtime and the default model decide
        // completeness.
        recommendation.IsComplete = File.Exists(recommendation.RuntimePath) && File.Exists(recommendation.DefaultModelPath);
        // MissingSummary names only the entries whose files do not exist, so a found runtime with
        // no model gives the heading followed by "Missing: text model".
        recommendation.Summary = recommendation.IsComplete
            ? "NorraVio found the local runtime and a text model."
            : MissingSummary(
                "NorraVio could not find everything needed for local Text AI.",
                ("local runtime", recommendation.RuntimePath),
                ("text model", recommendation.DefaultModelPath));
        return Task.FromResult(recommendation);
    }

    public Task<EldeNorAutoConfigurationResult> BuildVisionRecommendationAsync(AppPreferences preferences, CancellationToken cancellationToken = default)
    {
        var settings = (preferences.LlamaCppSettings ?? new LlamaCppSettings()).Normalize();
        // Vision resolves no runtime path, only the model and its projector; RuntimePath keeps its
        // empty default.
        var modelPath = FirstExisting(settings.VisionModelPath, executable: false) ?? string.Empty;
        var projectorPath = FirstExisting(settings.MmprojPath, executable: false) ?? string.Empty;
        var recommendation = EldeNorAutoConfigurationResult.ForModule(EldeNorModuleKind.Vision, settings.ModelFolder);
        recommendation.ModelPath = modelPath;
        recommendation.ProjectorPath = projectorPath;
        // PairingState returns Missing unless both files exist, and otherwise LikelyMatch,
        // Uncertain or Mismatch judged from the file names.
        recommendation.PairingState = PairingState(modelPath, projectorPath);
        if (File.Exists(modelPath))
        {
            recommendation.DetectedModels.Add(new EldeNorDetectedFile(modelPath, 0));
        }

        if (File.Exists(projectorPath))
        {
            recommendation.DetectedProjectors.Add(new EldeNorDetectedFile(projectorPath, 0));
        }

        // A Mismatch pair stays incomplete even when both files exist; MissingSummary then finds
        // nothing missing, and the summary is the heading alone.
        recommendation.IsComplete = File.Exists(modelPath) && File.Exists(projectorPath) && recommendation.PairingState != "Mismatch";
        recommendation.Summary = recommendation.IsComplete
            ? "NorraVio found a vision model and projector."
            : MissingSummary(
                "NorraVio could not find a complete Image/Vision setup.",
                ("vision model", modelPath),
                ("matching projector", projectorPath));
        return Task.FromResult(recommendation);
    }

    public Task<EldeNorAutoConfigurationResult> BuildAudioRecommendationAsync(AppPreferences preferences, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, before any file lookup; nothing after this line observes
        // the token.
        cancellationToken.ThrowIfCancellationRequested();
        var settings = (preferences.LlamaCppSettings ?? new LlamaCppSettings()).Normalize();
        // An explicit Whisper runtime is used when it exists and ends in .exe. Otherwise the path
        // StandardAiAssetCatalog.FindBestExistingPath returns for the runtime asset is used, and
        // an empty string when that is null too.
        var runtimePath = FirstExisting(settings.WhisperExecutablePath, executable: true)
            ?? StandardAiAssetCatalog.FindBestExistingPath(settings, StandardAiAssetId.WhisperRuntime)
            ?? string.Empty;
        var selectedModelPath = FirstExisting(settings.WhisperModelPath, executable: false)
            ?? StandardAiAssetCatalog.FindBestExistingPath(settings, StandardAiAssetId.WhisperModel)
            ?? string.Empty;
        var recommendation = EldeNorAutoConfigurationResult.ForModule(EldeNorModuleKind.Audio, settings.ModelFolder);
        recommendation.RuntimePath = runtimePath;
        recommendation.ModelPath = selectedModelPath;
        // Only the chosen model is listed in DetectedModels; the runtime is never added to either
        // detected list.
        if (File.Exists(selectedModelPath))
        {
            recommendation.DetectedModels.Add(new EldeNorDetectedFile(selectedModelPath, 0));
        }

        recommendation.IsComplete = File.Exists(recommendation.RuntimePath) && File.Exists(recommendation.ModelPath);
        recommendation.Summary = recommendation.IsComplete
            ? "NorraVio found Whisper runtime and model files."
            : MissingSummary(
                "NorraVio could not find a complete Audio/Speech setup.",
                ("Whisper runtime", recommendation.RuntimePath ?? string.Empty),
                ("Whisper model", recommendation.ModelPath ?? string.Empty));
        return Task.FromResult(recommendation);
    }

    public async Task ApplyTextRecommendationAsync(EldeNorAutoConfigurationResult recommendation, CancellationToken cancellationToken = default)
    {
        // Returns without saving for a result from another module or for an incomplete one; no
        // exception signals the skip.
        if (recommendation.Module != EldeNorModuleKind.Text || !recommendation.IsComplete)
        {
            return;
        }

        // Also returns without saving until the machine configuration service reports
        // IsInitialized.
        if (!_machineConfiguration.IsInitialized)
        {
            return;
        }

        var machine = _machineConfiguration.Current;
        var settings = machine.LlamaCppSettings.Normalize();
        // The provider and the Enabled flag are set together with the paths, so the single
        // UpdateAsync call below saves all of them at once.
        machine.SelectedProvider = "ControlledLlamaCppServer";
        settings.Enabled = true;
        settings.ExecutablePath = recommendation.RuntimePath;
        settings.ExecutablePathSource = ResolveSource(recommendation.RuntimePath, settings.ModelFolder);
        settings.DefaultModelPath = recommendation.DefaultModelPath;
        settings.DefaultModelPathSource = ResolveSource(recommendation.DefaultModelPath, settings.ModelFolder);
        // Optional models are written only if their files exist. An empty light or performance
        // path in the recommendation therefore leaves any previously saved value and its source
        // unchanged.
        if (File.Exists(recommendation.LightModelPath))
        {
            settings.LightModelPath = recommendation.LightModelPath;
            settings.LightModelPathSource = ResolveSource(recommendation.LightModelPath, settings.ModelFolder);
        }

        if (File.Exists(recommendation.PerformanceModelPath))
        {
            settings.PerformanceModelPath = recommendation.PerformanceModelPath;
            settings.PerformanceModelPathSource = ResolveSource(recommendation.PerformanceModelPath, settings.ModelFolder);
        }

        settings.ModelSelectionMode = "Auto";
        // The edited settings are assigned back onto machine before saving, so UpdateAsync
        // receives them whether or not Normalize returned the same instance.
        machine.LlamaCppSettings = settings;
        await _machineConfiguration.UpdateAsync(machine, cancellationToken);
    }

    public async Task ApplyVisionRecommendationAsync(EldeNorAutoConfigurationResult recommendation, CancellationToken cancellationToken = default)
    {
        if (recommendation.Module != EldeNorModuleKind.Vision || !recommendation.IsComplete)
        {
            return;
        }

        if (!_machineConfiguration.IsInitialized)
        {
            return;
        }

        var machine = _machineConfiguration.Current;
        var settings = machine.LlamaCppSettings.Normalize();
        // Turns on image understanding and points both the image-description and the OCR profile
        // id at the same profile, with standard detail.
        settings.SupportsImageUnderstanding = true;
        settings.VisionModelPath = recommendation.ModelPath;
        settings.MmprojPath = recommendation.ProjectorPath;
        settings.VisionModelPathSource = ResolveSource(recommendation.ModelPath, settings.ModelFolder);
        settings.MmprojPathSource = ResolveSource(recommendation.ProjectorPath, settings.ModelFolder);
        settings.DefaultImageDescriptionVisionProfileId = "default-vision";
        settings.DefaultOcrVisionProfileId = "default-vision";
        settings.VisionDetailLevel = VisionDetailLevel.Standard;
        machine.LlamaCppSettings = settings;
        await _machineConfiguration.UpdateAsync(machine, cancellationToken);
    }

    public async Task ApplyAudioRecommendationAsync(EldeNorAutoConfigurationResult recommendation, CancellationToken cancellationToken = default)
    {
        if (recommendation.Module != EldeNorModuleKind.Audio || !recommendation.IsComplete)
        {
            return;
        }

        if (!_machineConfiguration.IsInitialized)
        {
            return;
        }

        var machine = _machineConfiguration.Current;
        var settings = machine.LlamaCppSettings.Normalize();
        // The audio backend label and both Whisper paths are saved with their sources, and audio
        // transcription is switched on.
        settings.SupportsAudioTranscription = true;
        settings.AudioBackend = "whisper.cpp CLI (recommended)";
        settings.WhisperExecutablePath = recommendation.RuntimePath;
        settings.WhisperModelPath = recommendation.ModelPath;
        settings.WhisperExecutablePathSource = ResolveSource(recommendation.RuntimePath, settings.ModelFolder);
        settings.WhisperModelPathSource = ResolveSource(recommendation.ModelPath, settings.ModelFolder);
        machine.LlamaCppSettings = settings;
        await _machineConfiguration.UpdateAsync(machine, cancellationToken);
    }

    /// <summary>
    /// Returns the path unchanged when it names an existing file, and null for null, blank or
    /// missing paths. With executable true the extension must also be .exe, compared
    /// case-insensitively, so runtime.EXE passes and runtime.sh yields null.
    /// </summary>
    private static string? FirstExisting(string? path, bool executable)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return null;
        }

        if (executable && !Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return path;
    }

    private static IReadOnlyList<string> FindFiles(LlamaCppSettings settings, IEnumerable<string> relativeFolders, string pattern)
    {
        var root = settings.ModelFolder;
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            return Array.Empty<string>();
        }

        var results = new List<string>();
        foreach (var relative in relativeFolders.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var folder = string.IsNullOrWhiteSpace(relative)
                ? root
                : Path.Combine(new[] { root }.Concat(relative.Split('/', StringSplitOptions.RemoveEmptyEntries)).ToArray());
            if (!Directory.Exists(folder))
            {
                continue;
            }

            try
            {
                results.AddRange(Directory.EnumerateFiles(folder, pattern, SearchOption.AllDirectories));
            }
            catch
            {
                // Standard-location discovery is best-effort. Explicit paths remain usable.
            }
        }

        return results.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static int ScoreTextModel(string path)
    {
        var name = Path.GetFileName(path).ToLowerInvariant();
        var score = 10;
        if (name.Contains("qat")) score += 20;
        if (LooksLikeSize(name, "e4b", "4b")) score += 50;
        if (LooksLikeSize(name, "e2b", "2b")) score += 35;
        if (LooksLikeSize(name, "8b", "9b", "12b")) score += 25;
        return score;
    }

    private static int ScoreVisionModel(string path)
    {
        var name = Path.GetFileName(path).ToLowerInvariant();
        var score = ScoreTextModel(path);
        if (name.Contains("vision") || name.Contains("vlm") || name.Contains("gemma")) score += 15;
        if (LooksLikeSize(name, "12b")) score += 10;
        if (name.Equals("gemma-4-12b-it-qat-q4_0.gguf", StringComparison.OrdinalIgnoreCase)) score += 100;
        return score;
    }

    private static int ScoreProjector(string path)
    {
        var name = Path.GetFileName(path).ToLowerInvariant();
        var score = 10;
        if (name.Contains("mmproj")) score += 40;
        if (name.Contains("projector")) score += 30;
        if (name.Contains("qat")) score += 10;
        if (name.Equals("mmproj-gemma-4-12b-it-qat-bf16.gguf", StringComparison.OrdinalIgnoreCase)) score += 100;
        return score;
    }

    private static int ScoreWhisperModel(string path)
    {
        var name = Path.GetFileName(path).ToLowerInvariant();
        var score = 10;
        if (name.Contains("small")) score += 40;
        if (name.Contains("base")) score += 30;
        if (name.Contains("medium")) score += 20;
        if (name.Contains("q5") || name.Contains("q8")) score += 10;
        return score;
    }

    /// <summary>
    /// Markers match as substrings, so they overlap: a name containing "12b" also satisfies "2b",
    /// and "e4b" satisfies "4b". GetFileName leaves a bare name such as the ones PairingState
    /// passes unchanged.
    /// </summary>
    private static bool LooksLikeSize(string path, params string[] markers)
    {
        var name = Path.GetFileName(path).ToLowerInvariant();
        return markers.Any(marker => name.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    private static bool LooksLikeProjector(string path)
    {
        var name = Path.GetFileName(path);
        return name.Contains("mmproj", StringComparison.OrdinalIgnoreCase)
            || name.Contains("projector", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A path counts as InheritedFromStandardFolder only when the file exists inside the standard
    /// model folder. An existing file elsewhere, or a non-blank path to a missing file, is
    /// ManualOverride, and a null or blank path is Empty.
    /// </summary>
    private static LocalPathSource ResolveSource(string? path, string standardFolder)
    {
        if (!File.Exists(path) || !IsUnderFolder(path!, standardFolder))
        {
            return string.IsNullOrWhiteSpace(path)
                ? LocalPathSource.Empty
                : LocalPathSource.ManualOverride;
        }

        return LocalPathSource.InheritedFromStandardFolder;
    }

    private static bool IsUnderFolder(string path, string folder)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        // GetFullPath resolves relative segments and relative paths against the current directory
        // before the prefix test.
        var normalizedPath = Path.GetFullPath(path);
        // The folder's trailing separators are trimmed and exactly one is appended, so a folder
        // named Models does not prefix-match a sibling such as Models2, and "Models\" and "Models"
        // compare alike.
        var normalizedFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return normalizedPath.StartsWith(normalizedFolder, StringComparison.OrdinalIgnoreCase);
    }

    private static string? BestProjectorFor(string modelPath, IReadOnlyList<EldeNorDetectedFile> projectors)
    {
        var compatible = projectors.FirstOrDefault(item => PairingState(modelPath, item.Path) != "Mismatch");
        return compatible?.Path ?? projectors.FirstOrDefault()?.Path;
    }

    /// <summary>
    /// Decides from lower-cased file names without extension. If both contain "gemma", or both
    /// carry any of the markers 2b, 4b or 12b, the result is LikelyMatch, even when the two markers
    /// differ. Otherwise a projector containing "mmproj" is Uncertain and anything else is
    /// Mismatch.
    /// </summary>
    public static string PairingState(string modelPath, string projectorPath)
    {
        if (!File.Exists(modelPath) || !File.Exists(projectorPath))
        {
            return "Missing";
        }

        var model = Path.GetFileNameWithoutExtension(modelPath).ToLowerInvariant();
        var projector = Path.GetFileNameWithoutExtension(projectorPath).ToLowerInvariant();
        if (model.Contains("gemma") && projector.Contains("gemma"))
        {
            return "LikelyMatch";
        }

        // Because the markers need not agree, model-4b with proj-12b counts as LikelyMatch. In
        // contrast, vision-7b with mmproj-f16 matches no marker and falls through to Uncertain.
        if (LooksLikeSize(model, "2b", "4b", "12b") && LooksLikeSize(projector, "2b", "4b", "12b"))
        {
            return "LikelyMatch";
        }

        return projector.Contains("mmproj", StringComparison.OrdinalIgnoreCase)
            ? "Uncertain"
            : "Mismatch";
    }

    /// <summary>
    /// Keeps the labels in the order given, joined by commas on a second line; when every path
    /// exists the heading is returned alone.
    /// </summary>
    private static string MissingSummary(string heading, params (string Label, string Path)[] values)
    {
        var missing = values.Where(item => !File.Exists(item.Path)).Select(item => item.Label).ToList();
        return missing.Count == 0 ? heading : $"{heading}\nMissing: {string.Join(", ", missing)}";
    }
}

/// <summary>
/// Carries one module's recommendation from a Build method to the matching Apply method. Module and
/// StandardModelFolder are fixed at creation through ForModule, while the path fields are filled in
/// afterwards and default to empty strings.
/// </summary>
public sealed class EldeNorAutoConfigurationResult
{
    public EldeNorModuleKind Module { get; init; }
    public bool IsComplete { get; set; }
    public static EldeNorAutoConfigurationResult ForModule(EldeNorModuleKind module, string standardModelFolder) => new()
    {
        Module = module,
        StandardModelFolder = standardModelFolder
    };
    public string StandardModelFolder { get; init; } = string.Empty;
    public string RuntimePath { get; set; } = string.Empty;
    public string ModelPath { get; set; } = string.Empty;
    public string ProjectorPath { get; set; } = string.Empty;
    public string LightModelPath { get; set; } = string.Empty;
    public string DefaultModelPath { get; set; } = string.Empty;
    public string PerformanceModelPath { get; set; } = string.Empty;
    /// <summary>
    /// Holds the string from the static PairingState method; only the vision builder sets it, so it
    /// stays empty for text and audio results.
    /// </summary>
    public string PairingState { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    /// <summary>
    /// The lists are getter-only, so builders add to them in place instead of replacing them.
    /// </summary>
    public List<EldeNorDetectedFile> DetectedModels { get; } = new();
    public List<EldeNorDetectedFile> DetectedProjectors { get; } = new();
}

/// <summary>
/// Pairs a found path with a score; every instance created by the builders here has Score 0.
/// </summary>
public sealed class EldeNorDetectedFile
{
    public EldeNorDetectedFile(string path, int score)
    {
        Path = path;
        Score = score;
    }

    public string Path { get; }
    public int Score { get; }
    public string FileName => System.IO.Path.GetFileName(Path);
}
