/*
 * Outcome states of the student data boundary migration; NotRequired is zero and so the default.
 */
using System.Text.Json;

namespace NorraVio.WinUI.Services.Privacy;

public enum StudentDataBoundaryMigrationState
{
    NotRequired = 0,
    Completed,
    BlockedByVault,
    BlockedByMissingVault,
    BlockedByCorruptVault,
    BlockedByVaultKeyUnavailable,
    MigrationConflict,
    ActivationFailed,
    Failed
}
