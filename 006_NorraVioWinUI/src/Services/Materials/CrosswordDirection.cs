/*
 * Direction a crossword entry runs; Across is zero and so the default.
 */
namespace NorraVio.WinUI.Services.Materials;

public enum CrosswordDirection
{
    Across = 0,
    Down
}
