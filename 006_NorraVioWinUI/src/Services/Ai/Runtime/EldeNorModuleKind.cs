/*
 * Names the three module kinds, one each for text, vision and audio.
 */
namespace NorraVio.WinUI.Services.Ai.Runtime;

public enum EldeNorModuleKind
{
    Text,
    Vision,
    Audio
}
