/*
 * Quality levels for text in an image; Unknown is the zero, default value.
 */
namespace NorraVio.WinUI.Services.Import;

public enum ImageTextQualityHint
{
    Unknown,
    Good,
    Caution,
    Problematic
}
