/*
 * Enumerates storage failure kinds, from full or read-only storage to corruption and denied
 * permission.
 */
namespace NorraVio.WinUI.Services.Startup;

public enum StorageFailureKind
{
    StorageFull,
    ReadOnly,
    BusyOrLocked,
    Unavailable,
    IoFailure,
    Corrupt,
    InvalidDatabase,
    PermissionDenied,
    Unknown
}
