using SoldeRen.Repository.Contracts.Models;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

/// <summary>
/// One ability in the installation manager: the signed models that offer it, whether one of them
/// is fully installed, the download size of those not yet installed, and every capability string
/// those models declare.
/// </summary>
public sealed record AiCapabilityInstallRow(
    TaiAbility Ability,
    string CapabilityId,
    string DisplayName,
    IReadOnlyList<ModelManifestV1> Models,
    bool Installed,
    long TotalDownloadSizeBytes,
    IReadOnlyList<string> DeclaredCapabilities);
