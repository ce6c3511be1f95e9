/*
 * Extends the capability registry with lookups over wizard definitions: the visible ones, one by
 * id, and filters by category, tool type, status, input type, competence goal and sub-goal, and
 * subject profile, plus a text search. Implementations must also supply every inherited listing
 * and resolving member.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public interface IMaterialsStudioWizardRegistry : IMaterialCapabilityRegistry
{
    IReadOnlyList<MaterialsStudioWizardDefinition> GetVisible();
    /// <summary>
    /// The result is nullable, so callers must handle an id with no match.
    /// </summary>
    MaterialsStudioWizardDefinition? FindById(string id);
    IReadOnlyList<MaterialsStudioWizardDefinition> GetByCategory(DidacticCategory category);
    IReadOnlyList<MaterialsStudioWizardDefinition> GetByToolType(MaterialsStudioToolType toolType);
    IReadOnlyList<MaterialsStudioWizardDefinition> GetByStatus(WizardImplementationStatus status);
    IReadOnlyList<MaterialsStudioWizardDefinition> GetByMaterialInput(MaterialInputType materialInput);
    IReadOnlyList<MaterialsStudioWizardDefinition> GetByCompetenceGoal(CompetenceGoal competenceGoal);
    IReadOnlyList<MaterialsStudioWizardDefinition> GetByCompetenceSubGoal(string competenceSubGoal);
    IReadOnlyList<MaterialsStudioWizardDefinition> GetBySubjectProfile(string subjectProfile);
    IReadOnlyList<MaterialsStudioWizardDefinition> Search(string query);
}
