/*
 * Shared codes for student vault transfers: a phase enum for progress and string failure codes for
 * results. Phase members are numbered in declaration order from CheckingVault at zero to
 * Completed, so inserting a member in the middle renumbers every one after it. Each failure code
 * is the same prefix followed by its field name, which keeps the codes distinct from other code
 * sets.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Privacy;

public enum StudentVaultTransferPhase
{
    /// <summary>
    /// Export phases are listed first, then verification, import and activation, with Completed
    /// last.
    /// </summary>
    CheckingVault = 0,
    PreparingPackage,
    DerivingPackageKey,
    ExportingRecords,
    FinalizingPackage,
    VerifyingPackage,
    ReadingPackage,
    UnlockingPackage,
    ValidatingPackage,
    CheckingTeachingDatabaseBinding,
    PreparingStagedVault,
    ImportingRecords,
    ReencryptingProtectedData,
    VerifyingStagedVault,
    PreparingActivation,
    ActivatingImportedVault,
    ReopeningAndVerifying,
    Completed
}

/// <summary>
/// Failure codes are const strings, so they are copied into calling code at compile time and
/// compare by ordinal string equality.
/// </summary>
public static class StudentVaultTransferFailureCodes
{
    public const string ProtectedSessionRequired = "StudentVaultTransfer.ProtectedSessionRequired";
    public const string LocalVaultUnavailable = "StudentVaultTransfer.LocalVaultUnavailable";
    public const string LocalKeyUnwrapFailed = "StudentVaultTransfer.LocalKeyUnwrapFailed";
    public const string VaultInconsistent = "StudentVaultTransfer.VaultInconsistent";
    public const string ActiveMigration = "StudentVaultTransfer.ActiveMigration";
    /// <summary>
    /// ExportCanceled is the export-specific code; the general Canceled code further down exists
    /// beside it.
    /// </summary>
    public const string ExportCanceled = "StudentVaultTransfer.ExportCanceled";
    public const string ExportFailed = "StudentVaultTransfer.ExportFailed";
    public const string PackageInvalid = "StudentVaultTransfer.PackageInvalid";
    public const string PackageUnsupported = "StudentVaultTransfer.PackageUnsupported";
    public const string HeaderInvalid = "StudentVaultTransfer.HeaderInvalid";
    public const string KdfRejected = "StudentVaultTransfer.KdfRejected";
    /// <summary>
    /// Unlock failure, tampering and truncation are separate codes, so a wrong key can be reported
    /// apart from damage to the package.
    /// </summary>
    public const string PackageUnlockFailed = "StudentVaultTransfer.PackageUnlockFailed";
    public const string PackageTampered = "StudentVaultTransfer.PackageTampered";
    public const string PackageTruncated = "StudentVaultTransfer.PackageTruncated";
    /// <summary>
    /// Separate codes tell a missing binding from one that does not match.
    /// </summary>
    public const string BindingMissing = "StudentVaultTransfer.BindingMissing";
    public const string BindingMismatch = "StudentVaultTransfer.BindingMismatch";
    public const string TargetNotEmpty = "StudentVaultTransfer.TargetNotEmpty";
    public const string DivergentVault = "StudentVaultTransfer.DivergentVault";
    public const string BackupRequired = "StudentVaultTransfer.BackupRequired";
    public const string StagingFailed = "StudentVaultTransfer.StagingFailed";
    public const string RecordValidationFailed = "StudentVaultTransfer.RecordValidationFailed";
    public const string RekeyFailed = "StudentVaultTransfer.RekeyFailed";
    public const string StagedVerificationFailed = "StudentVaultTransfer.StagedVerificationFailed";
    public const string ActivationFailed = "StudentVaultTransfer.ActivationFailed";
    public const string RollbackFailed = "StudentVaultTransfer.RollbackFailed";
    public const string RecoveryRequired = "StudentVaultTransfer.RecoveryRequired";
    public const string Canceled = "StudentVaultTransfer.Canceled";
    public const string TimedOut = "StudentVaultTransfer.TimedOut";
    public const string UnknownFailure = "StudentVaultTransfer.UnknownFailure";
}
