/*
 * A list row for one lesson material, holding its title, material type, subject, target group,
 * last update time and a ready-made subtitle line. All of its strings start empty.
 */
namespace NorraVio.WinUI.Models;

public sealed class LessonMaterialSummary
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string MaterialType { get; set; } = string.Empty;
    public string SubjectText { get; set; } = string.Empty;
    public string TargetGroup { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
    public string DisplaySubtitle { get; set; } = string.Empty;
}
