namespace NorraVio.WinUI.Views;

/// <summary>
/// Names of context items and paths as one line for status texts and dialogs: line breaks, tabs and
/// runs of spaces become single spaces.
/// </summary>
public static class ContextDisplayHelpers
{
    public static string CleanDisplayText(string? text)
        => string.IsNullOrWhiteSpace(text)
            ? string.Empty
            : string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
