/*
 * Starts PDF page inspection on the thread pool after an up-front cancellation check. Failed
 * builds an inspection result that carries only an error code and a message.
 */
using NorraVio.Models.PdfProcessing;
using UglyToad.PdfPig;

namespace NorraVio.WinUI.Services.Import;

public sealed partial class PdfPageInspectionService : IPdfPageInspectionService
{
    public Task<PdfDocumentInspection> InspectAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() => InspectCore(filePath, cancellationToken), cancellationToken);
    }

    private static PdfDocumentInspection Failed(string code, string message) => new()
    {
        ErrorCode = code,
        Message = message
    };
}
