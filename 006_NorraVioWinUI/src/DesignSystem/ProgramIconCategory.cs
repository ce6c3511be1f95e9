/*
 * Three icon categories; Main is the zero value and therefore the default.
 */
namespace NorraVio.WinUI.DesignSystem;

public enum ProgramIconCategory
{
    Main,
    Button,
    MiniButton
}
