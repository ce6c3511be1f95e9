/*
 * Input modality of a model: text only, vision or audio.
 */
namespace NorraVio.Models;

public enum ModelModality
{
    TextOnly,
    Vision,
    Audio
}
