/*
 * How much a source matters: required, relevant, or background.
 * SourceUsagePlanItem.RequirementLevel defaults to Required.
 */
namespace NorraVio.WinUI.Models;

public enum SourceRequirementLevel
{
    Required,
    Relevant,
    Background
}
