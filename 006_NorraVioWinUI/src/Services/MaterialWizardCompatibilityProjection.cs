/*
 * Builds wizard definitions from the fixed wizard table. Each one is enabled only when the
 * capability registry holds an approved runtime mapping for a route with the same id, matched
 * case-insensitively. The table's Position order is kept.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

internal static class MaterialWizardCompatibilityProjection
{
    public static IReadOnlyList<MaterialWizardDefinition> GetDefinitions(
        IMaterialCapabilityRegistry registry)
    {
        // Collects the route id strings into a case-insensitive set, so a route "Fill-In-The-Gap"
        // enables wizard "fill-in-the-gap", and duplicate routes collapse.
        var runtimeRoutes = registry.GetAll()
            .Where(static capability => capability.HasApprovedRuntimeMapping)
            .Select(static capability => capability.RouteId.Value.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return new MaterialWizardCompatibilityProjectionData()
            .GetWizards()
            .Select(wizard => Clone(wizard, runtimeRoutes.Contains(wizard.Id)))
            .ToList();
    }

    /// <summary>
    /// Copies every listed property and replaces only IsEnabled, leaving the source entry
    /// unchanged. Properties the table never sets, such as SubjectArea, carry over as they are.
    /// </summary>
    private static MaterialWizardDefinition Clone(
        MaterialWizardDefinition source,
        bool isEnabled)
        => new()
        {
            Id = source.Id,
            Title = source.Title,
            Description = source.Description,
            SubjectArea = source.SubjectArea,
            Skill = source.Skill,
            Stage = source.Stage,
            SocialForm = source.SocialForm,
            ToolCategory = source.ToolCategory,
            Focus = source.Focus,
            ExampleText = source.ExampleText,
            PrimaryItemLabel = source.PrimaryItemLabel,
            PrimaryItemHelpText = source.PrimaryItemHelpText,
            UsesNumberOfItems = source.UsesNumberOfItems,
            NumberOfItemsLabel = source.NumberOfItemsLabel,
            UsesSecondaryNumberOfItems =
                source.UsesSecondaryNumberOfItems,
            SecondaryNumberOfItemsLabel =
                source.SecondaryNumberOfItemsLabel,
            SupportsSolutions = source.SupportsSolutions,
            SupportsDidacticRemarks = source.SupportsDidacticRemarks,
            Position = source.Position,
            IconText = source.IconText,
            IsEnabled = isEnabled
        };
}
