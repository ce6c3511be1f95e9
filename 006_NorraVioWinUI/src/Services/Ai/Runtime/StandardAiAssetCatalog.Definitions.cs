/*
 * Holds a fixed table of eight standard AI assets (runtimes, text, vision and speech models) and
 * finds files on disk for each under a model root folder. FindMatchingFiles searches an asset's
 * recommended folder and then its legacy folders, running every file-name pattern recursively in
 * each. It then removes duplicates, separates vision models from projectors by file name, and
 * ranks the paths with a per-asset score. FindBestExistingPath takes the top-ranked path, and
 * CombineRelative turns the slash-separated relative folders into platform paths for both
 * searching and the expected-folder display.
 */
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public static class StandardAiAssetCatalog
{
    /// <summary>
    /// Within each entry the patterns run from specific to generic, but results are re-ranked by
    /// ScorePath, so pattern order only affects the order of ties. Several entries share folders:
    /// the text models all fall back to "llm/", and the vision pair both use "vision/". The same
    /// file can therefore match more than one asset.
    /// </summary>
    private static readonly IReadOnlyList<StandardAiAssetDefinition> Definitions =
    [
        new()
        {
            Id = StandardAiAssetId.LlamaServerRuntime,
            AssetId = "llama-server-runtime",
            DisplayName = "llama.cpp runtime",
            ModuleKind = AiModuleKind.LargeLanguageModel,
            AssetKind = AiAssetKind.RuntimeBinary,
            Capability = "Text AI",
            RecommendedRelativeFolder = "runtime/llama.cpp/",
            LegacyRelativeFolders = ["runtime/", "bin/", "llama.cpp/"],
            FileNamePatterns = ["llama-server.exe"],
            RequiredForRecommendedSetup = true,
            DownloadSupported = false,
            LicenseNotice = "Runtime redistribution requires an approved local manifest entry."
        },
        new()
        {
            Id = StandardAiAssetId.TextModelLight,
            AssetId = "text-model-light",
            DisplayName = "Light text model",
            ModuleKind = AiModuleKind.LargeLanguageModel,
            AssetKind = AiAssetKind.TextModel,
            Capability = "Text AI",
            RecommendedRelativeFolder = "llm/light/",
            LegacyRelativeFolders = ["llm/"],
            FileNamePatterns = ["*E2B*.gguf", "*2B*.gguf", "*.gguf"],
            RequiredForRecommendedSetup = false,
            OptionalButRecommended = true,
            LicenseNotice = "Review the model license before adding files manually."
        },
        new()
        {
            Id = StandardAiAssetId.TextModelDefault,
            AssetId = "text-model-default",
            DisplayName = "Default text model",
            ModuleKind = AiModuleKind.LargeLanguageModel,
            AssetKind = AiAssetKind.TextModel,
            Capability = "Text AI",
            RecommendedRelativeFolder = "llm/default/",
            LegacyRelativeFolders = ["llm/"],
            FileNamePatterns = ["*E4B*.gguf", "*4B*.gguf", "*.gguf"],
            RequiredForRecommendedSetup = true,
            LicenseNotice = "Review the model license before adding files manually."
        },
        new()
        {
            Id = StandardAiAssetId.TextModelPerformance,
            AssetId = "text-model-performance",
            DisplayName = "Performance text model",
            ModuleKind = AiModuleKind.LargeLanguageModel,
            AssetKind = AiAssetKind.TextModel,
            Capability = "Text AI",
            RecommendedRelativeFolder = "llm/performance/",
            LegacyRelativeFolders = ["llm/"],
            FileNamePatterns = ["*12B*.gguf", "*9B*.gguf", "*8B*.gguf", "*.gguf"],
            RequiredForRecommendedSetup = false,
            LicenseNotice = "Review the model license before adding files manually."
        },
        new()
        {
            Id = StandardAiAssetId.VisionModel,
            AssetId = "vision-model",
            DisplayName = "Vision model",
            ModuleKind = AiModuleKind.ImageVision,
            AssetKind = AiAssetKind.VisionModel,
            Capability = "Image/Vision",
            RecommendedRelativeFolder = "vision/",
            LegacyRelativeFolders = ["vision/", "llm/"],
            FileNamePatterns = ["gemma-4-12B-it-QAT-Q4_0.gguf", "*12B*QAT*.gguf", "*vision*.gguf", "*.gguf"],
            RequiredForRecommendedSetup = true,
            LicenseNotice = "Review the model license before adding files manually."
        },
        new()
        {
            Id = StandardAiAssetId.VisionProjector,
            AssetId = "vision-projector",
            DisplayName = "Matching projector",
            ModuleKind = AiModuleKind.ImageVision,
            AssetKind = AiAssetKind.VisionProjector,
            Capability = "Image/Vision",
            RecommendedRelativeFolder = "vision/",
            LegacyRelativeFolders = ["vision/", "llm/"],
            FileNamePatterns = ["mmproj-gemma-4-12B-it-QAT-BF16.gguf", "*mmproj*12B*QAT*.gguf", "*mmproj*.gguf", "*projector*.gguf"],
            RequiredForRecommendedSetup = true,
            LicenseNotice = "Review the projector license before adding files manually."
        },
        new()
        {
            Id = StandardAiAssetId.WhisperRuntime,
            AssetId = "whisper-runtime",
            DisplayName = "whisper.cpp runtime",
            ModuleKind = AiModuleKind.AudioSpeech,
            AssetKind = AiAssetKind.RuntimeBinary,
            Capability = "Audio/Speech",
            RecommendedRelativeFolder = "speech/whisper/",
            LegacyRelativeFolders = ["speech/whisper/", "runtime/", "bin/"],
            FileNamePatterns = ["whisper-cli.exe", "main.exe"],
            RequiredForRecommendedSetup = true,
            LicenseNotice = "Runtime redistribution requires an approved local manifest entry."
        },
        new()
        {
            Id = StandardAiAssetId.WhisperModel,
            AssetId = "whisper-model",
            DisplayName = "Whisper speech model",
            ModuleKind = AiModuleKind.AudioSpeech,
            AssetKind = AiAssetKind.WhisperModel,
            Capability = "Audio/Speech",
            RecommendedRelativeFolder = "speech/whisper/",
            LegacyRelativeFolders = ["speech/whisper/"],
            FileNamePatterns = ["ggml-*.bin", "*.bin", "*.gguf"],
            RequiredForRecommendedSetup = true,
            LicenseNotice = "Review the model license before adding files manually."
        }
    ];

    public static IReadOnlyList<StandardAiAssetDefinition> GetDefinitions() => Definitions;

    /// <summary>
    /// Throws InvalidOperationException when no entry has the given id, because First has no
    /// default.
    /// </summary>
    public static StandardAiAssetDefinition GetDefinition(StandardAiAssetId id) =>
        Definitions.First(item => item.Id == id);

    /// <summary>
    /// Returns an empty string when the root is blank. For example, root C:\Models with
    /// "llm/default/" gives C:\Models\llm\default on Windows.
    /// </summary>
    public static string ExpectedFolder(string standardModelFolder, StandardAiAssetDefinition definition)
        => CombineRelative(standardModelFolder, definition.RecommendedRelativeFolder);

    public static string FindBestExistingPath(LlamaCppSettings settings, StandardAiAssetId id)
    {
        var definition = GetDefinition(id);
        // Yields null when nothing matches, because the default for a string is null; callers must
        // handle that case.
        return FindMatchingFiles(settings.ModelFolder, definition).FirstOrDefault();
    }

    public static IReadOnlyList<string> FindMatchingFiles(string standardModelFolder, StandardAiAssetDefinition definition)
    {
        // A blank or missing root yields an empty list rather than an exception.
        if (string.IsNullOrWhiteSpace(standardModelFolder) || !Directory.Exists(standardModelFolder))
            return Array.Empty<string>();

        // Prefer the canonical folder first, then legacy folders for backward compatibility.
        var folders = new[] { definition.RecommendedRelativeFolder }
            .Concat(definition.LegacyRelativeFolders)
            .Distinct(StringComparer.OrdinalIgnoreCase);

        // Collects results in folder order, recommended folder first, which matters later because
        // the sort is stable.
        var matches = new List<string>();
        foreach (var relative in folders)
        {
            var folder = CombineRelative(standardModelFolder, relative);
            if (!Directory.Exists(folder)) continue;

            foreach (var pattern in definition.FileNamePatterns)
            {
                try
                {
                    // AllDirectories makes each search recursive, so the legacy "llm/" folder also
                    // reaches "llm/light/", "llm/default/" and so on. Generic patterns like
                    // "*.gguf" also find files again that specific patterns already matched.
                    matches.AddRange(Directory.EnumerateFiles(folder, pattern, SearchOption.AllDirectories));
                }
                catch
                {
                    // Ignore invalid local folders during detection.
                }
            }
        }

        // Distinct keeps the first occurrence of each path. The two Where filters keep
        // projector-like names out of the vision model list and limit the projector list to them,
        // because both assets share "vision/" and a generic pattern. Lower scores sort first, then
        // file name; OrderBy is stable, so same-named files in different folders keep the
        // recommended-folder-first order.
        return matches
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(path => definition.Id != StandardAiAssetId.VisionModel || !LooksLikeProjector(path))
            .Where(path => definition.Id != StandardAiAssetId.VisionProjector || LooksLikeProjector(path))
            .OrderBy(path => ScorePath(path, definition.Id))
            .ThenBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static string CombineRelative(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(root)) return string.Empty;
        // Splitting on '/' and dropping empty entries handles trailing slashes and a null
        // relative. For example, "runtime/llama.cpp/" becomes the segments runtime and llama.cpp,
        // and null gives just the root.
        return Path.Combine([root, .. (relative ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries)]);
    }

    /// <summary>
    /// Starts at 100 and subtracts bonuses, so lower is better. Only the text, vision, projector
    /// and whisper-model ids get bonuses, so both runtimes score 100 for every file and sort by
    /// name alone.
    /// </summary>
    private static int ScorePath(string path, StandardAiAssetId id)
    {
        // Lower-casing once lets the Contains checks below match any casing.
        var fileName = Path.GetFileName(path).ToLowerInvariant();
        var score = 100;

        // "2b" is also a substring of names like "12b", so names containing "12b" do not get the
        // light-model bonus.
        if (id == StandardAiAssetId.TextModelLight && (fileName.Contains("e2b") || (fileName.Contains("2b") && !fileName.Contains("12b")))) score -= 50;
        // For example, "model-E4B.gguf" scores 50 for the default model, while "model-2B.gguf"
        // stays at 100.
        if (id == StandardAiAssetId.TextModelDefault && (fileName.Contains("e4b") || fileName.Contains("4b"))) score -= 50;
        // Any of the three sizes earns the same 50-point bonus, so "m-8B.gguf" and "m-12B.gguf"
        // tie and fall back to name order.
        if (id == StandardAiAssetId.TextModelPerformance && (fileName.Contains("12b") || fileName.Contains("9b") || fileName.Contains("8b"))) score -= 50;
        if (id == StandardAiAssetId.VisionModel && fileName.Contains("qat")) score -= 20;
        // The bonuses stack: the exact preferred file scores 100 - 20 - 100 = -20, ahead of any
        // other QAT file at 80.
        if (id == StandardAiAssetId.VisionModel && fileName.Equals("gemma-4-12b-it-qat-q4_0.gguf", StringComparison.OrdinalIgnoreCase)) score -= 100;
        if (id == StandardAiAssetId.VisionProjector && fileName.Contains("mmproj")) score -= 40;
        // Likewise the exact projector scores 100 - 40 - 100 = -40, other mmproj files score 60,
        // and a name containing only "projector" stays at 100.
        if (id == StandardAiAssetId.VisionProjector && fileName.Equals("mmproj-gemma-4-12b-it-qat-bf16.gguf", StringComparison.OrdinalIgnoreCase)) score -= 100;
        // A name containing "small" scores 70 and one containing "base" scores 80, so
        // ggml-small.bin outranks ggml-base.bin; a name containing both scores 50.
        if (id == StandardAiAssetId.WhisperModel && fileName.Contains("small")) score -= 30;
        if (id == StandardAiAssetId.WhisperModel && fileName.Contains("base")) score -= 20;

        return score;
    }

    private static bool LooksLikeProjector(string path)
    {
        // Checks only the file name, case-insensitively, so a folder whose name looks like a
        // projector does not count.
        var fileName = Path.GetFileName(path);
        return fileName.Contains("mmproj", StringComparison.OrdinalIgnoreCase)
            || fileName.Contains("projector", StringComparison.OrdinalIgnoreCase);
    }
}
