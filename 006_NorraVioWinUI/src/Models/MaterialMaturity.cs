/*
 * Maturity levels of a material capability, from Production through Beta and Experimental down to
 * Disabled.
 */
namespace NorraVio.WinUI.Models;

public enum MaterialMaturity
{
    Production,
    Beta,
    Experimental,
    Compatibility,
    Legacy,
    Planned,
    Roadmap,
    Disabled
}
