/*
 * Immutable records carry the data for exporting a student vault to a password-protected transfer
 * package and for inspecting such a package. Both export results can carry the same vault summary,
 * alongside a status code and message.
 */
namespace NorraVio.WinUI.Services.Privacy;

public sealed record StudentVaultTransferSummary(
    string LogicalVaultShortId,
    int RecordCount,
    IReadOnlyDictionary<string, int> PayloadTypeCounts,
    int VaultSchemaVersion,
    string BindingStatus);

public sealed record StudentVaultExportInspectionResult(
    bool CanExport,
    StudentVaultTransferSummary? Summary,
    string Code,
    string Message);

/// <summary>
/// Pbkdf2Iterations defaults to null when the caller omits it.
/// </summary>
public sealed record StudentVaultExportRequest(
    string DestinationPath,
    string TransferPassword,
    string TransferPasswordConfirmation,
    int? Pbkdf2Iterations = null);

/// <summary>
/// Summary defaults to null, so a result built without it carries no summary.
/// </summary>
public sealed record StudentVaultExportResult(
    bool Success,
    string Code,
    string Message,
    StudentVaultTransferSummary? Summary = null);

public sealed record StudentVaultPackageUnlockMaterial(
    string PackagePath,
    string TransferPassword);

public sealed record StudentVaultPackageInspectionResult(
    bool IsSupported,
    DateTimeOffset CreatedAtUtc,
    string ApplicationVersion,
    int KdfIterations,
    string Code,
    string Message);
