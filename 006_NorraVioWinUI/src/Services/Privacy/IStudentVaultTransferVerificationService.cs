/*
 * Contract for checking a transfer package: InspectHeaderAsync reads its header from a path, and
 * VerifyAsync verifies it using unlock material, with optional progress.
 */
using System.Text.Json;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Privacy;

public interface IStudentVaultTransferVerificationService
{
    Task<StudentVaultPackageInspectionResult> InspectHeaderAsync(string packagePath, CancellationToken cancellationToken);

    Task<StudentVaultPackageVerificationResult> VerifyAsync(
        StudentVaultPackageUnlockMaterial unlockMaterial,
        IProgress<StudentVaultTransferProgress>? progress,
        CancellationToken cancellationToken);
}
