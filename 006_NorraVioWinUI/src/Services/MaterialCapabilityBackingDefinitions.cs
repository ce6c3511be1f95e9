/*
 * Defines the built-in task wizards that back material capabilities, as one fixed catalogue. The
 * public Create builds the list, and a private overload fills in the fields that all entries
 * share. Most entries are hidden from the materials studio and exist only to route to live
 * wizards. Only one entry is marked as a prototype with a planned skeleton.
 */
using System.Collections.Generic;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

internal static class MaterialCapabilityBackingDefinitions
{
    /// <summary>
    /// Returns a new list of eight definitions on each call. Only the last three pass visible as
    /// true, so only they appear in the studio. Entries without a route id, such as "create-text",
    /// open the wizard with their own id. "text-comprehension-generator" instead opens
    /// "text-comprehension".
    /// </summary>
    public static IReadOnlyList<MaterialsStudioWizardDefinition> Create() =>
    [
        Create("create-text", "Create Text", "CreateText", visible: false, status: WizardImplementationStatus.Stable),
        Create("questions-to-text", "Questions to the Text", "QuestionsToText", skeletonId: "questions-to-text-v1", status: WizardImplementationStatus.Prototype),
        Create("differentiation-builder", "Differentiation Builder", "DifferentiationBuilder", visible: false, status: WizardImplementationStatus.Stable),
        Create("text-comprehension-generator", "Text Comprehension Generator", "TextComprehension", "text-comprehension", visible: false, status: WizardImplementationStatus.Stable),
        Create("listening-comprehension-generator", "Listening Comprehension Generator", "ListeningComprehension", "listening-comprehension", visible: false, status: WizardImplementationStatus.Stable),
        Create("creative-task", "Creative Task", "CreativeTask", "creative-task", true, status: WizardImplementationStatus.Stable),
        Create("visual-arts-interpretation", "Visual Arts Interpretation", "VisualArtsInterpretation", "visual-arts-interpretation", true, status: WizardImplementationStatus.Stable),
        Create("theatrical-interpretation", "Theatrical Interpretation", "TheatricalInterpretation", "theatrical-interpretation", true, status: WizardImplementationStatus.Stable)
    ];

    /// <summary>
    /// Every definition gets the same description, tool type, category, inputs, outputs and open
    /// behaviour. LiveWizardId falls back to the id when routeId is null. Keywords pair a fixed
    /// internal tag with the id.
    /// </summary>
    private static MaterialsStudioWizardDefinition Create(string id, string name, string taskType, string? routeId = null,
        bool visible = false, string? skeletonId = null,
        WizardImplementationStatus status = WizardImplementationStatus.Stable) => new()
    {
        Id = id,
        Name = name,
        Description = "Create or adapt a focused classroom task with guided options.",
        ToolType = MaterialsStudioToolType.TaskWizard,
        DidacticCategories = [DidacticCategory.TransformAndAdapt],
        TaskType = taskType,
        MaterialInputs = [MaterialInputType.Text, MaterialInputType.TopicOnly, MaterialInputType.ExistingMaterial],
        OutputTypes = [MaterialOutputType.StudentTask, MaterialOutputType.SolutionKey, MaterialOutputType.TeacherNotes],
        LiveWizardId = routeId ?? id,
        IntendedSkeletonId = skeletonId,
        OpenBehavior = WizardOpenBehavior.OpenLiveWizard,
        Status = status,
        IsVisibleInMaterialsStudio = visible,
        Keywords = ["internal backing generator", id]
    };
}
