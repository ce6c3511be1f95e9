/*
 * Save states of a session draft, from unsaved and dirty through saving to saved, failed,
 * recoverable, or discarded.
 */
namespace NorraVio.WinUI.Models;

public enum SessionDraftStatus
{
    Unsaved,
    Dirty,
    DirtyInSession,
    Saving,
    Saved,
    SaveFailed,
    RecoverySnapshotAvailable,
    Discarded
}
