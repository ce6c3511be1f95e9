using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LlamaServerStandIn;

/// <summary>
/// Reads the output shape a prompt asks for in its own text, as a model following it would: a JSON
/// example after "... JSON only", or the "# Heading" lines of a sectioned plain-text request. A
/// heading whose description starts with "Optional" is left out.
/// </summary>
public static partial class PromptShape
{
    [GeneratedRegex(@"\bJSON(?:\s+object)?\s+only\b", RegexOptions.IgnoreCase)]
    private static partial Regex JsonOnlyPattern();

    [GeneratedRegex(@"sectioned plain text|plain-text sections", RegexOptions.IgnoreCase)]
    private static partial Regex SectionedPattern();

    [GeneratedRegex(@"^#{1,6}[ \t]+(\p{L}[\p{L}\p{N} /&'-]*?)[ \t]*:?$")]
    private static partial Regex HeadingPattern();

    /// <summary>The first non-empty JSON object written after the prompt's "JSON only" request, or null.</summary>
    public static JsonObject? JsonExample(string text)
    {
        var request = JsonOnlyPattern().Match(text);
        if (!request.Success)
        {
            return null;
        }

        for (var start = text.IndexOf('{', request.Index); start >= 0; start = text.IndexOf('{', start + 1))
        {
            if (ReadObject(text, start) is { Count: > 0 } example)
            {
                return example;
            }
        }

        return null;
    }

    /// <summary>The headings of a sectioned plain-text request in prompt order, or an empty list.</summary>
    public static IReadOnlyList<string> Headings(string text)
    {
        var headings = new List<string>();
        if (!SectionedPattern().IsMatch(text))
        {
            return headings;
        }

        var lines = text.Replace("\r\n", "\n").Split('\n').Select(line => line.Trim()).ToList();
        for (var index = 0; index < lines.Count; index++)
        {
            var match = HeadingPattern().Match(lines[index]);
            var description = lines.Skip(index + 1).FirstOrDefault(line => line.Length > 0) ?? string.Empty;
            if (match.Success
                && !description.StartsWith("Optional", StringComparison.OrdinalIgnoreCase)
                && !headings.Contains(match.Groups[1].Value, StringComparer.OrdinalIgnoreCase))
            {
                headings.Add(match.Groups[1].Value);
            }
        }

        return headings;
    }

    private static JsonObject? ReadObject(string text, int start)
    {
        var bytes = Encoding.UTF8.GetBytes(text[start..]);
        try
        {
            var reader = new Utf8JsonReader(bytes);
            return reader.Read() && reader.TrySkip()
                ? JsonNode.Parse(bytes.AsSpan(0, (int)reader.BytesConsumed)) as JsonObject
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
