/*
 * Lists how AI output is applied to a worksheet, either whole or around a selected section.
 */
namespace NorraVio.WinUI.Models.Ai;

public enum WorksheetAiOperationMode
{
    ReplaceWorksheet,
    AppendSections,
    InsertAfterSelectedSection,
    ImproveSelectedSection,
    GenerateActivityFromContext,
}
