/*
 * Pairs the state a migration reached with its message text.
 */
namespace NorraVio.WinUI.Services.Privacy;

public sealed record StudentDataBoundaryMigrationResult(StudentDataBoundaryMigrationState State, string SafeMessage);
