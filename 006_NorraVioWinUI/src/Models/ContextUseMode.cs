/*
 * Choice per item between respecting automatic selection and forcing inclusion or exclusion;
 * AutoRespect is the default.
 */
namespace NorraVio.WinUI.Models;

public enum ContextUseMode
{
    AutoRespect,
    ForceInclude,
    ForceExclude
}
