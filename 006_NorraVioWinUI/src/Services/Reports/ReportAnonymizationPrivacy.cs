/*
 * A redactor that strips a student's identity from text, and an async check giving a privacy
 * decision for one entry and snapshot.
 */
using NorraVio.Models;
using NorraVio.WinUI.Services.Privacy;

namespace NorraVio.WinUI.Services.Reports;

public interface IStudentIdentityRedactor { string Redact(string text, StudentProfile student); }

public interface IReportPrivacyService { Task<ReportPrivacyDecision> AuthorizeAsync(ReportProject project, ReportStudentEntry entry, ReportEvidenceSnapshot snapshot, CancellationToken cancellationToken); }
