/*
 * Report type contracts: a registry listing descriptors as all, visible or launchable, with
 * GetRequired for one type; a length policy that measures text, caps output tokens and builds an
 * expansion prompt; and an output validator.
 */
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Privacy;

namespace NorraVio.WinUI.Services.Reports;

public interface IReportTypeRegistry
{
    IReadOnlyList<ReportTypeDescriptor> GetAll();
    IReadOnlyList<ReportTypeDescriptor> GetVisible();
    IReadOnlyList<ReportTypeDescriptor> GetLaunchable();
    ReportTypeDescriptor GetRequired(ReportType type);
}

public interface IReportLengthPolicy
{
    ReportLengthMeasurement Measure(string text, ReportLengthConstraint constraint);
    int ResolveMaxOutputTokens(ReportLengthConstraint constraint);
    PromptPackage BuildExpansionPrompt(PromptPackage initialPrompt, ReportGenerationContext context, string pseudonymousDraft, ReportLengthMeasurement measurement);
}

public interface IReportOutputValidator { ReportOutputValidationResult Validate(ReportTypeDescriptor descriptor, ReportGenerationContext context, string output); }
