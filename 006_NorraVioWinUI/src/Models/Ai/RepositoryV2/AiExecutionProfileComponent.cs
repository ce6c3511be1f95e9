namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

/// <summary>A typed execution component; its required flag participates in readiness and availability.</summary>
/// <param name="ComponentId">Stable normalized component identity.</param>
/// <param name="ComponentRole">Lowercase component role, such as prefill, backgroundRemoval, or visionDescription.</param>
/// <param name="PackageId">Catalog package identifier; repeats for GPU and CPU configurations are allowed.</param>
/// <param name="PackageVersion">Exact engine release version or other component package version.</param>
/// <param name="Required">When false, the component does not reduce feature availability or readiness.</param>
public sealed record AiExecutionProfileComponent(
    string ComponentId,
    string ComponentRole,
    string PackageId,
    string PackageVersion,
    bool Required);
