/*
 * Lists the theme roles an area can style, from the background to a strong accent.
 */
namespace NorraVio.WinUI.Services;

public enum AreaThemeRole
{
    Background,
    NavigationUnderlay,
    ContextSection,
    ContextItemAccent,
    AccentStrong
}
