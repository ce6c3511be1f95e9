/*
 * Decides whether to remind the user to export the student vault. The reminder is due ninety days
 * after the last successful export or, if none is recorded, after the vault database file's
 * creation time, unless a snooze ending later than now is stored. Evaluate reads the reminder
 * projection from the bootstrap store, while Snooze and RecordSuccessfulExport write it back. The
 * clock and the creation time can both be injected for deterministic evaluation.
 */
using System.IO;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// Reason is one of the short codes produced by Evaluate; DueUtc is null whenever no baseline could
/// be established.
/// </summary>
public sealed record StudentVaultExportReminderEvaluation(
    bool ShouldRemind,
    DateTimeOffset? DueUtc,
    string Reason);

public sealed class StudentVaultExportReminderService : IStudentVaultExportReminderService
{
    public static readonly TimeSpan ReminderInterval = TimeSpan.FromDays(90);

    public static readonly TimeSpan SnoozeInterval = TimeSpan.FromDays(14);

    private readonly NorraVio.WinUI.Services.Startup.IApplicationBootstrapStore _store;
    private readonly StudentDataVault _vault;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// When supplied, this replaces the file lookup entirely, even if it returns null.
    /// </summary>
    private readonly Func<DateTimeOffset?>? _vaultCreationUtcOverride;

    public StudentVaultExportReminderService(
        NorraVio.WinUI.Services.Startup.IApplicationBootstrapStore store,
        StudentDataVault vault,
        Func<DateTimeOffset>? clock = null,
        Func<DateTimeOffset?>? vaultCreationUtc = null)
    {
        _store = store;
        _vault = vault;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _vaultCreationUtcOverride = vaultCreationUtc;
    }

    public StudentVaultExportReminderProjection GetProjection()
    {
        return _store.GetStudentVaultExportReminder();
    }

    public StudentVaultExportReminderEvaluation Evaluate(DateTimeOffset? now = null)
    {
        var evaluatedAt = now ?? _clock();
        StudentDataVaultStatus status;
        try
        {
            // Any exception from the vault is treated the same as an unavailable vault rather than
            // propagated.
            status = _vault.GetStatus();
        }
        catch
        {
            return new StudentVaultExportReminderEvaluation(false, null, "VaultUnavailable");
        }

        if (!status.Available)
        {
            return new StudentVaultExportReminderEvaluation(false, null, "VaultUnavailable");
        }

        // An empty vault has nothing worth exporting, so no reminder is raised.
        if (status.StoredPayloadCount <= 0)
        {
            return new StudentVaultExportReminderEvaluation(false, null, "VaultUnused");
        }

        var projection = _store.GetStudentVaultExportReminder();
        // A recorded export takes precedence over the creation time. For example, with the
        // baseline at day 0 the due time is day 90: evaluating at day 89 gives NotDue, and
        // evaluating at day 90 gives Due because the comparison is inclusive.
        var baseline = projection.LastSuccessfulStudentVaultExportUtc ?? GetVaultCreationUtc();
        if (baseline is null)
        {
            return new StudentVaultExportReminderEvaluation(false, null, "VaultBaselineUnavailable");
        }

        var dueUtc = baseline.Value + ReminderInterval;
        // A snooze suppresses the reminder only while it ends strictly after now, and the due time
        // is still reported.
        if (projection.StudentVaultExportReminderSnoozedUntilUtc is { } snoozedUntil
            && snoozedUntil > evaluatedAt)
        {
            return new StudentVaultExportReminderEvaluation(false, dueUtc, "Snoozed");
        }

        var shouldRemind = evaluatedAt >= dueUtc;
        var reason = shouldRemind ? "Due" : "NotDue";
        return new StudentVaultExportReminderEvaluation(shouldRemind, dueUtc, reason);
    }

    public void Snooze(DateTimeOffset? now = null)
    {
        var evaluatedAt = now ?? _clock();
        var projection = _store.GetStudentVaultExportReminder();
        // The with-expression keeps the stored last-export time and replaces only the snooze end.
        _store.SaveStudentVaultExportReminder(projection with
        {
            StudentVaultExportReminderSnoozedUntilUtc = evaluatedAt + SnoozeInterval
        });
    }

    public void RecordSuccessfulExport(DateTimeOffset? exportedUtc = null)
    {
        var recordedAt = exportedUtc ?? _clock();
        // Building a fresh projection clears any pending snooze, so the next reminder counts from
        // this export.
        _store.SaveStudentVaultExportReminder(new StudentVaultExportReminderProjection
        {
            LastSuccessfulStudentVaultExportUtc = recordedAt,
            StudentVaultExportReminderSnoozedUntilUtc = null
        });
    }

    private DateTimeOffset? GetVaultCreationUtc()
    {
        if (_vaultCreationUtcOverride is not null)
        {
            return _vaultCreationUtcOverride();
        }

        try
        {
            if (!File.Exists(_vault.DatabasePath))
            {
                return null;
            }

            var created = File.GetCreationTimeUtc(_vault.DatabasePath);
            // A MinValue result is treated as an unknown creation time; otherwise SpecifyKind
            // marks it UTC so the offset is zero.
            return created == DateTime.MinValue
                ? null
                : new DateTimeOffset(DateTime.SpecifyKind(created, DateTimeKind.Utc));
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or ArgumentException
            or NotSupportedException)
        {
            // File-system failures end as a null baseline, which Evaluate reports as
            // VaultBaselineUnavailable.
            return null;
        }
    }
}
