/*
 * Carries the transfer phase, record counts and a message; every field except Phase has a default.
 */
namespace NorraVio.WinUI.Services.Privacy;

public sealed record StudentVaultTransferProgress(
    StudentVaultTransferPhase Phase,
    int CompletedRecords = 0,
    int TotalRecords = 0,
    string Message = "");
