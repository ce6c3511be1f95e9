namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

/// <summary>Exactly one execution target. Network delivery, storage rules, and GPU vendor remain orthogonal.</summary>
/// <param name="Platform">Target operating system family.</param>
/// <param name="Architecture">Target CPU architecture.</param>
/// <param name="BackendId">Lowercase identifier such as cpu, cuda, vulkan, metal, or directml when supported.</param>
public sealed record AiExecutionTarget(
    AiPlatform Platform,
    AiArchitecture Architecture,
    string BackendId);
