/*
 * Names repository generations; its only member, V2, is pinned explicitly to the value 2.
 */
namespace NorraVio.WinUI.Services.Ai.Runtime;

public enum AiRepositoryGeneration
{
    V2 = 2,
}
