/*
 * Both operations take the same package and print options: one prints, the other shows a print
 * preview. Cancellation is optional for both.
 */
using NorraVio.Models.DocumentOutput;

namespace NorraVio.WinUI.Services.DocumentOutput;

public interface IDocumentPrintService
{
    Task PrintAsync(
        DocumentOutputPackage package,
        DocumentPrintOptions options,
        CancellationToken cancellationToken = default);

    Task ShowPrintPreviewAsync(
        DocumentOutputPackage package,
        DocumentPrintOptions options,
        CancellationToken cancellationToken = default);
}
