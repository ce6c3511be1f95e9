/*
 * Packs wizard choices into a job spec: trimmed instructions fill both the user and the expanded
 * fields, null text becomes empty, and missing context references become an empty array.
 */
using NorraVio.WinUI.Models.Creative;

namespace NorraVio.WinUI.Services.Creative;

public sealed class CreativeSpecBuilder
{
    public CreativeJobSpec Build(CreativeWizardDefinition wizard, string instructions, string language, string style, IReadOnlyList<string>? contextReferences = null)
    {
        return new()
        {
            WizardId = wizard.Id,
            ArtifactType = wizard.ArtifactType,
            UserInstructions = instructions?.Trim() ?? string.Empty,
            ExpandedInstructions = instructions?.Trim() ?? string.Empty,
            Language = language?.Trim() ?? string.Empty,
            Style = style?.Trim() ?? string.Empty,
            ContextReferences = contextReferences ?? Array.Empty<string>()
        };
    }
}
