/*
 * Declares the immutable positional records that carry input into, and results out of, student
 * vault package verification, inspection, preview and import. Every result record holds a boolean
 * outcome flag plus a Code and a Message.
 */
using System.IO.Compression;
using System.Text.Json;
using NorraVio.Domain;

namespace NorraVio.WinUI.Services.Privacy;

public sealed record StudentVaultPackageVerificationResult(
    bool Success,
    string Code,
    string Message,
    StudentVaultTransferSummary? Summary = null);

public sealed record StudentVaultImportInspectionResult(
    bool IsSupported,
    StudentVaultPackageInspectionResult Package,
    string DestinationStatus,
    string Code,
    string Message);

/// <summary>
/// The three confirmation flags default to false, so a request built from unlock material alone
/// confirms none of them.
/// </summary>
public sealed record StudentVaultImportRequest(
    StudentVaultPackageUnlockMaterial UnlockMaterial,
    bool ConfirmReplaceExistingVault = false,
    bool ConfirmDivergentRestore = false,
    bool CurrentVaultBackupCompleted = false);

public sealed record StudentVaultImportPreviewResult(
    bool CanImport,
    DateTimeOffset PackageDateUtc,
    string ApplicationVersion,
    StudentVaultTransferSummary Summary,
    string BindingStatus,
    string DestinationStatus,
    string RequiredAction,
    string Code,
    string Message);

/// <summary>
/// Summary defaults to null and RollbackPerformed to false when a result is built without them.
/// </summary>
public sealed record StudentVaultImportResult(
    bool Success,
    string Code,
    string Message,
    StudentVaultTransferSummary? Summary = null,
    bool RollbackPerformed = false);
