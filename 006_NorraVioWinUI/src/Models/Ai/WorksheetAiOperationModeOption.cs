/*
 * Pairs a worksheet AI operation mode value with a display label and description, all set in the
 * constructor and read-only afterward.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Models.Ai;

public sealed class WorksheetAiOperationModeOption
{
    public WorksheetAiOperationModeOption(WorksheetAiOperationMode value, string label, string description)
    {
        Value = value;
        Label = label;
        Description = description;
    }

    public WorksheetAiOperationMode Value { get; }
    public string Label { get; }
    public string Description { get; }
}
