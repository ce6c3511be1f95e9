/*
 * Backs the report review screen. Load fetches a report project and wraps each student entry in a
 * row view model, using the profile's display name or, when no profile is found, the student ID.
 * Row edits write straight into the project's ReportStudentEntry objects, so Save persists
 * whatever the rows changed. Retry, regenerate, export and print each call Save before passing the
 * project to a service, and retry and regenerate then rebuild the rows. Outcomes and refusals are
 * reported only through StatusText.
 */
using System.Collections.ObjectModel;
using NorraVio.Models;
using NorraVio.Models.DocumentOutput;
using NorraVio.Repositories;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.WinUI.Services.Reports;

namespace NorraVio.WinUI.ViewModels;

public sealed class ReportReviewEntryViewModel : ViewModelBase
{
    private readonly ReportStudentEntry _entry;
    private bool _isSelected;
    /// <summary>
    /// Seeded once from ReportDocumentService.EffectiveContent; after an edit it holds the
    /// teacher's text, which is also written to the entry.
    /// </summary>
    private string _effectiveContent;

    public ReportReviewEntryViewModel(ReportStudentEntry entry, string studentName)
    {
        _entry = entry;
        StudentName = studentName;
        _effectiveContent = ReportDocumentService.EffectiveContent(entry);
    }

    public string StudentId => _entry.StudentId;
    public string StudentName { get; }
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public string Status => _entry.GenerationStatus.ToString();
    public string Warnings => string.Join(" ", _entry.ValidationWarnings);
    public string FailureMessage => _entry.SafeErrorMessage ?? string.Empty;
    public string EffectiveContent
    {
        get => _effectiveContent;
        set
        {
            // When SetProperty reports no change, the method stops, so assigning the same text
            // again does not mark the entry Edited.
            if (!SetProperty(ref _effectiveContent, value)) return;
            _entry.TeacherEditedContent = value;
            // The Edited status is what RegenerateSelectedAsync checks before it refuses to
            // overwrite teacher text.
            _entry.GenerationStatus = ReportGenerationStatus.Edited;
            // Status is computed from the entry, not stored here, so it has to be announced by
            // hand.
            RaisePropertyChanged(nameof(Status));
        }
    }
}

public sealed class ReportReviewViewModel : ViewModelBase
{
    private readonly ReportProjectRepository _projects;
    private readonly StudentProfileRepository _students;
    private readonly IReportGenerationService _generation;
    private readonly IReportDocumentService _documents;
    private readonly DocxExportService _docx;
    private readonly PdfExportService _pdf;
    private readonly DocumentSavePickerService _savePicker;
    private readonly DocumentExportFileNameHelper _fileNames;
    private readonly IDocumentPrintService _print;
    /// <summary>
    /// Null until Load finds a project; every command checks it first and does nothing, or sets a
    /// message, without it.
    /// </summary>
    private ReportProject? _project;

    /// <summary>
    /// Falls back to VerbalAssessment while no project is loaded.
    /// </summary>
    public ReportType ReportType => _project?.ReportType ?? ReportType.VerbalAssessment;

    public ReportReviewViewModel(
        ReportProjectRepository projects,
        StudentProfileRepository students,
        IReportGenerationService generation,
        IReportDocumentService documents,
        DocxExportService docx,
        PdfExportService pdf,
        DocumentSavePickerService savePicker,
        DocumentExportFileNameHelper fileNames,
        IDocumentPrintService print)
    {
        _projects = projects; _students = students; _generation = generation; _documents = documents; _docx = docx; _pdf = pdf;
        _savePicker = savePicker; _fileNames = fileNames; _print = print;
    }

    public ObservableCollection<ReportReviewEntryViewModel> Entries { get; } = new();
    public string Title => _project?.Title ?? "Report Review";
    public string ClassroomId => _project?.ClassroomId ?? string.Empty;
    private string _statusText = string.Empty;
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

    public void Load(string projectId)
    {
        // The previous project is replaced even when the lookup fails, so a bad ID leaves the
        // screen empty rather than on the old project.
        _project = _projects.GetById(projectId);
        Entries.Clear();
        if (_project is null) { StatusText = "Report project could not be loaded."; return; }
        foreach (var entry in _project.StudentEntries)
            Entries.Add(new ReportReviewEntryViewModel(entry, _students.GetById(entry.StudentId)?.DisplayName ?? entry.StudentId));
        // Title, ClassroomId and ReportType are computed from _project, so a new project must be
        // announced explicitly.
        RaisePropertyChanged(nameof(Title));
        RaisePropertyChanged(nameof(ClassroomId));
        RaisePropertyChanged(nameof(ReportType));
        StatusText = "Report project loaded securely.";
    }

    public void Save()
    {
        if (_project is null) return;
        _projects.Save(_project);
        StatusText = "Changes saved securely.";
    }

    public async Task RetryFailedAsync()
    {
        if (_project is null) return;
        // Saving first persists pending row edits before the generation service works on the
        // project.
        Save();
        var result = await _generation.RetryFailedAsync(_project);
        StatusText = result.SafeMessage;
        // Reload rebuilds every row, so all selections are cleared afterwards.
        Reload();
    }

    public async Task RegenerateSelectedAsync()
    {
        if (_project is null) return;
        var ids = SelectedIds();
        if (ids.Count == 0) { StatusText = "Select at least one student."; return; }
        // One Edited entry blocks the whole request. For example, selecting three students where
        // one was edited regenerates none of them. Entries that are only Reviewed are not
        // protected.
        if (_project.StudentEntries.Any(e => ids.Contains(e.StudentId) && e.GenerationStatus == ReportGenerationStatus.Edited))
        { StatusText = "Selected reports contain teacher edits. Teacher-edited text was protected and not regenerated."; return; }
        Save();
        var result = await _generation.RegenerateAsync(_project, ids);
        StatusText = result.SafeMessage;
        Reload();
    }

    /// <summary>
    /// When a build step returns null, it has already set StatusText, and the export method returns
    /// without touching it.
    /// </summary>
    public Task ExportClassroomTableDocxAsync() => ExportDocxAsync(BuildClassroomTable(), "Classroom Table");
    public Task ExportClassroomTablePdfAsync() => ExportPdfAsync(BuildClassroomTable(), "Classroom Table");
    public Task ExportSelectedStudentReportsDocxAsync() => ExportDocxAsync(BuildSelectedStudentReports(), "Student Reports");
    public Task ExportSelectedStudentReportsPdfAsync() => ExportPdfAsync(BuildSelectedStudentReports(), "Student Reports");

    public async Task PrintSelectedStudentReportsAsync()
    {
        NorraVio.Models.DocumentOutput.DocumentOutputPackage? package = BuildSelectedStudentReports();
        if (package is null) return;
        await _print.ShowPrintPreviewAsync(package, PrintOptions());
        StatusText = "Student report print preview opened.";
    }

    private DocumentOutputPackage? BuildClassroomTable()
    {
        if (_project is null) { StatusText = "No report project is open."; return null; }
        Save();
        var package = _documents.BuildClassroomTable(_project);
        // A classroom table counts as empty when it has no sections or only blank ones. Student
        // reports check only the section count.
        if (package.Sections.Count == 0 || package.Sections.All(section => string.IsNullOrWhiteSpace(section.Content)))
        { StatusText = "There is no generated report content to export."; return null; }
        return package;
    }

    private DocumentOutputPackage? BuildSelectedStudentReports()
    {
        if (_project is null) { StatusText = "No report project is open."; return null; }
        var ids = SelectedIds();
        if (ids.Count == 0) { StatusText = "Select at least one student report."; return null; }
        Save();
        var package = _documents.BuildStudentReports(_project, ids);
        if (package.Sections.Count == 0) { StatusText = "The selected students have no generated report content."; return null; }
        return package;
    }

    private async Task ExportDocxAsync(NorraVio.Models.DocumentOutput.DocumentOutputPackage? package, string suffix)
    {
        if (package is null) return;
        // The suggested file name combines the package title with the suffix. A null or blank path
        // from the picker is treated as a cancel.
        var path = await _savePicker.PickDocxSavePathAsync(_fileNames.CreateDocxFileName(package.Title, suffix));
        if (string.IsNullOrWhiteSpace(path)) { StatusText = "DOCX export canceled."; return; }
        var result = await _docx.ExportAsync(package, path);
        // Falls back to a generic message when the failed result carries no ErrorMessage.
        StatusText = result.Success ? "Report DOCX exported." : result.ErrorMessage ?? "Report DOCX could not be exported.";
    }

    private async Task ExportPdfAsync(NorraVio.Models.DocumentOutput.DocumentOutputPackage? package, string suffix)
    {
        if (package is null) return;
        var path = await _savePicker.PickPdfSavePathAsync(_fileNames.CreatePdfFileName(package.Title, suffix));
        if (string.IsNullOrWhiteSpace(path)) { StatusText = "PDF export canceled."; return; }
        var result = await _pdf.ExportAsync(package, path, PrintOptions());
        StatusText = result.Success ? $"Report PDF exported ({result.PageCount} page(s))." : result.ErrorMessage ?? "Report PDF could not be exported.";
    }

    /// <summary>
    /// IDs follow the order of Entries, not the order in which rows were clicked.
    /// </summary>
    private List<string> SelectedIds() => Entries.Where(entry => entry.IsSelected).Select(entry => entry.StudentId).ToList();
    /// <summary>
    /// A new instance is built on every call, with the same settings for the PDF export and the
    /// print preview.
    /// </summary>
    private static DocumentPrintOptions PrintOptions() => new() { Audience = "Teacher", PaperSize = "A4", Orientation = "Portrait", FormattingProfile = "Default", ShowPreviewBeforePrint = true };
    /// <summary>
    /// Reload does nothing when no project is loaded.
    /// </summary>
    private void Reload() { if (_project is not null) Load(_project.Id); }
}
