/*
 * Links a lesson plan item to a material by id, storing the material's title and kind with an
 * order, role and note; LessonPlanItem counts IsMissing entries and skips them when picking its
 * primary title.
 */
namespace NorraVio.Models;

public sealed class LessonPlanItemMaterialAttachment : IEntity
{
    public string Id { get; set; } = string.Empty;
    public string LessonPlanItemId { get; set; } = string.Empty;
    public string MaterialId { get; set; } = string.Empty;
    public string MaterialTitle { get; set; } = string.Empty;
    public string MaterialKind { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public string? Role { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsMissing { get; set; }
}
