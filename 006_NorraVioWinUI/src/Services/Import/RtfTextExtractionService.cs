using System.Text;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public sealed class RtfTextExtractionService : ITextExtractionService
{
    /// <summary>
    /// Comparison ignores case, so "Notes.RTF" matches; a null path yields a null extension and
    /// returns false.
    /// </summary>
    public bool CanExtract(string? filePath)
    {
        try
        {
            return string.Equals(Path.GetExtension(filePath), ".rtf", StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public async Task<ImportedResourceExtraction> ExtractAsync(string filePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var rtf = await File.ReadAllTextAsync(filePath, Encoding.UTF8, cancellationToken);
        var extraction = new ImportedResourceExtraction
        {
            Method = "BasicRtfPlainText",
            ResultText = ExtractPlainText(rtf),
            IsAiGenerated = false
        };
        // Added unconditionally, so every RTF extraction carries at least this warning.
        extraction.Warnings.Add("RTF text extraction is basic and may not preserve all formatting.");
        if (string.IsNullOrWhiteSpace(extraction.ResultText))
        {
            extraction.Warnings.Add("The file did not contain readable text.");
        }

        return extraction;
    }

    private static string ExtractPlainText(string rtf)
    {
        var builder = new StringBuilder();
        // Zero means text is being emitted; otherwise it holds the group depth where a skipped
        // destination began, and output resumes when that group closes.
        var ignoredDepth = 0;
        var groupDepth = 0;
        var skipNextFallbackChars = 0;

        for (var index = 0; index < rtf.Length; index++)
        {
            var current = rtf[index];
            if (current == '{')
            {
                groupDepth++;
                continue;
            }

            if (current == '}')
            {
                // Trace "{\fonttbl{\f0 Arial;}}": the first brace gives depth 1, \fonttbl sets
                // ignoredDepth to 1, the inner group goes to 2 and back to 1, and the last brace
                // matches ignoredDepth, resets it to 0 and returns depth to 0.
                if (ignoredDepth == groupDepth)
                {
                    ignoredDepth = 0;
                }
                // Clamped so unbalanced closing braces cannot drive the depth negative.
                groupDepth = Math.Max(0, groupDepth - 1);
                continue;
            }

            if (current != '\\')
            {
                if (ignoredDepth == 0)
                {
                    if (skipNextFallbackChars > 0)
                    {
                        skipNextFallbackChars--;
                    }
                    else
                    {
                        builder.Append(current);
                    }
                }

                continue;
            }

            // A lone trailing backslash is dropped.
            if (index + 1 >= rtf.Length)
            {
                continue;
            }

            var next = rtf[index + 1];
            if (next is '\\' or '{' or '}')
            {
                if (ignoredDepth == 0)
                {
                    builder.Append(next);
                }
                index++;
                continue;
            }

            // A hex escape is one byte decoded as Latin-1: \'e9 becomes 'é'. The index skips the
            // quote and both digits even when the digits fail to parse, and skips fewer when the
            // text ends early.
            if (next == '\'')
            {
                if (index + 3 < rtf.Length &&
                    byte.TryParse(rtf.Substring(index + 2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var decodedByte) &&
                    ignoredDepth == 0)
                {
                    if (skipNextFallbackChars > 0)
                    {
                        skipNextFallbackChars--;
                    }
                    else
                    {
                        builder.Append(Encoding.Latin1.GetString(new[] { decodedByte }));
                    }
                }

                index += Math.Min(3, rtf.Length - index - 1);
                continue;
            }

            // Control symbols are a backslash followed by one non-letter character.
            if (!char.IsLetter(next))
            {
                if (ignoredDepth == 0)
                {
                    // A backslash followed by an asterisk marks an optional destination, so its
                    // whole group is skipped; other unlisted symbols are consumed and produce
                    // nothing.
                    if (next == '*')
                    {
                        ignoredDepth = groupDepth;
                    }
                    else if (next == '~')
                    {
                        builder.Append(' ');
                    }
                    else if (next == '_')
                    {
                        builder.Append('-');
                    }
                    else if (next is '\r' or '\n')
                    {
                        builder.AppendLine();
                    }
                }

                index++;
                continue;
            }

            var wordStart = index + 1;
            var wordEnd = wordStart;
            while (wordEnd < rtf.Length && char.IsLetter(rtf[wordEnd]))
            {
                wordEnd++;
            }

            var word = rtf[wordStart..wordEnd];
            var numberEnd = wordEnd;
            if (numberEnd < rtf.Length && (rtf[numberEnd] == '-' || char.IsDigit(rtf[numberEnd])))
            {
                numberEnd++;
                while (numberEnd < rtf.Length && char.IsDigit(rtf[numberEnd]))
                {
                    numberEnd++;
                }
            }

            var numberText = rtf[wordEnd..numberEnd];
            if (numberEnd < rtf.Length && rtf[numberEnd] == ' ')
            {
                numberEnd++;
            }

            if (IsIgnoredDestination(word))
            {
                ignoredDepth = groupDepth;
            }
            else if (ignoredDepth == 0)
            {
                AppendControlWord(builder, word, numberText, ref skipNextFallbackChars);
            }

            // The loop's increment then lands on the first character after the word, its number
            // and its delimiter.
            index = numberEnd - 1;
        }

        return NormalizeExtractedText(builder.ToString());
    }

    private static void AppendControlWord(StringBuilder builder, string word, string numberText, ref int skipNextFallbackChars)
    {
        switch (word)
        {
            case "par":
            case "line":
                builder.AppendLine();
                break;
            case "tab":
                builder.Append('\t');
                break;
            case "emdash":
                builder.Append('-');
                break;
            case "endash":
                builder.Append('-');
                break;
            case "bullet":
                builder.Append("* ");
                break;
            // Values above 32767 are written as signed 16-bit numbers, so adding 65536 recovers
            // them: -4064 becomes 61472. Exactly one fallback character is skipped afterwards.
            case "u" when int.TryParse(numberText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var codePoint):
                if (codePoint < 0)
                {
                    codePoint += 65536;
                }

                // Math.Min keeps the char cast in range; surrogate values are dropped because
                // char.ConvertFromUtf32 rejects them.
                if (codePoint >= 0 && codePoint <= 0x10FFFF && !char.IsSurrogate((char)Math.Min(codePoint, 0xFFFF)))
                {
                    builder.Append(char.ConvertFromUtf32(codePoint));
                }

                skipNextFallbackChars = 1;
                break;
        }
    }

    /// <summary>
    /// These destinations hold metadata or embedded data, not body text.
    /// </summary>
    private static bool IsIgnoredDestination(string word) =>
        word is "fonttbl" or "colortbl" or "stylesheet" or "info" or "pict" or "object" or "header" or "footer";

    /// <summary>
    /// Each line's whitespace runs collapse to single spaces, runs of blank lines collapse to one,
    /// and leading blank lines vanish because previousWasBlank starts true. Example: "  a\t b\n\n\n
    /// c" becomes "a b", one blank line, then "c".
    /// </summary>
    private static string NormalizeExtractedText(string text)
    {
        var lines = text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(line => string.Join(" ", line.Split(null as char[], StringSplitOptions.RemoveEmptyEntries)).Trim())
            .ToList();

        var builder = new StringBuilder();
        var previousWasBlank = true;
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                if (!previousWasBlank)
                {
                    builder.AppendLine();
                    previousWasBlank = true;
                }
            }
            else
            {
                builder.AppendLine(line);
                previousWasBlank = false;
            }
        }

        // Trim removes the trailing newline left by the final AppendLine.
        return builder.ToString().Trim();
    }
}
