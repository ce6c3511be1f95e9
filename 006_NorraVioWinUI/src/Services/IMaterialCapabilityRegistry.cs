/*
 * Lists material wizard definitions in full or by group (runtime, roadmap and compatibility) and
 * projects them into legacy wizard definitions. It also lists aliases. Type ids and route ids are
 * resolved through two Try methods that return a bool and give the match in an out parameter.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public interface IMaterialCapabilityRegistry
{
    IReadOnlyList<MaterialsStudioWizardDefinition> GetAll();
    IReadOnlyList<MaterialsStudioWizardDefinition> GetRuntimeCapabilities();
    IReadOnlyList<MaterialsStudioWizardDefinition> GetRoadmapTaxonomy();
    IReadOnlyList<MaterialsStudioWizardDefinition> GetCompatibilityCapabilities();
    IReadOnlyList<MaterialWizardDefinition> GetLegacyWizardProjection();
    bool TryResolve(MaterialTypeId id, out MaterialCapabilityResolution resolution);
    bool TryResolveRoute(MaterialRouteId routeId, out MaterialWizardDefinition wizard);
    IReadOnlyList<MaterialIdAlias> GetAliases();
}
