/*
 * Drives a document preview window by turning a list of output packages into bindable state: a
 * package selector, titles, a metadata summary and a filtered, ordered list of section items.
 * Selection enters through SelectedPackageOption or SelectPackage and lands in SelectedPackage,
 * whose setter rebuilds all display state and raises notifications for the derived flags and
 * visibilities. Copy, DOCX, PDF, snapshot PDF and print actions each work on the selected package
 * through injected services and report their outcome only through StatusText, catching exceptions
 * instead of rethrowing them. Initialize fills the collections; until it selects a package, the
 * actions find no selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorraVio.Models.DocumentOutput;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services.DocumentOutput;

namespace NorraVio.WinUI.ViewModels;

public sealed class DocumentOutputPreviewViewModel : ViewModelBase
{
    /// <summary>
    /// Services are stored as given and not null-checked here, so a missing one fails only when its
    /// action runs, and that action's catch turns the failure into a status message.
    /// </summary>
    private readonly DocumentOutputTextFormatter _textFormatter;
    private readonly ClipboardExportService _clipboardExportService;
    private readonly DocxExportService _docxExportService;
    private readonly PdfExportService _pdfExportService;
    private readonly DocumentSavePickerService _documentSavePickerService;
    private readonly DocumentExportFileNameHelper _fileNameHelper;
    private readonly IDocumentPrintService _documentPrintService;
    private readonly IDocumentPagedPreviewService _pagedPreviewService;
    /// <summary>
    /// Backing field for SelectedPackage; any change through the property setter rebuilds the whole
    /// preview.
    /// </summary>
    private DocumentOutputPackage? _selectedPackage;
    /// <summary>
    /// SelectPackage writes this field directly, bypassing the setter, so that syncing the selector
    /// does not call SelectPackage again.
    /// </summary>
    private DocumentOutputPreviewPackageOption? _selectedPackageOption;
    /// <summary>
    /// Initialize falls back to the same title when it is given a blank one.
    /// </summary>
    private string _windowTitle = "Document Preview";
    private string _previewTitle = "";
    private string _previewSubtitle = "";
    private string _metadataSummary = "";
    private string _statusText = "Preview ready.";

    public DocumentOutputPreviewViewModel(
        DocumentOutputTextFormatter textFormatter,
        ClipboardExportService clipboardExportService,
        DocxExportService docxExportService,
        PdfExportService pdfExportService,
        DocumentSavePickerService documentSavePickerService,
        DocumentExportFileNameHelper fileNameHelper,
        IDocumentPrintService documentPrintService,
        IDocumentPagedPreviewService pagedPreviewService)
    {
        _textFormatter = textFormatter;
        _clipboardExportService = clipboardExportService;
        _docxExportService = docxExportService;
        _pdfExportService = pdfExportService;
        _documentSavePickerService = documentSavePickerService;
        _fileNameHelper = fileNameHelper;
        _documentPrintService = documentPrintService;
        _pagedPreviewService = pagedPreviewService;
    }

    /// <summary>
    /// Packages and PackageOptions are filled together in Initialize, so they have the same order
    /// and count.
    /// </summary>
    public ObservableCollection<DocumentOutputPackage> Packages { get; } = new();

    public ObservableCollection<DocumentOutputPreviewPackageOption> PackageOptions { get; } = new();

    public ObservableCollection<DocumentOutputPreviewSectionItem> VisibleSections { get; } = new();

    public DocumentOutputPackage? SelectedPackage
    {
        get => _selectedPackage;
        private set
        {
            // The preview is rebuilt only when SetProperty reports a change, so assigning the same
            // package again does nothing.
            if (SetProperty(ref _selectedPackage, value))
            {
                RefreshSelectedPackageDisplay();
            }
        }
    }

    /// <summary>
    /// Alias with no backing field of its own; RefreshSelectedPackageDisplay raises its change
    /// notification.
    /// </summary>
    public DocumentOutputPackage? CurrentPackage => SelectedPackage;

    public DocumentOutputPreviewPackageOption? SelectedPackageOption
    {
        get => _selectedPackageOption;
        set
        {
            // A null option, for example from a cleared selector, leaves SelectedPackage
            // unchanged.
            if (SetProperty(ref _selectedPackageOption, value) && value is not null)
            {
                SelectPackage(value.Package);
            }
        }
    }

    public string WindowTitle
    {
        get => _windowTitle;
        private set => SetProperty(ref _windowTitle, value);
    }

    public string PreviewTitle
    {
        get => _previewTitle;
        private set => SetProperty(ref _previewTitle, value);
    }

    public string PreviewSubtitle
    {
        get => _previewSubtitle;
        private set
        {
            // The visibility is derived from this text and has no setter, so its notification must
            // be raised here.
            if (SetProperty(ref _previewSubtitle, value))
            {
                RaisePropertyChanged(nameof(PreviewSubtitleVisibility));
            }
        }
    }

    public string MetadataSummary
    {
        get => _metadataSummary;
        private set
        {
            if (SetProperty(ref _metadataSummary, value))
            {
                RaisePropertyChanged(nameof(MetadataVisibility));
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        set
        {
            if (SetProperty(ref _statusText, value))
            {
                RaisePropertyChanged(nameof(StatusVisibility));
            }
        }
    }

    /// <summary>
    /// An empty status hides the status area; Initialize clears the status after it selects a
    /// package.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility StatusVisibility =>
        string.IsNullOrWhiteSpace(StatusText) ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;

    public string SinglePackageLabel =>
        SelectedPackage is null ? "" : FormatAudienceLabel(SelectedPackage.Audience);

    public bool HasPackages => Packages.Count > 0;

    public bool HasSelectedPackage => SelectedPackage is not null;

    /// <summary>
    /// All five capabilities equal HasSelectedPackage and are refreshed together in
    /// RefreshSelectedPackageDisplay.
    /// </summary>
    public bool CanCopy => HasSelectedPackage;

    public bool CanExportDocx => HasSelectedPackage;

    public bool CanExportPdf => HasSelectedPackage;

    public bool CanPrint => HasSelectedPackage;

    public bool CanRefresh => HasSelectedPackage;

    /// <summary>
    /// The selector appears only with two or more options, and the single label only with exactly
    /// one, so neither shows with zero. Both read PackageOptions.Count, which raises no
    /// notification for them, so RaisePackageStateChanged must follow any change to the collection.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility PackageSelectorVisibility =>
        PackageOptions.Count > 1 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    public Microsoft.UI.Xaml.Visibility SinglePackageLabelVisibility =>
        PackageOptions.Count == 1 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    public Microsoft.UI.Xaml.Visibility PreviewSubtitleVisibility =>
        string.IsNullOrWhiteSpace(PreviewSubtitle) ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;

    public Microsoft.UI.Xaml.Visibility MetadataVisibility =>
        string.IsNullOrWhiteSpace(MetadataSummary) ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;

    /// <summary>
    /// SectionsVisibility and EmptyStateVisibility are complementary: exactly one of them is
    /// Visible at any time.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility SectionsVisibility =>
        VisibleSections.Count > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    public Microsoft.UI.Xaml.Visibility EmptyStateVisibility =>
        VisibleSections.Count == 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    /// <summary>
    /// Resets all collections and the selection before loading, so calling it again replaces the
    /// previous content instead of adding to it. Clearing SelectedPackage first also resets the
    /// titles and sections through its setter.
    /// </summary>
    public void Initialize(IReadOnlyList<DocumentOutputPackage> packages, string windowTitle)
    {
        Packages.Clear();
        PackageOptions.Clear();
        VisibleSections.Clear();
        SelectedPackage = null;

        WindowTitle = string.IsNullOrWhiteSpace(windowTitle) ? "Document Preview" : windowTitle.Trim();

        // Null entries in the input are skipped, so the option count can be lower than
        // packages.Count.
        foreach (var package in packages.Where(package => package is not null))
        {
            Packages.Add(package);
            PackageOptions.Add(new DocumentOutputPreviewPackageOption
            {
                Label = FormatAudienceLabel(package.Audience),
                Package = package
            });
        }

        // Package-count notifications are raised before selection, so the selector or the single
        // label is shown by the time the first package is displayed.
        RaisePackageStateChanged();
        // Selecting the first option runs SelectPackage through the option setter. With two
        // packages, the first one is previewed and the selector is visible.
        SelectedPackageOption = PackageOptions.FirstOrDefault();
        if (SelectedPackageOption is null)
        {
            SelectedPackage = null;
            StatusText = "There is no content to preview yet.";
            return;
        }

        StatusText = string.Empty;
    }

    public void SelectPackage(DocumentOutputPackage package)
    {
        // Assigning the package first rebuilds the preview; the option is synced afterwards.
        SelectedPackage = package;
        // Matching is by reference, not by value. A package that is not in PackageOptions leaves
        // the option null while the package is still previewed.
        if (!ReferenceEquals(SelectedPackageOption?.Package, package))
        {
            _selectedPackageOption = PackageOptions.FirstOrDefault(option => ReferenceEquals(option.Package, package));
            RaisePropertyChanged(nameof(SelectedPackageOption));
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task so callers can await it like the other
    /// actions.
    /// </summary>
    public Task CopySelectedToClipboardAsync()
    {
        if (SelectedPackage is null)
        {
            StatusText = "There is no content to export yet.";
            return Task.CompletedTask;
        }

        try
        {
            var plainText = _textFormatter.FormatPlainText(SelectedPackage);
            var didCopy = _clipboardExportService.CopyText(plainText, SelectedPackage.Provenance, out _);
            // A false result from the clipboard service and a thrown exception both produce the
            // same message.
            StatusText = didCopy ? "Copied to clipboard." : "Could not copy to clipboard.";
        }
        catch (Exception)
        {
            StatusText = "Could not copy to clipboard.";
        }

        return Task.CompletedTask;
    }

    public async Task ExportSelectedDocxAsync()
    {
        if (SelectedPackage is null)
        {
            StatusText = "There is no content to export yet.";
            return;
        }

        try
        {
            // The suggested name is built from the title and the audience suffix, for example
            // Teacher, Student or Documentation.
            var suggestedFileName = _fileNameHelper.CreateDocxFileName(
                SelectedPackage.Title,
                FormatAudienceSuffix(SelectedPackage.Audience));
            var savePath = await _documentSavePickerService.PickDocxSavePathAsync(suggestedFileName);
            // A blank path from the picker counts as a cancel, and the status says so instead of
            // reporting an error.
            if (string.IsNullOrWhiteSpace(savePath))
            {
                StatusText = "DOCX export canceled.";
                return;
            }

            var result = await _docxExportService.ExportAsync(SelectedPackage, savePath);
            // The service's own error text is preferred when it is not blank, and it is trimmed by
            // FirstNonEmpty.
            StatusText = result.Success
                ? "DOCX exported."
                : FirstNonEmpty(result.ErrorMessage, "Could not export DOCX.");
        }
        catch (Exception)
        {
            StatusText = "Could not export DOCX.";
        }
    }

    public async Task ExportSelectedPdfAsync()
    {
        if (SelectedPackage is null)
        {
            StatusText = "There is no content to export yet.";
            return;
        }

        try
        {
            var suggestedFileName = _fileNameHelper.CreatePdfFileName(
                SelectedPackage.Title,
                FormatAudienceSuffix(SelectedPackage.Audience));
            var savePath = await _documentSavePickerService.PickPdfSavePathAsync(suggestedFileName);
            if (string.IsNullOrWhiteSpace(savePath))
            {
                StatusText = "PDF export canceled.";
                return;
            }

            // Paper size and orientation are fixed. Only the formatting profile varies, chosen
            // from the package kind.
            var result = await _pdfExportService.ExportAsync(SelectedPackage, savePath, new DocumentPrintOptions
            {
                Audience = SelectedPackage.Audience,
                PaperSize = "A4",
                Orientation = "Portrait",
                FormattingProfile = ResolvePdfFormattingProfile(SelectedPackage)
            });
            // The page count is pluralized: 1 gives "PDF exported (1 page).", and 3 gives "PDF
            // exported (3 pages).".
            StatusText = result.Success
                ? $"PDF exported ({result.PageCount} page{(result.PageCount == 1 ? "" : "s")})."
                : FirstNonEmpty(result.ErrorMessage, "Could not export PDF.");
        }
        catch (Exception)
        {
            StatusText = "Could not export PDF.";
        }
    }

    /// <summary>
    /// Exports the given snapshot rather than the selected package; the package only supplies the
    /// suggested file name. Without a selection it returns without changing the status.
    /// </summary>
    public async Task ExportSnapshotPdfAsync(DocumentPreviewSnapshot snapshot)
    {
        if (SelectedPackage is null)
        {
            return;
        }

        try
        {
            var suggestedFileName = _fileNameHelper.CreatePdfFileName(
                SelectedPackage.Title,
                FormatAudienceSuffix(SelectedPackage.Audience));
            var savePath = await _documentSavePickerService.PickPdfSavePathAsync(suggestedFileName);
            if (string.IsNullOrWhiteSpace(savePath))
            {
                StatusText = "PDF export canceled.";
                return;
            }

            await _pagedPreviewService.ExportSnapshotPdfAsync(snapshot, savePath, CancellationToken.None);
            // The page count comes from the snapshot, not from a render result, because the
            // snapshot service returns no result here.
            StatusText = $"PDF exported ({snapshot.PageCount} page{(snapshot.PageCount == 1 ? "" : "s")}).";
        }
        catch
        {
            StatusText = "Could not export the displayed PDF snapshot.";
        }
    }

    public async Task PrintSelectedAsync()
    {
        if (SelectedPackage is null)
        {
            StatusText = "There is no content to print yet.";
            return;
        }

        try
        {
            // Set before the await so the message stays visible while the print service works.
            StatusText = "Preparing the shared paginated PDF for printing.";
            // Unlike PDF export, printing always uses the "Default" profile whatever the package
            // kind, and it skips the print preview.
            await _documentPrintService.PrintAsync(SelectedPackage, new DocumentPrintOptions
            {
                Audience = SelectedPackage.Audience,
                PaperSize = "A4",
                Orientation = "Portrait",
                FormattingProfile = "Default",
                ShowPreviewBeforePrint = false
            });
            StatusText = "Print-ready PDF opened in the system PDF viewer.";
        }
        catch (Exception)
        {
            StatusText = "Could not prepare the print-ready PDF.";
        }
    }

    /// <summary>
    /// Exact, case-sensitive matches on the kind. Any other value gets "Default", for example
    /// "lessonplan" in lower case.
    /// </summary>
    private static string ResolvePdfFormattingProfile(DocumentOutputPackage package)
    {
        return package.Kind switch
        {
            "LessonPlan" => "LessonPlanDocumentation",
            "Worksheet" => "CompactWorksheet",
            _ => "Default"
        };
    }

    private void RefreshSelectedPackageDisplay()
    {
        var package = SelectedPackage;
        // A package with a blank or missing title is shown as "Untitled document"; without a
        // Subtitle, the audience label becomes the subtitle.
        PreviewTitle = FirstNonEmpty(package?.Title, "Untitled document");
        PreviewSubtitle = FirstNonEmpty(package?.Subtitle, FormatAudienceLabel(package?.Audience));
        MetadataSummary = BuildMetadataSummary(package);

        VisibleSections.Clear();
        if (package is not null)
        {
            // The audience is normalized once, and that value is passed to every section
            // visibility check.
            var audience = DocumentOutputBuilder.NormalizeAudience(package.Audience);
            // Sections are ordered by SortOrder, and ties are broken by title ignoring case, so
            // "b" and "A" with equal SortOrder list "A" first.
            foreach (var section in package.Sections
                         .Where(section => DocumentOutputBuilder.IsVisibleForAudience(section, audience))
                         .OrderBy(section => section.SortOrder)
                         .ThenBy(section => section.Title, StringComparer.OrdinalIgnoreCase))
            {
                // Sections with no title, content or asset path would render as empty cards, so
                // they are dropped.
                if (string.IsNullOrWhiteSpace(section.Title)
                    && string.IsNullOrWhiteSpace(section.Content)
                    && string.IsNullOrWhiteSpace(section.OriginalAssetPath))
                {
                    continue;
                }

                VisibleSections.Add(MapSection(section));
            }
        }

        // These properties are computed from SelectedPackage or VisibleSections and have no
        // setters, so each one needs an explicit notification after a rebuild.
        RaisePropertyChanged(nameof(SinglePackageLabel));
        RaisePropertyChanged(nameof(HasSelectedPackage));
        RaisePropertyChanged(nameof(CanCopy));
        RaisePropertyChanged(nameof(CanExportDocx));
        RaisePropertyChanged(nameof(CanExportPdf));
        RaisePropertyChanged(nameof(CanPrint));
        RaisePropertyChanged(nameof(CanRefresh));
        RaisePropertyChanged(nameof(CurrentPackage));
        RaisePropertyChanged(nameof(SectionsVisibility));
        RaisePropertyChanged(nameof(EmptyStateVisibility));
    }

    private void RaisePackageStateChanged()
    {
        RaisePropertyChanged(nameof(HasPackages));
        RaisePropertyChanged(nameof(PackageSelectorVisibility));
        RaisePropertyChanged(nameof(SinglePackageLabelVisibility));
    }

    /// <summary>
    /// Maps a model section to a display item. A section counts as an image only by its file
    /// extension, compared without regard to case, so "scan.PNG" qualifies but "scan.pdf" does not.
    /// </summary>
    private static DocumentOutputPreviewSectionItem MapSection(DocumentOutputSection section)
    {
        var originalAssetPath = section.OriginalAssetPath;
        var isImage = !string.IsNullOrWhiteSpace(originalAssetPath)
            && new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp" }.Contains(Path.GetExtension(originalAssetPath), StringComparer.OrdinalIgnoreCase);

        return new DocumentOutputPreviewSectionItem
        {
            Title = FormatSectionTitle(section),
            KindLabel = FormatSectionKindLabel(section.Kind),
            Content = ResolvePreviewContent(section),
            PointsText = section.Points is > 0 ? $"{section.Points} Punkte" : "",
            SourceText = FormatSourceText(section),
            RenderProfileText = string.IsNullOrWhiteSpace(section.DocumentRenderProfile)
                ? ""
                : "Render profile: " + section.DocumentRenderProfile,
            OriginalAssetPath = isImage ? originalAssetPath : null,
            ImageWarningText = section.Kind == "SourceOriginal" && (!isImage || !File.Exists(originalAssetPath))
                ? "The original image could not be displayed."
                : string.Empty
        };
    }

    private static string ResolvePreviewContent(DocumentOutputSection section)
    {
        // Cleaned content wins whenever it is not blank. The fallback below applies only when
        // cleaning leaves nothing.
        var rawContent = DocumentStructuredRenderer.CleanForDisplay(section.Content, section.DocumentRenderProfile);
        if (!string.IsNullOrWhiteSpace(rawContent))
        {
            return rawContent;
        }

        // The three known source kinds stay blank. Any other kind that starts with "Source",
        // ignoring case, gets a notice; for example, "SourceAudio" gives "Unsupported source
        // section: SourceAudio".
        return section.Kind switch
        {
            "Source" or "SourceOriginal" or "SourceTranscript" => "",
            _ when section.Kind.StartsWith("Source", StringComparison.OrdinalIgnoreCase) => "Unsupported source section: " + section.Kind,
            _ => ""
        };
    }

    /// <summary>
    /// Emits one "Label: value" line per filled field, in a fixed order. With no filled fields it
    /// returns an empty string, which collapses MetadataVisibility.
    /// </summary>
    private static string BuildMetadataSummary(DocumentOutputPackage? package)
    {
        if (package is null)
        {
            return "";
        }

        var lines = new List<string>();
        AppendMetadataLine(lines, "Subject", package.Subject);
        AppendMetadataLine(lines, "Grade level", package.GradeLevel);
        AppendMetadataLine(lines, "Classroom", package.ClassroomName);
        AppendMetadataLine(lines, "Sequence", package.SequenceName);
        AppendMetadataLine(lines, "Lesson", package.LessonName);
        AppendMetadataLine(lines, "School year", package.SchoolYear);
        AppendMetadataLine(lines, "Learning objective", package.LearningObjective);

        return string.Join(Environment.NewLine, lines);
    }

    private static void AppendMetadataLine(List<string> lines, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            // Values are trimmed, so " Math " appears as "Subject: Math".
            lines.Add(label + ": " + value.Trim());
        }
    }

    private static string FormatSourceText(DocumentOutputSection section)
    {
        return "";
    }

    /// <summary>
    /// The title is used unless it is blank or equals the kind, ignoring case. Title "solution"
    /// with Kind "Solution" falls back to the kind label "Lösung".
    /// </summary>
    private static string FormatSectionTitle(DocumentOutputSection section)
    {
        return !string.IsNullOrWhiteSpace(section.Title) && !string.Equals(section.Title, section.Kind, StringComparison.OrdinalIgnoreCase)
            ? DocumentStructuredRenderer.FormatTitle(section.Title, section.Kind)
            : FormatSectionKindLabel(section.Kind);
    }

    private static string FormatSectionKindLabel(string? kind)
    {
        // Unlisted or null kinds are shown as "Section".
        return kind switch
        {
            "StudentContent" => "Aufgabe",
            "TeacherNotes" => "Teacher notes",
            "DidacticRemarks" => "Didaktische Hinweise",
            "LessonPhase" => "Lesson phase",
            "Metadata" => "Metadata",
            "Solution" => "Lösung",
            "Exercise" => "Übung",
            "Vocabulary" => "Fokus",
            "Warnings" => "Hinweise",
            "Homework" => "Homework",
            "Resources" => "Resources",
            "Feedback" => "Feedback",
            "FeedbackMetadata" => "Feedback metadata",
            "TeacherReviewedNotice" => "Teacher-reviewed feedback",
            "Instructions" => "Instructions",
            "Title" => "Title",
            "Source" => "Source",
            "SourceOriginal" => "Source original",
            "SourceTranscript" => "Source transcript",
            _ => "Section"
        };
    }

    /// <summary>
    /// Any normalized audience other than "Student" or "Documentation", including an empty one, is
    /// shown as the teacher version.
    /// </summary>
    private static string FormatAudienceLabel(string? audience)
    {
        return DocumentOutputBuilder.NormalizeAudience(audience ?? "") switch
        {
            "Student" => "Student Version",
            "Documentation" => "Documentation Version",
            _ => "Teacher Version"
        };
    }

    /// <summary>
    /// Uses the same mapping as FormatAudienceLabel, but yields the short suffix that export file
    /// names use.
    /// </summary>
    private static string FormatAudienceSuffix(string? audience)
    {
        return DocumentOutputBuilder.NormalizeAudience(audience ?? "") switch
        {
            "Student" => "Student",
            "Documentation" => "Documentation",
            _ => "Teacher"
        };
    }

    /// <summary>
    /// Returns the first argument that is not blank, trimmed, or an empty string if none qualifies.
    /// For example, ("  ", " A ", "B") gives "A".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return "";
    }
}
