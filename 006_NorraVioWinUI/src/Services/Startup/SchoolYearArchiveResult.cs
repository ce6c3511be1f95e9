namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// BackupCreated can be true while Success is false: the backup exists, but it failed validation or
/// the classroom update failed.
/// </summary>
public sealed record SchoolYearArchiveResult(
    bool Success,
    string SafeMessage,
    string? BackupPath,
    bool BackupCreated,
    bool ClassroomArchived);
