/*
 * Describes Whisper and other local models in two forms: catalog entries that say where and how a
 * model is obtained, and installed-model records that report what was found on disk. An installed
 * record builds its own one-line label from its name, profile, install state and file name. A
 * record for a user-chosen file is built from a raw path, checks that the file exists, and gets
 * its profile from the file name.
 */
namespace NorraVio.WinUI.Models.ModelCatalog;

public sealed class ModelCatalogEntry
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string ProviderKind { get; set; } = string.Empty;

    public ModelCapability Capability { get; set; }

    public string RecommendedProfile { get; set; } = string.Empty;

    public string RelativeInstallPath { get; set; } = string.Empty;

    public IReadOnlyList<string> ExpectedFileNames { get; set; } = Array.Empty<string>();

    public long ApproxSizeBytes { get; set; }

    public string OptionalKnownSha256 { get; set; } = string.Empty;

    public string SourceUrl { get; set; } = string.Empty;

    public string SourceRepository { get; set; } = string.Empty;

    public string LicenseLabel { get; set; } = string.Empty;

    public bool IsDownloadImplemented { get; set; }

    public bool IsRecommended { get; set; }
}

public sealed class InstalledModelInfo
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public ModelCapability Capability { get; set; }

    public string ProviderKind { get; set; } = string.Empty;

    public string RecommendedProfile { get; set; } = string.Empty;

    public string RelativeInstallPath { get; set; } = string.Empty;

    public string FilePath { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public string DetectedProfile { get; set; } = string.Empty;

    public ModelInstallState InstallState { get; set; }

    public bool IsKnownCatalogEntry { get; set; }

    public bool IsDownloadImplemented { get; set; }

    public bool IsRecommended { get; set; }

    public string DisplayText
    {
        get
        {
            // Any state not matched here, including the enum's default, reads as "Not installed".
            var state = InstallState switch
            {
                ModelInstallState.Installed => "Installed",
                ModelInstallState.UnknownLocalModel => "Unknown local model",
                ModelInstallState.CustomPath => "Custom path",
                ModelInstallState.MissingFile => "Missing file",
                _ => "Not installed"
            };
            // A profile detected from the file name takes priority over the catalog's recommended
            // profile.
            var profile = string.IsNullOrWhiteSpace(DetectedProfile) ? RecommendedProfile : DetectedProfile;
            var profileText = string.IsNullOrWhiteSpace(profile) ? string.Empty : $" - {profile}";
            var fileText = string.IsNullOrWhiteSpace(FileName) ? string.Empty : $" ({FileName})";
            // For example, DisplayName "Custom Whisper model path", profile "small q5_1", state
            // CustomPath and file "ggml-small-q5_1.bin" give "Custom Whisper model path - small
            // q5_1 - Custom path (ggml-small-q5_1.bin)".
            return $"{DisplayName}{profileText} - {state}{fileText}";
        }
    }

    public static InstalledModelInfo FromCustomPath(string? path)
    {
        // A null or blank path counts as missing, so the state below becomes MissingFile.
        var fileExists = !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        var fileName = string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetFileName(path);
        return new InstalledModelInfo
        {
            Id = "custom-whisper-model",
            DisplayName = "Custom Whisper model path",
            Capability = ModelCapability.SpeechTranscription,
            ProviderKind = "whisper.cpp",
            FilePath = path?.Trim() ?? string.Empty,
            FileName = fileName,
            DetectedProfile = WhisperModelProfileDetector.DetectProfile(fileName),
            InstallState = fileExists ? ModelInstallState.CustomPath : ModelInstallState.MissingFile
        };
    }
}
