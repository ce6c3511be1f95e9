namespace NorraVio.WinUI.Services;

/// <summary>
/// Resolves common school term vocabulary. Teachers can type any custom
/// term — this provides autocomplete suggestions only.
/// </summary>
public sealed class TermSuggestionService
{
    /// <summary>
    /// Common school year terms for autocomplete suggestions.
    /// </summary>
    private static readonly string[] Terms =
    [
        "Full year",
        "Term 1", "Term 2", "Term 3",
        "Semester 1", "Semester 2",
        "Fall", "Winter", "Spring", "Summer",
        "Custom",
    ];

    /// <summary>
    /// Gets the common term vocabulary for autocomplete suggestions.
    /// </summary>
    public IReadOnlyList<string> GetTerms() => Terms;

    /// <summary>
    /// Gets the default term value ("Full year").
    /// </summary>
    public string GetDefaultTerm() => Terms[0];
}
