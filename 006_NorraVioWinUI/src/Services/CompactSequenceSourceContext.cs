/*
 * Cuts sequence source text down to a fixed character budget before it is sent for cloud sequence
 * generation. A blank source falls back to the trimmed and truncated summary with no header, and a
 * short source is sent whole under a header. A longer source is split into sentences, ordered by
 * priority, and packed until the budget runs out; the header is not counted toward the budget.
 */
using System.Text.RegularExpressions;

namespace NorraVio.WinUI.Services;

/// <summary>
/// Builds the bounded source context sent to cloud sequence generation.
/// The complete source remains persisted in Context Management; only its
/// chronological openings and durable numeric factors are carried here.
/// </summary>
public static class CompactSequenceSourceContext
{
    public const int MaximumCharacters = 2_400;

    public static string? Build(string? source, string? preparedSummary)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            if (string.IsNullOrWhiteSpace(preparedSummary))
            {
                return null;
            }

            var clean = preparedSummary.Trim();
            return clean.Length <= MaximumCharacters ? clean : clean[..MaximumCharacters];
        }

        var value = source.Trim();
        if (value.Length <= MaximumCharacters)
        {
            return $"Sequence source key information (compact):\n{value}";
        }

        // Splits after '.', '!' or '?' followed by whitespace, and at any run of line breaks.
        var sentences = Regex.Split(value, @"(?<=[.!?])\s+|[\r\n]+")
            .Where(static sentence => !string.IsNullOrWhiteSpace(sentence))
            .ToList();

        // Priority order is the first two sentences, any sentence containing a digit, the last
        // two, then the rest in order; Distinct keeps the first occurrence, so repeated identical
        // sentences appear once.
        var selected = sentences.Take(2)
            .Concat(sentences.Where(static sentence => sentence.Any(char.IsDigit)))
            .Concat(sentences.TakeLast(2))
            .Concat(sentences)
            .Distinct(StringComparer.Ordinal);

        var builder = new List<string>();
        var remaining = MaximumCharacters;
        foreach (var sentence in selected)
        {
            if (remaining <= 0)
            {
                break;
            }

            var text = sentence.Length <= remaining ? sentence : sentence[..remaining];
            builder.Add(text);
            // The +1 reserves the joining newline. Example: with 10 remaining, a 15-character
            // sentence is cut to 10 and remaining becomes -1, which ends the loop.
            remaining -= text.Length + 1;
        }

        return $"Sequence source key information (deterministic excerpt; full source retained in Context Management):\n{string.Join("\n", builder)}";
    }
}
