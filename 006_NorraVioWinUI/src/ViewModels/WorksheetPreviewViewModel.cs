/*
 * Backs a worksheet preview window: it loads a worksheet either from the repositories or from an
 * in-memory snapshot passed in navigation, copies each section and fills it from any referenced
 * material, and exposes the results for binding. InitializeAsync must run first; it clears all
 * collections, loads, sets the display flags and rebuilds VisibleSections, the filtered list the
 * view shows, while Sections keeps every resolved copy. The ShowSolutions and ShowTeacherNotes
 * setters rebuild that list when they change. Export, print, clipboard and package preview actions
 * each build a document package from the current properties and Sections on every call, and report
 * their outcome through StatusText.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using NorraVio.Models;
using NorraVio.Models.DocumentOutput;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.WinUI.Services.Materials;

using WorksheetDocumentPackageService = NorraVio.WinUI.Services.DocumentOutput.WorksheetDocumentPackageService;
using WorksheetOutputSnapshot = NorraVio.WinUI.Services.DocumentOutput.WorksheetOutputSnapshot;

namespace NorraVio.WinUI.ViewModels;

public sealed class WorksheetPreviewViewModel : ViewModelBase
{
    /// <summary>
    /// Collaborators injected through the constructor; all are readonly and none is replaced after
    /// construction.
    /// </summary>
    private readonly TeachingWorksheetRepository _worksheetRepository;
    private readonly WorksheetSectionRepository _sectionRepository;
    private readonly WorksheetExportTextFormatter _exportTextFormatter;
    private readonly WorksheetSourceReferenceRepository _sourceReferenceRepository;
    private readonly WorksheetDocumentPackageService _worksheetPackageService;
    private readonly DocumentOutputTextFormatter _documentOutputTextFormatter;
    private readonly ClipboardExportService _clipboardExportService;
    private readonly DocxExportService _docxExportService;
    private readonly PdfExportService _pdfExportService;
    private readonly DocumentSavePickerService _documentSavePickerService;
    private readonly DocumentExportFileNameHelper _documentExportFileNameHelper;
    private readonly DocumentOutputPreviewService _documentOutputPreviewService;
    private readonly IDocumentPrintService _documentPrintService;
    private readonly MaterialRepository _materialRepository;
    private readonly MaterialPartRepository _materialPartRepository;
    private readonly MaterialPackageBuilder _materialPackageBuilder;
    /// <summary>
    /// Stays null until InitializeAsync assigns it from the navigation parameter; the persisted
    /// load falls back to the worksheet's own id when it is blank.
    /// </summary>
    private string _returnWorksheetId;
    private bool _showSolutions;
    private bool _showTeacherNotes;
    /// <summary>
    /// Taken from the stored worksheet or the snapshot parameter and passed into every document
    /// package; the on-screen preview does not read it.
    /// </summary>
    private bool _includeSources;
    private bool _hasSections;
    /// <summary>
    /// Messages gathered while resolving referenced materials during a load; cleared at the start
    /// of InitializeAsync, and only their count reaches the user, in StatusText.
    /// </summary>
    private readonly List<string> _resolutionWarnings = new();
    private string _worksheetId = "";
    private string _title = "Untitled worksheet";
    private string _worksheetType = "Worksheet";
    private string _learningObjectives = "";
    private string _evaluationObjectives = "";
    private string _emptyStateText = "No worksheet sections to preview yet.";
    private string _statusText = "Preview ready.";

    /// <summary>
    /// Resolved copies of every loaded section, including solution and teacher-note sections;
    /// exports and the clipboard read this list, while the view binds VisibleSections.
    /// </summary>
    public ObservableCollection<WorksheetSection> Sections { get; } = new();

    public ObservableCollection<WorksheetSourceReference> SourceReferences { get; } = new();

    /// <summary>
    /// Filtered list rebuilt from Sections by RebuildVisibleSections; any direct edit is lost on
    /// the next rebuild.
    /// </summary>
    public ObservableCollection<WorksheetPreviewSectionItem> VisibleSections { get; } = new();

    public WorksheetPreviewViewModel(
        TeachingWorksheetRepository worksheetRepository,
        WorksheetSectionRepository sectionRepository,
        WorksheetSourceReferenceRepository sourceReferenceRepository,
        WorksheetExportTextFormatter exportTextFormatter,
        WorksheetDocumentPackageService worksheetPackageService,
        DocumentOutputTextFormatter documentOutputTextFormatter,
        ClipboardExportService clipboardExportService,
        DocxExportService docxExportService,
        PdfExportService pdfExportService,
        DocumentSavePickerService documentSavePickerService,
        DocumentExportFileNameHelper documentExportFileNameHelper,
        DocumentOutputPreviewService documentOutputPreviewService,
        IDocumentPrintService documentPrintService,
        MaterialRepository materialRepository,
        MaterialPartRepository materialPartRepository,
        MaterialPackageBuilder materialPackageBuilder)
    {
        _worksheetRepository = worksheetRepository;
        _sectionRepository = sectionRepository;
        _sourceReferenceRepository = sourceReferenceRepository;
        _exportTextFormatter = exportTextFormatter;
        _worksheetPackageService = worksheetPackageService;
        _documentOutputTextFormatter = documentOutputTextFormatter;
        _clipboardExportService = clipboardExportService;
        _docxExportService = docxExportService;
        _pdfExportService = pdfExportService;
        _documentSavePickerService = documentSavePickerService;
        _documentExportFileNameHelper = documentExportFileNameHelper;
        _documentOutputPreviewService = documentOutputPreviewService;
        _documentPrintService = documentPrintService;
        _materialRepository = materialRepository;
        _materialPartRepository = materialPartRepository;
        _materialPackageBuilder = materialPackageBuilder;
    }

    public string PageTitle => "Worksheet Preview";

    public string WorksheetId
    {
        get => _worksheetId;
        private set => SetProperty(ref _worksheetId, value);
    }

    public string ReturnWorksheetId
    {
        get => _returnWorksheetId;
        private set => SetProperty(ref _returnWorksheetId, value);
    }

    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    public string WorksheetType
    {
        get => _worksheetType;
        private set => SetProperty(ref _worksheetType, value);
    }

    public string LearningObjectives
    {
        get => _learningObjectives;
        private set
        {
            // The dependent visibility is raised only when SetProperty reports a change, so
            // bindings to LearningObjectivesVisibility refresh together with the text.
            if (SetProperty(ref _learningObjectives, value))
            {
                RaisePropertyChanged(nameof(LearningObjectivesVisibility));
            }
        }
    }

    public string EvaluationObjectives
    {
        get => _evaluationObjectives;
        private set
        {
            if (SetProperty(ref _evaluationObjectives, value))
            {
                RaisePropertyChanged(nameof(EvaluationObjectivesVisibility));
            }
        }
    }

    public bool ShowSolutions
    {
        get => _showSolutions;
        set
        {
            // Rebuilds the filtered list only when the flag actually changes; setting the same
            // value does nothing, which is why InitializeAsync also rebuilds explicitly.
            if (SetProperty(ref _showSolutions, value))
            {
                RebuildVisibleSections();
            }
        }
    }

    public bool ShowTeacherNotes
    {
        get => _showTeacherNotes;
        set
        {
            if (SetProperty(ref _showTeacherNotes, value))
            {
                RebuildVisibleSections();
            }
        }
    }

    public bool HasSections
    {
        get => _hasSections;
        private set
        {
            // Both visibility properties derive from this flag, so each change must announce them
            // or the bound panels keep their previous visibility.
            if (SetProperty(ref _hasSections, value))
            {
                RaisePropertyChanged(nameof(EmptyStateVisibility));
                RaisePropertyChanged(nameof(SectionsVisibility));
            }
        }
    }

    public string EmptyStateText
    {
        get => _emptyStateText;
        private set => SetProperty(ref _emptyStateText, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Whitespace-only objectives count as empty and collapse their block.
    /// </summary>
    public Visibility LearningObjectivesVisibility =>
        string.IsNullOrWhiteSpace(LearningObjectives) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility EvaluationObjectivesVisibility =>
        string.IsNullOrWhiteSpace(EvaluationObjectives) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility EmptyStateVisibility => HasSections ? Visibility.Collapsed : Visibility.Visible;

    public Visibility SectionsVisibility => HasSections ? Visibility.Visible : Visibility.Collapsed;

    public Task InitializeAsync(WorksheetPreviewNavigationParameter parameter)
    {
        // Everything is cleared first, so reusing this view model with a new parameter starts from
        // empty collections and no earlier warnings.
        Sections.Clear();
        SourceReferences.Clear();
        VisibleSections.Clear();
        _resolutionWarnings.Clear();
        // Assigned before loading so LoadPersistedWorksheet can keep it, or replace a blank value
        // with the worksheet id.
        ReturnWorksheetId = parameter.ReturnWorksheetId;
        // The stored worksheet is read only when an id is given and no section list came with the
        // parameter; a parameter carrying sections, even with an id, is loaded as a snapshot.
        if (!string.IsNullOrWhiteSpace(parameter.WorksheetId) && parameter.Sections is null)
        {
            LoadPersistedWorksheet(parameter.WorksheetId);
        }
        else
        {
            LoadSnapshot(parameter);
        }

        // Tests and exams open with solutions shown, other types with them hidden; teacher notes
        // always start hidden.
        ShowSolutions = IsAssessmentType(WorksheetType);
        ShowTeacherNotes = false;
        // Called explicitly because the flag setters rebuild only on a change; if both flags
        // already had these values, VisibleSections would stay empty after the clear above.
        RebuildVisibleSections();
        // Warnings come from ResolveReferencedMaterial during the load; for example two
        // dropped-placeholder notes give "Preview ready with 2 worksheet material warning(s).".
        StatusText = _resolutionWarnings.Count == 0
            ? "Preview ready."
            : $"Preview ready with {_resolutionWarnings.Count} worksheet material warning(s).";
        // All work above runs synchronously, so a completed task is returned.
        return Task.CompletedTask;
    }

    public void BackToEditor()
    {
        // Only sets a hint; nothing is closed or navigated from here.
        StatusText = "Close this preview window to return to the editor.";
    }

    public Task ExportStudentVersionPdfAsync()
    {
        // Audience and file-name suffix are both "Student"; the file-name helper combines the
        // suffix with the package title.
        return ExportWorksheetVersionPdfAsync(
            "Student",
            "Student",
            "Student PDF exported.",
            "Could not export Student PDF.");
    }

    public Task ExportTeacherVersionPdfAsync()
    {
        return ExportWorksheetVersionPdfAsync(
            "Teacher",
            "Teacher",
            "Teacher PDF exported.",
            "Could not export Teacher PDF.");
    }

    public Task ExportStudentVersionDocxAsync()
    {
        return ExportWorksheetVersionDocxAsync(
            "Student",
            "Student",
            "Student DOCX exported.",
            "Could not export DOCX.");
    }

    public Task ExportTeacherVersionDocxAsync()
    {
        // Both DOCX variants share the same generic failure text, so the status does not say which
        // audience failed.
        return ExportWorksheetVersionDocxAsync(
            "Teacher",
            "Teacher",
            "Teacher DOCX exported.",
            "Could not export DOCX.");
    }

    public void ExportOdfPlaceholder()
    {
        // Only reports that this format is unavailable; no package is built and no file is
        // written.
        StatusText = "ODF export will be added later.";
    }

    public void ExportDocumentationPlaceholder()
    {
        StatusText = "Documentation export will be added later.";
    }

    public async Task OpenPackagePreviewAsync()
    {
        // Both audiences are built so the preview window receives the student and the teacher
        // package together.
        var packages = new[]
        {
            BuildWorksheetDocumentPackage("Student"),
            BuildWorksheetDocumentPackage("Teacher")
        };

        // Preview is refused only when both packages are empty; a single empty package still goes
        // to the preview.
        if (packages.All(package => package.Sections.Count == 0))
        {
            StatusText = "There is no content to export yet.";
            return;
        }

        // No try/catch surrounds this, so a failure in building or showing the preview propagates
        // to the caller and StatusText keeps its previous value.
        await _documentOutputPreviewService.ShowPreviewAsync(packages, "Worksheet Package Preview");
        StatusText = "Package preview opened.";
    }

    public Task PrintStudentVersionAsync()
    {
        return PrintWorksheetVersionAsync(
            "Student",
            "Student print preview opened.",
            "Could not open student print preview.");
    }

    public Task PrintTeacherVersionAsync()
    {
        return PrintWorksheetVersionAsync(
            "Teacher",
            "Teacher print preview opened.",
            "Could not open teacher print preview.");
    }

    public void ExportClipboard()
    {
        try
        {
            // Formats directly from the view model's fields and the full Sections list with the
            // current display flags, unlike the audience copies, which go through a document
            // package and pass its provenance to the clipboard.
            var text = _exportTextFormatter.FormatPlainText(
                Title,
                WorksheetType,
                LearningObjectives,
                EvaluationObjectives,
                Sections,
                ShowSolutions,
                ShowTeacherNotes);

            // The out detail is discarded; success or failure is shown only as a fixed message,
            // and a thrown exception ends in the same failure text.
            bool copied = _clipboardExportService.CopyText(text, out _);
            StatusText = copied ? "Worksheet copied to clipboard." : "Could not copy worksheet to clipboard.";
        }
        catch (Exception)
        {
            StatusText = "Could not copy worksheet to clipboard.";
        }
    }

    public void CopyStudentVersionToClipboard()
    {
        CopyAudienceVersionToClipboard(
            "Student",
            "Student version copied to clipboard.",
            "Could not copy worksheet to clipboard.");
    }

    public void CopyTeacherVersionToClipboard()
    {
        CopyAudienceVersionToClipboard(
            "Teacher",
            "Teacher version copied to clipboard.",
            "Could not copy worksheet to clipboard.");
    }

    private void CopyAudienceVersionToClipboard(string audience, string successMessage, string failureMessage)
    {
        try
        {
            // A fresh package is built for the audience each time; there is no empty-package check
            // here, so an empty rendering is still copied.
            var package = BuildWorksheetDocumentPackage(audience);
            var text = _documentOutputTextFormatter.FormatPlainText(package);
            bool copied = _clipboardExportService.CopyText(
                text,
                package.Provenance,
                out _);

            StatusText = copied ? successMessage : failureMessage;
        }
        catch (Exception)
        {
            StatusText = failureMessage;
        }
    }

    private async Task ExportWorksheetVersionDocxAsync(
        string audience,
        string suffix,
        string successMessage,
        string failureMessage)
    {
        try
        {
            var package = BuildWorksheetDocumentPackage(audience);
            // An empty package stops before the save picker opens, so the user is not asked for a
            // path when nothing would be written.
            if (package.Sections.Count == 0)
            {
                StatusText = "There is no content to export yet.";
                return;
            }

            var suggestedFileName = _documentExportFileNameHelper.CreateDocxFileName(package.Title, suffix);
            var savePath = await _documentSavePickerService.PickDocxSavePathAsync(suggestedFileName);
            // A blank path means the picker was dismissed; this is reported as a cancellation, not
            // a failure.
            if (string.IsNullOrWhiteSpace(savePath))
            {
                StatusText = "DOCX export canceled.";
                return;
            }

            var result = await _docxExportService.ExportAsync(package, savePath);
            // The service's own error text wins when it is non-blank, trimmed by FirstNonEmpty;
            // otherwise the fixed failure message is shown.
            StatusText = result.Success ? successMessage : FirstNonEmpty(result.ErrorMessage, failureMessage);
        }
        catch (Exception)
        {
            // Any exception here, including a cancellation, ends in the fixed failure message; the
            // PDF path treats cancellation separately.
            StatusText = failureMessage;
        }
    }

    private async Task ExportWorksheetVersionPdfAsync(
        string audience,
        string suffix,
        string successMessage,
        string failureMessage)
    {
        try
        {
            var package = BuildWorksheetDocumentPackage(audience);
            if (package.Sections.Count == 0)
            {
                StatusText = "There is no content to export yet.";
                return;
            }

            var suggestedFileName = _documentExportFileNameHelper.CreatePdfFileName(package.Title, suffix);
            var savePath = await _documentSavePickerService.PickPdfSavePathAsync(suggestedFileName);
            if (string.IsNullOrWhiteSpace(savePath))
            {
                StatusText = "PDF export canceled.";
                return;
            }

            var result = await _pdfExportService.ExportAsync(package, savePath);
            StatusText = result.Success ? successMessage : FirstNonEmpty(result.ErrorMessage, failureMessage);
        }
        catch (OperationCanceledException)
        {
            // This catch must precede the general one; a cancelled export reports the same text as
            // a dismissed picker.
            StatusText = "PDF export canceled.";
        }
        catch (Exception)
        {
            StatusText = failureMessage;
        }
    }

    private async Task PrintWorksheetVersionAsync(
        string audience,
        string successMessage,
        string failureMessage)
    {
        try
        {
            var package = BuildWorksheetDocumentPackage(audience);
            if (package.Sections.Count == 0)
            {
                StatusText = "There is no content to print yet.";
                return;
            }

            // Options are fixed to A4 portrait with the default profile and a preview before
            // printing; only the audience varies.
            await _documentPrintService.ShowPrintPreviewAsync(
                package,
                new DocumentPrintOptions
                {
                    Audience = audience,
                    PaperSize = "A4",
                    Orientation = "Portrait",
                    FormattingProfile = "Default",
                    ShowPreviewBeforePrint = true
                });

            // Success means the preview call returned, not that anything was printed.
            StatusText = successMessage;
        }
        catch (Exception)
        {
            StatusText = failureMessage;
        }
    }

    private DocumentOutputPackage BuildWorksheetDocumentPackage(string audience)
    {
        // A fresh worksheet object and new lists are built on every call, so the package reflects
        // the current properties, and later changes to the Sections collection do not alter the
        // lists of a package already built.
        var worksheet = BuildWorksheetSnapshot();
        return _worksheetPackageService.BuildWorksheetDocumentOutputPackage(
            new WorksheetOutputSnapshot(
                worksheet,
                Sections.ToList(),
                _includeSources,
                SourceReferences.ToList(),
                "WorksheetPreviewSnapshot"),
            audience);
    }

    private TeachingWorksheet BuildWorksheetSnapshot()
    {
        // Blank fields get the same defaults the loaders use and blank objectives become null.
        // When WorksheetId is blank, a new 32-character hex id in Guid "N" format is generated on
        // each call, so separately built student and teacher packages get different ids;
        // timestamps are the current UTC time, not stored values.
        return new TeachingWorksheet
        {
            Id = string.IsNullOrWhiteSpace(WorksheetId) ? Guid.NewGuid().ToString("N") : WorksheetId,
            Title = string.IsNullOrWhiteSpace(Title) ? "Untitled worksheet" : Title,
            WorksheetType = string.IsNullOrWhiteSpace(WorksheetType) ? "Worksheet" : WorksheetType,
            LearningObjectives = string.IsNullOrWhiteSpace(LearningObjectives) ? null : LearningObjectives,
            EvaluationObjectives = string.IsNullOrWhiteSpace(EvaluationObjectives) ? null : EvaluationObjectives,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    private void LoadPersistedWorksheet(string worksheetId)
    {
        var worksheet = _worksheetRepository.GetById(worksheetId);
        // A missing worksheet still yields a titled but empty preview; the id is trimmed and
        // reused as the return id when none was given.
        if (worksheet is null)
        {
            WorksheetId = worksheetId.Trim();
            ReturnWorksheetId = string.IsNullOrWhiteSpace(ReturnWorksheetId) ? WorksheetId : ReturnWorksheetId;
            Title = "Worksheet unavailable";
            WorksheetType = "Worksheet";
            LearningObjectives = "";
            EvaluationObjectives = "";
            EmptyStateText = "This worksheet could not be loaded.";
            return;
        }

        WorksheetId = worksheet.Id;
        ReturnWorksheetId = string.IsNullOrWhiteSpace(ReturnWorksheetId) ? worksheet.Id : ReturnWorksheetId;
        Title = string.IsNullOrWhiteSpace(worksheet.Title) ? "Untitled worksheet" : worksheet.Title;
        WorksheetType = string.IsNullOrWhiteSpace(worksheet.WorksheetType) ? "Worksheet" : worksheet.WorksheetType;
        LearningObjectives = worksheet.LearningObjectives ?? "";
        EvaluationObjectives = worksheet.EvaluationObjectives ?? "";
        // The stored flag decides whether sources go into exported packages.
        _includeSources = worksheet.IncludeSources;
        // Source references are added as the repository returns them, without copying.
        foreach (var source in _sourceReferenceRepository.GetWorksheetSources(worksheet.Id))
        {
            SourceReferences.Add(source);
        }

        // Ordered by SortOrder alone; equal orders keep repository order because OrderBy is
        // stable. Each section is copied before resolution, so resolution changes only the copy.
        foreach (var section in _sectionRepository
            .GetByWorksheetId(worksheet.Id)
            .OrderBy(section => section.SortOrder))
        {
            Sections.Add(CloneAndResolveSection(section));
        }
    }

    private void LoadSnapshot(WorksheetPreviewNavigationParameter parameter)
    {
        // A null id becomes empty, which makes BuildWorksheetSnapshot generate an id for each
        // package.
        WorksheetId = parameter.WorksheetId ?? "";
        // Reassigned from the parameter even though InitializeAsync already did, so a snapshot
        // keeps whatever return id it was given, null included.
        ReturnWorksheetId = parameter.ReturnWorksheetId;
        Title = string.IsNullOrWhiteSpace(parameter.Title) ? "Untitled worksheet" : parameter.Title.Trim();
        WorksheetType = string.IsNullOrWhiteSpace(parameter.WorksheetType) ? "Worksheet" : parameter.WorksheetType.Trim();
        LearningObjectives = parameter.LearningObjectives ?? "";
        EvaluationObjectives = parameter.EvaluationObjectives ?? "";
        _includeSources = parameter.IncludeSources;

        foreach (var source in parameter.SourceReferences ?? new List<WorksheetSourceReference>())
        {
            SourceReferences.Add(source);
        }

        // Missing lists count as empty. Ties in SortOrder are broken by title ignoring case:
        // orders 1 "beta", 1 "Alpha" and 0 "Intro" load as Intro, Alpha, beta.
        foreach (var section in (parameter.Sections ?? new List<WorksheetSection>())
            .OrderBy(section => section.SortOrder)
            .ThenBy(section => section.Title, StringComparer.OrdinalIgnoreCase))
        {
            Sections.Add(CloneAndResolveSection(section));
        }
    }

    private void RebuildVisibleSections()
    {
        VisibleSections.Clear();
        // Sections are re-sorted by SortOrder, and with the stable sort the load order decides
        // ties; each item is built with the current flags.
        foreach (var section in Sections
            .Where(ShouldShowSection)
            .OrderBy(section => section.SortOrder))
        {
            VisibleSections.Add(new WorksheetPreviewSectionItem(section, ShowSolutions, ShowTeacherNotes));
        }

        // Example: three sections, one of type Solution, with solutions hidden give two items and
        // HasSections true.
        HasSections = VisibleSections.Count > 0;
        // The empty text tells apart a worksheet with no sections from one whose sections are all
        // hidden by the flags.
        EmptyStateText = Sections.Count == 0
            ? "No worksheet sections to preview yet."
            : "All sections are hidden by the current display options.";
    }

    private bool ShouldShowSection(WorksheetSection section)
    {
        // Type names compare ignoring case, so "solution" is gated too; any other type, null
        // included, is always shown.
        if (string.Equals(section.SectionType, "Solution", StringComparison.OrdinalIgnoreCase))
        {
            return ShowSolutions;
        }

        if (string.Equals(section.SectionType, "Teacher Notes", StringComparison.OrdinalIgnoreCase))
        {
            return ShowTeacherNotes;
        }

        return true;
    }

    private WorksheetSection CloneAndResolveSection(WorksheetSection section)
    {
        // Copies the stored fields one by one; the display fields are not copied and are filled
        // only by ResolveReferencedMaterial when the material is found. A new stored field on
        // WorksheetSection must be added here or the preview drops it.
        var preview = new WorksheetSection
        {
            Id = section.Id,
            WorksheetId = section.WorksheetId,
            SortOrder = section.SortOrder,
            SectionType = section.SectionType,
            Title = section.Title,
            Instructions = section.Instructions,
            Content = section.Content,
            MaterialId = section.MaterialId,
            Points = section.Points,
            ItemLimit = section.ItemLimit,
            ItemSelection = section.ItemSelection,
            SolutionReferenceId = section.SolutionReferenceId,
            SolutionReference = section.SolutionReference,
            CreatedAt = section.CreatedAt,
            UpdatedAt = section.UpdatedAt
        };

        ResolveReferencedMaterial(preview);
        return preview;
    }

    private void ResolveReferencedMaterial(WorksheetSection section)
    {
        // Sections without a material id keep their own content and get no display fields.
        if (string.IsNullOrWhiteSpace(section.MaterialId))
        {
            return;
        }

        var material = _materialRepository.GetById(section.MaterialId);
        // A material id that no longer resolves is handled the same way: the copy stays as stored.
        if (material is null)
        {
            return;
        }

        // Student text falls back from the builder's student-facing content to the summary and
        // then to the full content text, trimmed; solution text falls back from the material parts
        // to the section's own reference.
        var parts = _materialPartRepository.GetByMaterialId(material.Id).ToList();
        var studentContent = FirstNonEmpty(
            _materialPackageBuilder.ResolveStudentFacingContent(material, parts),
            material.SummaryText,
            material.ContentText);
        var solutionContent = FirstNonEmpty(
            _materialPackageBuilder.ResolveSolutionContent(parts),
            section.SolutionReference);
        // A selection exists when ItemLimit is positive or ItemSelection has text; a null or zero
        // limit with a blank selection means the full material.
        var hasSelection = (section.ItemLimit is > 0) || !string.IsNullOrWhiteSpace(section.ItemSelection);
        var bridgeMovedToInstructions = false;

        if (hasSelection)
        {
            // Slices student and solution text down to the chosen items; the result also carries
            // the counts and warnings used below.
            var sliced = MaterialItemSelectionService.ApplySelection(
                studentContent,
                solutionContent,
                section.ItemLimit,
                section.ItemSelection);

            // Short non-numbered local text is treated as a lead-in and appended to Instructions
            // on a new line; Instructions "Work alone." plus Content "Use the table below."
            // becomes two lines, and the content slot is then freed for the slice.
            if (!string.IsNullOrWhiteSpace(section.Content) && LooksLikeShortBridgingInstruction(section.Content))
            {
                section.Instructions = string.IsNullOrWhiteSpace(section.Instructions)
                    ? section.Content.Trim()
                    : section.Instructions.TrimEnd() + Environment.NewLine + section.Content.Trim();
                bridgeMovedToInstructions = true;
            }

            // The slice replaces local content when there is none, when the lead-in was moved out,
            // or when the local text looks generated or placeholder.
            if (string.IsNullOrWhiteSpace(section.Content) || bridgeMovedToInstructions || ShouldIgnoreLocalContentForReferencedMaterial(
                section.Content,
                studentContent,
                sliced,
                preferReferencedContent: true))
            {
                section.Content = sliced.StudentContent;
                // A drop warning is recorded only when the slice left some content.
                if (!string.IsNullOrWhiteSpace(section.Content)
                    && sliced.StudentPlaceholderItemsDropped > 0)
                {
                    AddResolutionWarning(
                        section,
                        $"{sliced.StudentPlaceholderItemsDropped} placeholder item(s) were dropped.");
                }
            }

            // With a selection, the sliced solution always replaces the section's reference, even
            // when the slice is empty.
            section.SolutionReference = sliced.SolutionContent;
            foreach (var warning in sliced.Warnings)
            {
                AddResolutionWarning(section, warning);
            }

            // Points default to the number of selected items only when none were set: ItemLimit 4
            // with four items found gives Points 4, while an explicit 10 is kept.
            if (section.Points is null && sliced.SelectedItemCount > 0)
            {
                section.Points = sliced.SelectedItemCount;
            }
        }
        else if (string.IsNullOrWhiteSpace(section.Content) || ShouldIgnoreLocalContentForReferencedMaterial(
            section.Content,
            studentContent,
            sliced: null,
            preferReferencedContent: false))
        {
            // Without a selection, the full student text replaces local content only when that is
            // blank or looks generated or placeholder; the item-count rules do not apply because
            // no slice exists.
            section.Content = studentContent;
        }

        // Without a selection, the resolved solution, which may be the section's own trimmed
        // reference, is written back; a blank result changes nothing.
        if (!hasSelection && !string.IsNullOrWhiteSpace(solutionContent))
        {
            section.SolutionReference = solutionContent;
        }

        // Only a null id is filled, with the first Solution part that has content, or it stays
        // null when none has; an existing id, even an empty one, is kept.
        if (section.SolutionReferenceId is null)
        {
            var solutionPart = parts.FirstOrDefault(part =>
                string.Equals(part.PartKind, "Solution", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(part.Content));
            section.SolutionReferenceId = solutionPart?.Id;
        }

        // Display fields are computed last so they reflect the final Points, selection and
        // solution; MaterialContentDisplay reads MaterialDisplayTitle, so the title must be set
        // first.
        section.MaterialDisplayTitle = FirstNonEmpty(material.Title, "Referenced material");
        section.ItemsDisplay = BuildItemsDisplay(section);
        section.MaterialContentDisplay = BuildMaterialContentDisplay(section);
        section.PointsDisplay = section.Points is null ? "" : section.Points.Value.ToString();
        section.SolutionStatusDisplay = string.IsNullOrWhiteSpace(section.SolutionReferenceId)
            && string.IsNullOrWhiteSpace(section.SolutionReference)
                ? "No solution"
                : "Solution linked";
    }

    private void AddResolutionWarning(WorksheetSection section, string warning)
    {
        // Blank warnings are skipped; others are prefixed with the section title, e.g. "Reading: 2
        // placeholder item(s) were dropped.".
        if (string.IsNullOrWhiteSpace(warning))
        {
            return;
        }

        var title = FirstNonEmpty(section.Title, "Untitled section");
        _resolutionWarnings.Add(title + ": " + warning.Trim());
    }

    private static bool ShouldIgnoreLocalContentForReferencedMaterial(
        string localContent,
        string referencedStudentContent,
        MaterialItemSelectionResult? sliced,
        bool preferReferencedContent)
    {
        // Blank content returns false because both callers test for blank content themselves.
        if (string.IsNullOrWhiteSpace(localContent))
        {
            return false;
        }

        // Checks run in order and the first match wins; a single placeholder line such as "3. ..."
        // is enough to discard the whole local text.
        if (ContainsPlaceholderOnlyNumberedItem(localContent))
        {
            return true;
        }

        if (LooksLikeGeneratedMaterialCopy(localContent, referencedStudentContent))
        {
            return true;
        }

        // The item-count rules apply only when a slice selected at least one student item.
        if (sliced is null || sliced.StudentItemsSelected <= 0)
        {
            return false;
        }

        var localItems = MaterialItemSelectionService.CountDetectedItems(localContent);
        // When the referenced slice is preferred, any detected local item list gives way to it.
        if (preferReferencedContent && localItems > 0)
        {
            return true;
        }
        // Local content with no more items than were selected is kept.
        if (localItems <= sliced.StudentItemsSelected)
        {
            return false;
        }

        var normalizedLocal = NormalizeForComparison(localContent);
        var normalizedReferenced = NormalizeForComparison(referencedStudentContent);
        return normalizedReferenced.Length > 0
            && normalizedLocal.Length > 0
            && normalizedReferenced.Contains(normalizedLocal, StringComparison.Ordinal);
    }

    private static bool LooksLikeGeneratedMaterialCopy(string localContent, string referencedStudentContent)
    {
        var normalizedLocal = NormalizeForComparison(localContent);
        // Checks run on normalized text, so the markers match ignoring case and a trailing "..."
        // is seen even when trailing spaces or blank lines follow it.
        if (normalizedLocal.Contains("Based on material reference:", StringComparison.OrdinalIgnoreCase)
            || normalizedLocal.Contains("Draft task placeholder:", StringComparison.OrdinalIgnoreCase)
            || normalizedLocal.EndsWith("...", StringComparison.Ordinal))
        {
            return true;
        }

        // Text that appears verbatim, line by line after trimming, inside the referenced student
        // content also counts as a copy; empty text on either side never matches.
        var normalizedReferenced = NormalizeForComparison(referencedStudentContent);
        return normalizedReferenced.Length > 0
            && normalizedLocal.Length > 0
            && normalizedReferenced.Contains(normalizedLocal, StringComparison.Ordinal);
    }

    private static bool LooksLikeShortBridgingInstruction(string content)
    {
        // The 220-character limit is measured on the raw text, whitespace and line breaks
        // included.
        if (content.Length > 220)
        {
            return false;
        }

        // All line-ending styles are split the same way, and blank lines are ignored.
        var lines = content
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();

        if (lines.Count > 3)
        {
            return false;
        }

        // Up to three lines qualify only if none starts like a numbered item: "Read the text
        // below." passes, "1. Read the text." does not.
        return !lines.Any(LineStartsWithNumberedItem);
    }

    private static bool ContainsPlaceholderOnlyNumberedItem(string content)
    {
        var lines = content
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');

        return lines.Any(line =>
        {
            var trimmed = line.Trim();
            if (!LineStartsWithNumberedItem(trimmed))
            {
                return false;
            }

            // Splits at the first of these characters anywhere in the line: "2) ..." splits at ")"
            // and leaves "...", which marks a placeholder, while "4. Describe ..." leaves
            // "Describe ..." and does not.
            var separatorIndex = trimmed.IndexOfAny(new[] { '.', ')', ':', '-' });
            // A separator at the very end leaves no text after it, so such a line does not count.
            if (separatorIndex < 0 || separatorIndex == trimmed.Length - 1)
            {
                return false;
            }

            var suffix = trimmed[(separatorIndex + 1)..].Trim();
            return suffix == "...";
        });
    }

    private static bool LineStartsWithNumberedItem(string line)
    {
        var trimmed = line.TrimStart();
        // At least two characters are required, so a lone digit never counts.
        if (trimmed.Length < 2 || !char.IsDigit(trimmed[0]))
        {
            return false;
        }

        var index = 1;
        while (index < trimmed.Length && char.IsDigit(trimmed[index]))
        {
            index++;
        }

        // The digits must be followed by ".", ")", ":", "-" or whitespace: "10) Task" and "3 Task"
        // count, while "2024" alone and "3a" do not.
        return index < trimmed.Length && (trimmed[index] == '.' || trimmed[index] == ')' || trimmed[index] == ':' || trimmed[index] == '-' || char.IsWhiteSpace(trimmed[index]));
    }

    private static string BuildItemsDisplay(WorksheetSection section)
    {
        // An explicit selection wins over the limit: " 2,5 " shows "Items 2,5", a limit of 5 shows
        // "Items 1-5", and a null or non-positive limit shows "Full material".
        if (!string.IsNullOrWhiteSpace(section.ItemSelection))
        {
            return "Items " + section.ItemSelection.Trim();
        }

        if (section.ItemLimit is not > 0)
        {
            return "Full material";
        }

        return $"Items 1-{section.ItemLimit}";
    }

    private static string BuildMaterialContentDisplay(WorksheetSection section)
    {
        // Prefixes the material title, as in "Fractions - Items 1-5", or falls back to the items
        // text alone.
        if (!string.IsNullOrWhiteSpace(section.MaterialDisplayTitle))
        {
            return section.MaterialDisplayTitle + " - " + BuildItemsDisplay(section);
        }

        return BuildItemsDisplay(section);
    }

    private static string NormalizeForComparison(string value)
    {
        // Trims each line and drops empty ones, so indentation and line-ending differences do not
        // matter; "  a", a blank line and " b " become "a" and "b" joined by a single newline.
        return string.Join("\n", value
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0));
    }

    private static bool IsAssessmentType(string worksheetType)
    {
        // Only "Test" and "Exam", ignoring case, count; any other type, null included, is not an
        // assessment.
        return string.Equals(worksheetType, "Test", StringComparison.OrdinalIgnoreCase)
            || string.Equals(worksheetType, "Exam", StringComparison.OrdinalIgnoreCase);
    }

    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            // Returns the first value that is not null, empty or whitespace, trimmed; when none
            // qualifies, the result is an empty string.
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return "";
    }
}
