/*
 * Holds the last successful student vault export time and reminder snooze end.
 */
namespace NorraVio.WinUI.Models.Startup;

public sealed record StudentVaultExportReminderProjection
{
    public DateTimeOffset? LastSuccessfulStudentVaultExportUtc { get; init; }
    public DateTimeOffset? StudentVaultExportReminderSnoozedUntilUtc { get; init; }
}
