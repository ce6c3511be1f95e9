/*
 * Defines the status of a recovery journal entry and the stages of an application update, running
 * from Idle to Completed or Failed.
 */
using System.Text.Json.Serialization;

namespace NorraVio.WinUI.Models.Startup;

public enum RecoveryJournalStatus
{
    Pending,
    InProgress,
    Completed,
    Failed,
    RequiresUserAction,
}

public enum ApplicationUpdateState
{
    Idle,
    Checking,
    UpdateAvailable,
    Downloading,
    Staged,
    AwaitingRestart,
    Completed,
    Failed,
}
