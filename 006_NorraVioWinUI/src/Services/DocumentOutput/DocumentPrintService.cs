/*
 * Opens a print preview window for a document package. Options are first normalized with defaults,
 * then the package is filtered to the chosen audience and paginated so the window title can show
 * the page count. The window is opened with its print dialog flag set, and it stays in a list
 * until it closes. PrintAsync and ShowPrintPreviewAsync share this one path and return an already
 * completed task.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.Models.DocumentOutput;
using NorraVio.WinUI;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.WinUI.Views.Windows;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Printing;
using Windows.Graphics.Printing;
using WinRT.Interop;

namespace NorraVio.WinUI.Services.DocumentOutput;

public sealed class DocumentPrintService : IDocumentPrintService
{
    private readonly DocumentPaginationService _paginationService;
    private readonly List<DocumentOutputPreviewWindow> _openWindows = [];

    public DocumentPrintService(PdfExportService pdfExportService, DocumentPaginationService paginationService, DocumentSavePickerService documentSavePickerService, DocumentExportFileNameHelper fileNameHelper)
    {
        _paginationService = paginationService;
    }

    public Task PrintAsync(DocumentOutputPackage package, DocumentPrintOptions options, CancellationToken cancellationToken = default)
        => ShowPrintPreviewAsync(package, options, cancellationToken);

    public Task ShowPrintPreviewAsync(DocumentOutputPackage package, DocumentPrintOptions options, CancellationToken cancellationToken = default)
    {
        // A null package or an already cancelled token ends quietly without an exception.
        if (package == null || cancellationToken.IsCancellationRequested) return Task.CompletedTask;
        DocumentPrintOptions resolvedOptions = NormalizeOptions(package, options);
        DocumentOutputPackage selectedPackage = new DocumentOutputBuilder().FilterForAudience(package, resolvedOptions.Audience);
        // If the audience filter leaves no sections, no window is opened.
        if (selectedPackage.Sections.Count == 0) return Task.CompletedTask;
        PaginatedDocument document = _paginationService.Paginate(selectedPackage, resolvedOptions);
        Log("Windows print requested", selectedPackage, resolvedOptions);
        // Title example: Student audience with 1 page gives "Student Print Preview — 1 page"; with
        // 3 pages the suffix is "3 pages".
        DocumentOutputPreviewWindow window = new DocumentOutputPreviewWindow([selectedPackage],
            $"{FormatAudienceSuffix(selectedPackage.Audience)} Print Preview — {document.Pages.Count} page{(document.Pages.Count == 1 ? string.Empty : "s")}",
        openPrintDialog: true);
        // The list keeps open windows referenced; the Closed handler removes each one.
        _openWindows.Add(window);
        window.Closed += (_, _) => _openWindows.Remove(window);
        window.Activate();
        return Task.CompletedTask;
    }
    private static DocumentPrintOptions NormalizeOptions(DocumentOutputPackage package, DocumentPrintOptions options)
    {
        // When options is null or its audience is blank, the package audience is used, and either
        // choice is normalized.
        string audience = DocumentOutputBuilder.NormalizeAudience(string.IsNullOrWhiteSpace(options?.Audience) ? package.Audience : options!.Audience);
        // Text options are trimmed, and blank ones become A4, Portrait or Default;
        // ShowPreviewBeforePrint becomes true when options is null.
        return new DocumentPrintOptions
        {
            Audience = audience,
            PaperSize = string.IsNullOrWhiteSpace(options?.PaperSize) ? "A4" : options!.PaperSize.Trim(),
            Orientation = string.IsNullOrWhiteSpace(options?.Orientation) ? "Portrait" : options!.Orientation.Trim(),
            FormattingProfile = string.IsNullOrWhiteSpace(options?.FormattingProfile) ? "Default" : options!.FormattingProfile.Trim(),
            ShowPreviewBeforePrint = options?.ShowPreviewBeforePrint ?? true
        };
    }
    private static void Log(string eventName, DocumentOutputPackage package, DocumentPrintOptions options)
    {
    }
    /// <summary>
    /// A null audience is treated as empty; any normalized value other than Student or
    /// Documentation is labelled Teacher.
    /// </summary>
    private static string FormatAudienceSuffix(string audience) => DocumentOutputBuilder.NormalizeAudience(audience ?? string.Empty) switch
        {
            "Student" => "Student",
            "Documentation" => "Documentation",
            _ => "Teacher"
        };


}
