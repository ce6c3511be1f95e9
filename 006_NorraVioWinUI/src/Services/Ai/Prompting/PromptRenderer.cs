/*
 * Renders a spec's sections into one user-prompt string, each as an upper-cased title line
 * followed by its trimmed content, with a blank line between sections.
 */
using System.Text;
using NorraVio.WinUI.Services.Ai.Prompting.Profiles;

namespace NorraVio.WinUI.Services.Ai.Prompting;

public sealed class PromptRenderer
{
    public string RenderUserPrompt(MaterialPromptSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);

        var builder = new StringBuilder();
        // Names are already upper-cased before lookup, so the first section wins. For example "
        // Rules " and "RULES" both become "RULES", and the second is dropped.
        var seenSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var section in spec.Sections)
        {
            // Sections with a blank name or blank content are skipped and do not claim their name,
            // so a later non-empty section with that name still renders.
            if (string.IsNullOrWhiteSpace(section.Name) || string.IsNullOrWhiteSpace(section.Content))
            {
                continue;
            }

            var normalizedName = NormalizeSectionName(section.Name);
            if (!seenSections.Add(normalizedName))
            {
                continue;
            }

            // The separator goes only between sections, so the result has no leading blank lines.
            if (builder.Length > 0)
            {
                builder.AppendLine();
                builder.AppendLine();
            }

            builder.AppendLine(normalizedName);
            builder.Append(section.Content.Trim());
        }

        return builder.ToString();
    }

    private static string NormalizeSectionName(string name)
    {
        return name.Trim().ToUpperInvariant();
    }
}

public sealed record PromptSection(string Name, string Content);
