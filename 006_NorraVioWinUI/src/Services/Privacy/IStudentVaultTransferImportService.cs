/*
 * Import side of a vault transfer in three calls: InspectAsync reads a package at a path,
 * UnlockAndPreviewAsync opens it with unlock material and returns a preview, and ImportAsync
 * carries out an import request with optional progress.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Privacy;

public interface IStudentVaultTransferImportService
{
    Task<StudentVaultImportInspectionResult> InspectAsync(string packagePath, CancellationToken cancellationToken);

    Task<StudentVaultImportPreviewResult> UnlockAndPreviewAsync(
        StudentVaultPackageUnlockMaterial unlockMaterial,
        CancellationToken cancellationToken);

    Task<StudentVaultImportResult> ImportAsync(
        StudentVaultImportRequest request,
        IProgress<StudentVaultTransferProgress>? progress,
        CancellationToken cancellationToken);
}
