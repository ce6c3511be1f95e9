/*
 * Declares private immutable record types nested in the view model that carry wizard display text,
 * a text-comprehension task-type decision and a saved material draft. Because they are records,
 * two instances with equal property values compare as equal. The draft snapshot gives most of its
 * settings default values, so a caller that leaves them out gets, for example, NumberOfItems 8 and
 * SecondaryNumberOfItems 4.
 */
using System.Collections.Generic;
namespace NorraVio.WinUI.ViewModels;
public sealed partial class MaterialViewModel : ViewModelBase
{
    private sealed partial record FillInTheGapStructuredDraftPipelineResult;
    /// <summary>
    /// A readonly record struct is a value type, so assigning it copies all eight fields, and
    /// equality compares every field.
    /// </summary>
    private readonly record struct MicroWizardDisplay(
        string Title,
        string Description,
        string ExampleText,
        string PrimaryItemLabel,
        string PrimaryItemHelpText,
        string NumberOfItemsLabel,
        bool UsesNumberOfItems,
        string MaterialType);
    /// <summary>
    /// Nothing here stops both skeleton flags from being true at once, so callers must decide which
    /// one wins.
    /// </summary>
    private sealed record TextComprehensionTaskResolution(
        string Raw,
        string ResolvedTaskType,
        string Reason,
        bool SelectedForTrueFalseSkeleton,
        bool SelectedForShortAnswerSkeleton);
    private sealed partial record MaterialDraftSnapshot(
        string Title,
        string Topic,
        string IdeasText,
        string ItemsText,
        string GeneratedDraft,
        List<MaterialDraftPartSnapshot> Parts,
        string? MaterialIdeasText = null,
        string? WizardSessionId = null,
        string? MustHaveText = null,
        string? MustNotHaveText = null,
        string? LearningObjective = null,
        int NumberOfItems = 8,
        int? SecondaryNumberOfItems = 4,
        string? GrammarFocus = null,
        string? TaskMode = null,
        string Length = "Medium",
        string Difficulty = "Standard",
        string Tone = "Clear and simple",
        string DifferentiationLevel = "Standard",
        string OutputFormat = "Student page + solution + didactic remarks",
        string FocusOutputMode = "Auto",
        bool ProduceDidacticRemarks = true,
        string YourLanguage = "Inherit from Classroom",
        string StudentLanguage = "Inherit from Classroom",
        string TargetLanguage = "Inherit from Classroom",
        double? PointsPerAnswer = null,
        string? LiveWizardId = null,
        string? RegistryMicroWizardId = null,
        string? IntendedSkeletonId = null,
        string? SourceMaterialId = null,
        bool OpenAsCopy = false);
}
