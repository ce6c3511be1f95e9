/*
 * Turns each definition's legacy ids into aliases pointing at that definition's own id, sorted
 * case-insensitively by legacy id. A legacy id is skipped when it is itself some definition's id,
 * or when either id fails MaterialTypeId.TryCreate.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

internal static class MaterialCapabilityAliasRegistry
{
    public static IReadOnlyList<MaterialIdAlias> Build(IReadOnlyList<MaterialsStudioWizardDefinition> definitions)
    {
        var canonical = new HashSet<string>(definitions.Select(item => item.Id), StringComparer.OrdinalIgnoreCase);
        var pairs = definitions
            .SelectMany(definition => definition.LegacyIds.Select(legacyId => (LegacyId: legacyId, CanonicalId: definition.Id)))
            .Where(pair => !canonical.Contains(pair.LegacyId))
            .Where(pair => MaterialTypeId.TryCreate(pair.LegacyId, out _) && MaterialTypeId.TryCreate(pair.CanonicalId, out _));

        return pairs
            .GroupBy(pair => pair.LegacyId, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Select(pair => pair.CanonicalId).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
            .Select(group => new MaterialIdAlias(group.Key, new MaterialTypeId(group.First().CanonicalId), null))
            .OrderBy(alias => alias.LegacyId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
