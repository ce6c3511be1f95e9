/*
 * Vision detail levels; ForPreset gives Custom the same numbers as Standard.
 */
namespace NorraVio.Models;

public enum VisionDetailLevel
{
    Standard,
    Fast,
    BalancedImages,
    AccurateText,
    FineOcr,
    Custom
}
