/*
 * Toggles a pair of open and close markers around a selected range and returns the new text
 * together with the selection to restore. Three cases are tried in order: the selection already
 * includes the markers, the markers sit just outside it, or neither, in which case it is wrapped.
 * An invalid range returns the source unchanged.
 */
using System;

namespace NorraVio.WinUI.Services;

public static class SourceSelectionFormatting
{
    public static Edit Toggle(
        string source,
        int start,
        int length,
        string open,
        string close)
    {
        // Comparing against source.Length - length instead of start + length keeps the bounds
        // check from overflowing.
        if (start < 0 || length <= 0 || start > source.Length - length)
        {
            return new Edit(source, start, length);
        }

        var selected = source.Substring(start, length);
        // The length check stops a selection such as "**" from counting as wrapped by "**" and
        // "**" when the markers would overlap.
        if (selected.StartsWith(open, StringComparison.Ordinal) &&
            selected.EndsWith(close, StringComparison.Ordinal) &&
            selected.Length >= open.Length + close.Length)
        {
            var unwrapped = selected[open.Length..^close.Length];
            var text = source.Remove(start, length).Insert(start, unwrapped);
            return new Edit(text, start, unwrapped.Length);
        }

        if (start >= open.Length &&
            start + length + close.Length <= source.Length &&
            source.AsSpan(start - open.Length, open.Length).SequenceEqual(open) &&
            source.AsSpan(start + length, close.Length).SequenceEqual(close))
        {
            // The closing marker is removed first, so the opening marker's index is still valid
            // for the second Remove.
            var text = source
                .Remove(start + length, close.Length)
                .Remove(start - open.Length, open.Length);
            // In "a**b**c" with "b" selected at 3, the result is "abc" with the selection moved to
            // 1, length 1.
            return new Edit(text, start - open.Length, length);
        }

        var insertedText = open + selected + close;
        // Wrapping "b" in "abc" with "**" gives "a**b**c" and a selection starting at 3, so the
        // same word stays selected.
        return new Edit(
            source.Remove(start, length).Insert(start, insertedText),
            start + open.Length,
            length);
    }

    public sealed record Edit(string Text, int SelectionStart, int SelectionLength);
}
