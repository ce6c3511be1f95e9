/*
 * Contract for the student vault export reminder: read its projection, evaluate it, snooze it, or
 * record an export, each with an optional time argument.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Privacy;

public interface IStudentVaultExportReminderService
{
    StudentVaultExportReminderProjection GetProjection();
    StudentVaultExportReminderEvaluation Evaluate(DateTimeOffset? now = null);
    void Snooze(DateTimeOffset? now = null);
    void RecordSuccessfulExport(DateTimeOffset? exportedUtc = null);
}
