/*
 * Contract for exporting the student vault: InspectAsync returns an inspection result, and
 * ExportAsync builds a package from a request with optional progress and a cancellation token.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Privacy;

public interface IStudentVaultTransferExportService
{
    Task<StudentVaultExportInspectionResult> InspectAsync(CancellationToken cancellationToken);

    Task<StudentVaultExportResult> ExportAsync(
        StudentVaultExportRequest request,
        IProgress<StudentVaultTransferProgress>? progress,
        CancellationToken cancellationToken);
}
