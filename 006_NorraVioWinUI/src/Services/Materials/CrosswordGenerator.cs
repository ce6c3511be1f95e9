/*
 * Immutable records describing a crossword: each placed answer with its clue, start cell,
 * direction and number, plus student and solution grids as strings.
 */
namespace NorraVio.WinUI.Services.Materials;

public sealed record CrosswordEntry(
    string Answer,
    string Clue,
    int StartRow,
    int StartColumn,
    CrosswordDirection Direction,
    int Number);

public sealed record CrosswordLayout(
    IReadOnlyList<CrosswordEntry> Entries,
    string StudentGrid,
    string SolutionGrid);
