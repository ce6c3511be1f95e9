namespace NorraVio.WinUI.Models;

/// <summary>
/// Holds one item per source in the usage plan.
/// </summary>
public sealed class SourceUsagePlan
{
    public List<SourceUsagePlanItem> Sources { get; set; } = new();
}

/// <summary>
/// Record of which task(s) used a specific source.
/// </summary>
public sealed class SourceUsageResult
{
    public string SourceId { get; set; } = "";
    public List<string> UsedInTaskIds { get; set; } = new();
    public string UsageSummary { get; set; } = "";
}
