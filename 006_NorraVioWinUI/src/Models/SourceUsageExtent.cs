/*
 * EntireSource is the sole member and so also the default value 0.
 */
namespace NorraVio.WinUI.Models;

public enum SourceUsageExtent
{
    EntireSource
}
