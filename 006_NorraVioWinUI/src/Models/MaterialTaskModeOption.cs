namespace NorraVio.WinUI.Models;

/// <summary>Inline Create-toolbar task mode with optional user-facing detail parameter.</summary>
public sealed record MaterialTaskModeOption(
    string Label,
    MaterialTaskSubtypeId SubtypeId,
    string? ParameterValue = null);
