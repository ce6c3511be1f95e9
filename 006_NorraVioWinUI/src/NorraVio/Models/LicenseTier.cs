/*
 * License tiers; Free is the only declared value and the default.
 */
namespace NorraVio.Models;

public enum LicenseTier
{
    Free
}
