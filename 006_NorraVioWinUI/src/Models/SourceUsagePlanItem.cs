/*
 * One source's entry in a usage plan, naming its scope, requirement level, concepts, exercise
 * types, chosen segments and whether it goes into the rendered worksheet.
 */
namespace NorraVio.WinUI.Models;

public sealed class SourceUsagePlanItem
{
    public string SourceId { get; set; } = string.Empty;
    public string SourceTitle { get; set; } = string.Empty;
    /// <summary>
    /// When left unset, Scope is Global and RequirementLevel is Required, since both are the
    /// value-0 members.
    /// </summary>
    public ContextScopeKind Scope { get; set; }
    public SourceRequirementLevel RequirementLevel { get; set; }
    public List<string> RelevantConcepts { get; set; } = new();
    public List<string> IntendedExerciseTypes { get; set; } = new();
    public List<string> SelectedSegmentIds { get; set; } = new();
    public bool IncludeInRenderedWorksheet { get; set; }
}
