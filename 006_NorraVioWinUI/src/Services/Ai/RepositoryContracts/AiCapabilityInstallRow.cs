using SoldeRen.Repository.Contracts.Models;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

/// <summary>
/// One ability the repository can provide, with the catalog models that offer it. CurrentEnabled
/// is true when one of those models is fully installed; DownloadSizeBytes counts the artifacts of
/// the models that are not.
/// </summary>
public sealed record AiCapabilityInstallRow(
    TaiAbility Ability,
    string CapabilityId,
    string DisplayName,
    IReadOnlyList<ModelManifestV1> Models,
    bool CurrentEnabled,
    long DownloadSizeBytes,
    IReadOnlyList<string> Capabilities)
{
    public string IconGlyph => RepositoryCapabilityAbilityMapper.Glyph(Ability);
}
