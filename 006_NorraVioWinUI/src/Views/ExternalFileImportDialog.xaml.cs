/*
 * Shows a content dialog for importing one external file: the user picks a title, resource type
 * and placement, and the dialog turns those into an ImportedResourceRequest. The constructor fills
 * the labels and combo boxes from the path and the caller's defaults. After that,
 * UpdateProcessingAvailability resets the buttons, media checkbox and note whenever the type,
 * placement or checkbox changes. The primary button builds the request and asks
 * ExternalFileImportProcessPolicy whether to process after import; the secondary button builds it
 * with processing switched off. Callers read Request and ProcessAfterImport once the dialog has
 * closed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.Views;

public sealed partial class ExternalFileImportDialog : ContentDialog
{
    private readonly string _filePath;

    /// <summary>
    /// CreateRequest replaces this only when the title is valid, so a dialog closed any other way
    /// leaves the empty default instance.
    /// </summary>
    public ImportedResourceRequest Request { get; private set; } = new();

    public ExternalFileImportDialog(
        string filePath,
        ImportedResourcePlacement defaultPlacement,
        ImportedResourceType defaultType)
    {
        _filePath = filePath;
        // Must run before any named control below is touched, because those fields are assigned by
        // InitializeComponent.
        InitializeComponent();

        FileNameTextBlock.Text = $"File: {GetFileName(filePath)}";
        TitleTextBox.Text = GetDefaultTitle(filePath);
        // The label depends on the extension: .docx gets the embedded-images wording, media
        // extensions get the original-media wording, and everything else gets the generic wording.
        IncludeMediaAssetsCheckBox.Content = Path.GetExtension(filePath).Equals(".docx", StringComparison.OrdinalIgnoreCase)
            ? "Include embedded images for optional analysis"
            : IsMediaFile(filePath)
                ? "Store original media for later AI analysis"
                : "Include images/media for later AI analysis";
        TypeComboBox.ItemsSource = TypeOptions;
        PlacementComboBox.ItemsSource = PlacementOptions;
        // An unmatched default type falls back to the last option (Other), and an unmatched
        // placement falls back to the first (Workspace), which are the same fallbacks
        // CreateRequest uses.
        TypeComboBox.SelectedItem = TypeOptions.FirstOrDefault(option => option.Value == defaultType) ?? TypeOptions[^1];
        PlacementComboBox.SelectedItem = PlacementOptions.FirstOrDefault(option => option.Value == defaultPlacement) ?? PlacementOptions[0];
        // Called directly so the note and buttons match the initial selections before the user
        // changes anything.
        UpdateStudentWorkNote();
        UpdateProcessingAvailability();
        // Checkbox toggles must re-run the availability logic because, for PDF and Word files, the
        // checkbox decides the button texts.
        IncludeMediaAssetsCheckBox.Checked += (_, _) => UpdateProcessingAvailability();
        IncludeMediaAssetsCheckBox.Unchecked += (_, _) => UpdateProcessingAvailability();
    }

    /// <summary>
    /// Only the button handlers set this, so it stays false if the dialog is dismissed with Close.
    /// </summary>
    public bool ProcessAfterImport { get; private set; }

    /// <summary>
    /// Order matters: the constructor uses the last entry as the fallback type.
    /// </summary>
    private static IReadOnlyList<ImportDialogOption<ImportedResourceType>> TypeOptions { get; } =
    [
        new("Source", ImportedResourceType.Source),
        new("Activity", ImportedResourceType.Activity),
        new("Curriculum", ImportedResourceType.Curriculum),
        new("Background information", ImportedResourceType.BackgroundInformation),
        new("Student work", ImportedResourceType.StudentWork),
        new("Assessment template", ImportedResourceType.AssessmentTemplate),
        new("Solution or expectation", ImportedResourceType.SolutionOrExpectation),
        new("Assessment standard", ImportedResourceType.AssessmentStandard),
        new("Rubric", ImportedResourceType.Rubric),
        new("Other", ImportedResourceType.Other)
    ];

    /// <summary>
    /// Order matters: the constructor uses the first entry as the fallback placement.
    /// </summary>
    private static IReadOnlyList<ImportDialogOption<ImportedResourcePlacement>> PlacementOptions { get; } =
    [
        new("Workspace", ImportedResourcePlacement.Workspace),
        new("Classroom", ImportedResourcePlacement.Classroom),
        new("Sequence", ImportedResourcePlacement.Sequence),
        new("Lesson", ImportedResourcePlacement.Lesson),
        new("Materials", ImportedResourcePlacement.Materials),
        new("Evaluation", ImportedResourcePlacement.Evaluation)
    ];

    private void TypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateStudentWorkNote();
        UpdateProcessingAvailability();
    }

    private void PlacementComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateProcessingAvailability();

    private void ContentDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        CreateRequest(args);
        var capability = App.Services.GetRequiredService<ContextFileProcessingService>().GetCapability(_filePath);
        // importAndProcess is passed as true for the primary button, leaving the final
        // decision to the policy and the file's capability.
        ProcessAfterImport = ExternalFileImportProcessPolicy.ShouldProcessAfterImport(Request, importAndProcess: true, capability);
    }

    private void ContentDialog_SecondaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Import only never processes, whatever the policy would say.
        ProcessAfterImport = false;
        CreateRequest(args);
    }

    private void CreateRequest(ContentDialogButtonClickEventArgs args)
    {
        // Trims the title, so a whitespace-only title counts as empty; args.Cancel then keeps the
        // dialog open with the validation message shown.
        var title = TitleTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(title))
        {
            ValidationTextBlock.Text = "Enter a title before importing.";
            ValidationTextBlock.Visibility = Visibility.Visible;
            args.Cancel = true;
            return;
        }

        var type = (TypeComboBox.SelectedItem as ImportDialogOption<ImportedResourceType>)?.Value ?? ImportedResourceType.Other;
        var placement = (PlacementComboBox.SelectedItem as ImportDialogOption<ImportedResourcePlacement>)?.Value ?? ImportedResourcePlacement.Workspace;
        Request = new ImportedResourceRequest
        {
            FilePath = _filePath,
            TitleOverride = title,
            Type = type,
            Placement = placement,
            Sensitivity = type == ImportedResourceType.StudentWork ? ImportedResourceSensitivity.Sensitive : ImportedResourceSensitivity.Normal,
            IncludeMediaAssets = IncludeMediaAssetsCheckBox.IsChecked == true
        };
    }

    private void UpdateStudentWorkNote()
    {
        var type = (TypeComboBox.SelectedItem as ImportDialogOption<ImportedResourceType>)?.Value ?? ImportedResourceType.Other;
        StudentWorkStorageNoteTextBlock.Visibility = type == ImportedResourceType.StudentWork
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Has three branches: PDF and Word files follow fixed rules and return early, files the
    /// service reports as AlreadyText get a plain Import, and everything else is gated by
    /// CanOfferImportAndProcess.
    /// </summary>
    private void UpdateProcessingAvailability()
    {
        var type = (TypeComboBox.SelectedItem as ImportDialogOption<ImportedResourceType>)?.Value ?? ImportedResourceType.Other;
        var placement = (PlacementComboBox.SelectedItem as ImportDialogOption<ImportedResourcePlacement>)?.Value ?? ImportedResourcePlacement.Workspace;
        var capability = App.Services.GetRequiredService<ContextFileProcessingService>().GetCapability(_filePath);
        var isAllowedTypePlacement = ExternalFileImportProcessPolicy.CanOfferImportAndProcess(type, placement, capability);
        var extension = Path.GetExtension(_filePath).ToLowerInvariant();
        if (extension is ".pdf" or ".docx" or ".doc")
        {
            // True for .pdf as well as .docx, because it only excludes .doc.
            var isDocx = extension != ".doc";
            // For example, a .docx of type Source placed in Lesson can process, but the same file
            // as StudentWork, or placed in Evaluation, cannot, and the checkbox is disabled.
            var legacyWordCanProcess = isDocx && type != ImportedResourceType.StudentWork && placement != ImportedResourcePlacement.Evaluation;
            var includeMedia = legacyWordCanProcess && IncludeMediaAssetsCheckBox.IsChecked == true;

            PrimaryButtonText = includeMedia ? "Import and Process" : "Import";
            // An empty text hides the ContentDialog's secondary button, so "Import only" appears
            // only when processing with media is on.
            SecondaryButtonText = includeMedia ? "Import only" : string.Empty;
            IsPrimaryButtonEnabled = true;
            DefaultButton = ContentDialogButton.Primary;
            // The checkbox is hidden for .doc, and for .pdf and .docx it stays visible but may be
            // disabled.
            IncludeMediaAssetsCheckBox.Visibility = extension == ".doc" ? Visibility.Collapsed : Visibility.Visible;
            IncludeMediaAssetsCheckBox.IsEnabled = legacyWordCanProcess;
            ProcessingUnavailableTextBlock.Text = extension switch
            {
                ".docx" => "Word text is immediately available. With the checkbox selected, Import and Process offers image analysis after saving; Import only leaves it pending. AI results require review.",
                ".doc" => "Legacy .doc text extraction is unavailable. Import stores a reference only. Save the file as .docx to import its text and images.",
                _ => "Import the PDF and extract its selectable text. Scanned pages can be processed and reviewed from Context Management."
            };
            ProcessingUnavailableTextBlock.Visibility = Visibility.Visible;
            // Returning here skips the policy branch, so for these three extensions the primary
            // button is always enabled.
            return;
        }

        if (capability == ContextFileProcessingCapability.AlreadyText)
        {
            PrimaryButtonText = "Import";
            SecondaryButtonText = string.Empty;
            IsPrimaryButtonEnabled = true;
            DefaultButton = ContentDialogButton.Primary;
            IncludeMediaAssetsCheckBox.Visibility = Visibility.Collapsed;
            ProcessingUnavailableTextBlock.Text = "Text is extracted and saved automatically. No additional processing or AI review is required.";
            ProcessingUnavailableTextBlock.Visibility = Visibility.Visible;
        }
        else
        {
            // This branch changes only enablement, the default button and note visibility; the
            // button texts and checkbox keep whatever values they already had.
            IsPrimaryButtonEnabled = isAllowedTypePlacement;
            // When the primary button is disabled, Enter falls to the Close button instead.
            DefaultButton = isAllowedTypePlacement ? ContentDialogButton.Primary : ContentDialogButton.Close;
            ProcessingUnavailableTextBlock.Visibility = isAllowedTypePlacement ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private static string GetDefaultTitle(string filePath)
    {
        // A path ending in a separator gives an empty name and falls back to "External file", as
        // does a path that Path rejects with ArgumentException.
        try { var title = Path.GetFileNameWithoutExtension(filePath); return string.IsNullOrWhiteSpace(title) ? "External file" : title; }
        catch (ArgumentException) { return "External file"; }
    }

    private static string GetFileName(string filePath)
    {
        // Falls back to the whole path string when no file name can be taken from it.
        try { var name = Path.GetFileName(filePath); return string.IsNullOrWhiteSpace(name) ? filePath : name; }
        catch (ArgumentException) { return filePath; }
    }

    private static bool IsMediaFile(string filePath)
    {
        try
        {
            // GetExtension includes the leading dot, and lowercasing lets ".JPG" match the
            // patterns below.
            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            return extension is ".png" or ".jpg" or ".jpeg" or ".webp" or ".mp3" or ".mp4" or ".wav" or ".m4a" or ".ogg" or ".webm" or ".mov";
        }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Pairs a display label with its enum value; the combo boxes hold these, and code reads the
    /// selection back through Value.
    /// </summary>
    private sealed record ImportDialogOption<T>(string Label, T Value);
}
