/*
 * Carries only a report project ID, empty by default.
 */
namespace NorraVio.WinUI.Models;

public sealed class ReportReviewNavigationParameter
{
    public string ReportProjectId { get; set; } = string.Empty;
}
