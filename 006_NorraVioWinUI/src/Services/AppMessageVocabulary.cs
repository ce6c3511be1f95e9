namespace NorraVio.WinUI.Services;

/// <summary>
/// Shared status bar wording, so each operation reports the same sentence wherever it runs.
/// Changing a constant changes every screen that shows it.
/// </summary>
public static class AppMessageVocabulary
{
    public const string ContextManagerOpened = "Context Manager opened.";
    public const string ContextMoveCanceled = "Context item move canceled.";
    public const string MoveCanceled = "Move canceled.";
    public const string ImportCanceled = "Import canceled.";

    public const string FileAlreadyInWorkspace = "File is already in Workspace.";
    /// <summary>
    /// Pluralizes by count: 1 gives "Imported 1 file.", while 0 or 3 give "Imported 0 files." or
    /// "Imported 3 files.".
    /// </summary>
    public static string ImportedFiles(int count) => $"Imported {count} {(count == 1 ? "file" : "files")}.";

    public const string ReprocessingCompleteReviewRecommended = "Reprocessing complete. Review recommended.";

    public const string OriginalFileOpened = "Original file opened.";
    public const string OriginalFileCouldNotBeOpened = "Original file could not be opened.";

    public const string PreviewFitToView = "Preview fit to view.";
    public const string PreviewReset = "Preview reset.";

    /// <summary>
    /// The in-progress messages end with an ellipsis; the matching completed and failed messages
    /// end with a period.
    /// </summary>
    public const string GeneratingFeedbackDraft = "Generating feedback draft...";
    public const string FeedbackDraftGenerated = "Feedback draft generated.";
    public const string GeneratingMaterialReview = "Generating material review...";
    public const string MaterialReviewGenerated = "Material review generated.";
    public const string MaterialReviewCouldNotBeGenerated = "Material review could not be generated.";

    public const string CheckingExtractedText = "Checking extracted text...";
    public const string TextExtractionComplete = "Text extraction complete.";
    public const string TextExtractionCouldNotBeCompleted = "Text extraction could not be completed.";

    public const string SettingsSaved = "Settings saved.";
    public const string SettingsCouldNotBeSaved = "Settings could not be saved.";

    public const string ModelScanComplete = "Model scan complete.";
    public const string ModelScanCouldNotBeCompleted = "Model scan could not be completed.";
}
