/*
 * Holds a fixed catalog of seven AI module descriptions, one per module kind, built once when the
 * class is first used and then handed out unchanged. Callers read it through GetCatalogEntries to
 * get each module's display text, the folder its files are expected in, and hardware advice. Each
 * entry also carries two flags: whether the module is implemented and whether downloads are
 * offered. Nothing is read from disk or changed at run time, so every caller sees the same entries
 * in the same order.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Has no instance state, so any number of instances return the same shared data.
/// </summary>
public sealed class AiModuleCatalogService : IAiModuleCatalogService
{
    /// <summary>
    /// Callers receive the entries in the order they are declared here. Every entry has
    /// DownloadsAvailableInThisVersion set to false. Only the video generation entry has
    /// IsImplementedInThisVersion set to false.
    /// </summary>
    private static readonly IReadOnlyList<AiModuleCatalogEntry> Entries =
    [
        new()
        {
            // ExpectedRelativeFolder values are relative paths ending in a slash, and some nest
            // one level deeper, such as speech/whisper/ and the three creative/ folders. The
            // Songwriting kind is labelled Music Generation Model.
            Kind = AiModuleKind.LargeLanguageModel,
            DisplayName = "Large Language Model",
            Description = "Local GGUF text model for material generation, worksheets, lesson plans, and evaluation tasks.",
            ExpectedRelativeFolder = "llm/",
            RecommendedHardwareSummary = "Dedicated GPU recommended for larger models; CPU mode remains available.",
            EstimatedDownloadSizeText = "Size not available yet",
            IsImplementedInThisVersion = true,
            DownloadsAvailableInThisVersion = false
        },
        new()
        {
            Kind = AiModuleKind.ImageVision,
            DisplayName = "Image/Vision Model",
            Description = "Vision-capable GGUF model and matching mmproj file for image description and OCR workflows.",
            ExpectedRelativeFolder = "vision/",
            RecommendedHardwareSummary = "Dedicated GPU recommended; smaller vision profiles may run on CPU.",
            EstimatedDownloadSizeText = "Size not available yet",
            IsImplementedInThisVersion = true,
            DownloadsAvailableInThisVersion = false
        },
        new()
        {
            Kind = AiModuleKind.AudioSpeech,
            DisplayName = "Audio/Speech Model",
            Description = "whisper.cpp runtime and speech model for local transcription.",
            ExpectedRelativeFolder = "speech/whisper/",
            RecommendedHardwareSummary = "CPU mode works for compatibility; GPU mode may be faster when supported.",
            EstimatedDownloadSizeText = "Size not available yet",
            IsImplementedInThisVersion = true,
            DownloadsAvailableInThisVersion = false
        },
        new()
        {
            Kind = AiModuleKind.ImageGeneration,
            DisplayName = "Image Generation Model",
            Description = "Local or managed image generation model. Add model files manually until the official package is published.",
            ExpectedRelativeFolder = "creative/image-generation/",
            RecommendedHardwareSummary = "Dedicated GPU recommended; automatic packages will be available after publication.",
            EstimatedDownloadSizeText = "Manual setup available; automatic download pending",
            IsImplementedInThisVersion = true,
            DownloadsAvailableInThisVersion = false
        },
        new()
        {
            Kind = AiModuleKind.VideoGeneration,
            DisplayName = "Video Generation Model",
            Description = "Future local or managed video generation module.",
            ExpectedRelativeFolder = "video-generation/",
            RecommendedHardwareSummary = "Future hardware profile pending.",
            EstimatedDownloadSizeText = "Planned",
            IsImplementedInThisVersion = false,
            DownloadsAvailableInThisVersion = false
        },
        new()
        {
            Kind = AiModuleKind.TextToSpeech,
            DisplayName = "Text-to-Speech Model",
            Description = "Local or managed text-to-speech model. Add model files manually until the official package is published.",
            ExpectedRelativeFolder = "creative/text-to-speech/",
            RecommendedHardwareSummary = "Dedicated GPU recommended; automatic packages will be available after publication.",
            EstimatedDownloadSizeText = "Manual setup available; automatic download pending",
            IsImplementedInThisVersion = true,
            DownloadsAvailableInThisVersion = false
        },
        new()
        {
            Kind = AiModuleKind.Songwriting,
            DisplayName = "Music Generation Model",
            Description = "Local or managed music generation model. Add model files manually until the official package is published.",
            ExpectedRelativeFolder = "creative/music-generation/",
            RecommendedHardwareSummary = "Dedicated GPU recommended; automatic packages will be available after publication.",
            EstimatedDownloadSizeText = "Manual setup available; automatic download pending",
            IsImplementedInThisVersion = true,
            DownloadsAvailableInThisVersion = false
        }
    ];

    /// <summary>
    /// Returns the static list itself rather than a copy, so repeated calls give the same instance;
    /// the declared type exposes no members to add or remove entries.
    /// </summary>
    public IReadOnlyList<AiModuleCatalogEntry> GetCatalogEntries() => Entries;
}
