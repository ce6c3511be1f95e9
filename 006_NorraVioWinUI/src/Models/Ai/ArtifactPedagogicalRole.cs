/*
 * Two pedagogical roles; Material is the zero value and the default.
 */
namespace NorraVio.WinUI.Models.Ai;

public enum ArtifactPedagogicalRole
{
    Material,
    Exercise
}
