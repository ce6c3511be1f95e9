/*
 * Strips internal marker lines and MaterialReference lines from generated worksheet text and
 * shortens long underscore runs; separately appends an empty markdown table as answer space, a
 * grid for drawing tasks or ruled rows for writing tasks. Both methods are stateless.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorraVio.WinUI.Infrastructure;

public static class WorksheetResponseSpace
{
    public const string InternalCandidateMarker = "This section was newly generated because no matching material candidate was found.";

    public static string Clean(string text)
    {
        var lines = text
            .Replace("\r\n", "\n")
            .Split('\n')
            .Where(line =>
                !line.Trim().Equals(InternalCandidateMarker, StringComparison.OrdinalIgnoreCase)
                && !Regex.IsMatch(line, @"^\s*MaterialReference:\s*[a-zA-Z0-9-]+\s*$", RegexOptions.IgnoreCase));

        // Lines are rejoined with Environment.NewLine, so "\r\n" input returns with the platform
        // newline; any run of 128 or more underscores, for example 200, becomes exactly 40.
        return Regex.Replace(string.Join(Environment.NewLine, lines), @"_{128,}", new string('_', 40));
    }

    public static string AddIfNeeded(string text)
    {
        // A pipe or a run of four underscores means answer space already exists, so nothing is
        // appended twice.
        if (text.Contains('|') || Regex.IsMatch(text, @"_{4,}")) return text;
        if (Regex.IsMatch(text, @"\b(zeichne|zeichnet|skizziere|skizziert|draw|sketch)\b", RegexOptions.IgnoreCase)
            && Regex.IsMatch(text, @"\b(kurven?|diagramm|diagram|graph|axes|achsen)\b", RegexOptions.IgnoreCase))
        {
            return text + "\n\n| y ↑ |   |   |   |   |   |\n| --- | --- | --- | --- | --- | --- |\n" + string.Concat(Enumerable.Repeat("|   |   |   |   |   |   |\n", 6)) + "| 0 |   |   |   |   | x → |";
        }
        if (Regex.IsMatch(text, @"\b(schreibe|schreibt|begründe|begründet|erkläre|erklärt|write|explain|justify)\b", RegexOptions.IgnoreCase))
        {
            return text + "\n\n|   |\n| --- |\n" + string.Concat(Enumerable.Repeat("|                                               |\n", 4));
        }
        return text;
    }
}
