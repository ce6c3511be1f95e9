using SoldeRen.Repository.Contracts.Models;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

/// <summary>
<<<<<<< HEAD
<<<<<<< HEAD
/// One ability in the installation manager: the signed models that offer it, whether one of them
/// is fully installed, the download size of those not yet installed, and every capability string
/// those models declare.
=======
/// One ability the repository can provide, with the catalog models that offer it. CurrentEnabled
/// is true when one of those models is fully installed; DownloadSizeBytes counts the artifacts of
/// the models that are not.
>>>>>>> h-ai2
=======
/// One ability the repository can provide, with the catalog models that offer it. CurrentEnabled
/// is true when one of those models is fully installed; DownloadSizeBytes counts the artifacts of
/// the models that are not.
>>>>>>> h-views2
/// </summary>
public sealed record AiCapabilityInstallRow(
    TaiAbility Ability,
    string CapabilityId,
    string DisplayName,
    IReadOnlyList<ModelManifestV1> Models,
<<<<<<< HEAD
<<<<<<< HEAD
    bool Installed,
    long TotalDownloadSizeBytes,
    IReadOnlyList<string> DeclaredCapabilities);
=======
=======
>>>>>>> h-views2
    bool CurrentEnabled,
    long DownloadSizeBytes,
    IReadOnlyList<string> Capabilities)
{
    public string IconGlyph => RepositoryCapabilityAbilityMapper.Glyph(Ability);
}
<<<<<<< HEAD
>>>>>>> h-ai2
=======
>>>>>>> h-views2
