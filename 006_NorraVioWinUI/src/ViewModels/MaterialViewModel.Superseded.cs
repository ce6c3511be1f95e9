namespace NorraVio.WinUI.ViewModels;

/// <summary>
/// A second copy of the draft snapshot record, with fields the view model's kept copy does not
/// have, from the first commit; kept out of the build.
/// </summary>
public sealed partial class MaterialViewModel
{
    /// <summary>
    /// Positional record, so two snapshots compare equal only when every field matches. Parts is a
    /// List, which compares by reference and can still be mutated after capture, so the snapshot is
    /// not deeply immutable.
    /// </summary>
    private sealed record MaterialDraftSnapshot(
        string Title,
        string Topic,
        string IdeasText,
        string ItemsText,
        string GeneratedDraft,
        List<MaterialDraftPartSnapshot> Parts,
        string MaterialIdeasText,
        string WizardSessionId,
        string MustHaveText,
        string MustNotHaveText,
        string LearningObjective,
        int NumberOfItems,
        int? SecondaryNumberOfItems,
        string GrammarFocus,
        string TaskMode,
        string Length,
        string Difficulty,
        string Tone,
        string DifferentiationLevel,
        string OutputFormat,
        string FocusOutputMode,
        bool ProduceDidacticRemarks,
        string YourLanguage,
        string StudentLanguage,
        string TargetLanguage,
        double? PointsPerAnswer,
        string LiveWizardId,
        string RegistryMicroWizardId,
        string IntendedSkeletonId,
        string SourceMaterialId,
        bool OpenAsCopy);
}
