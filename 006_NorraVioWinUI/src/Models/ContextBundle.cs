namespace NorraVio.WinUI.Models;

/// <summary>
/// What the context planner hands the prompt builders: the chosen items with their inclusion
/// decisions, and the token estimate measured against the budget.
/// </summary>
public sealed class ContextBundle
{
    public List<ContextBundleItem> Items { get; set; } = new();
    public int TotalEstimatedTokens { get; set; }
    public int MaxTokenBudget { get; set; }
    public bool IsWithinBudget { get; set; }
    public List<string> Warnings { get; set; } = new();
}
