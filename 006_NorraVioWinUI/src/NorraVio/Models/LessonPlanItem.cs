/*
 * Models one phase row of a lesson plan: its text columns, two observable collections of attached
 * materials and activity references, and display properties derived from the attachments. The
 * derived counts and texts are computed again on every read from AttachedMaterials, so they always
 * reflect the collection as it stands.
 */
using System.Collections.ObjectModel;

namespace NorraVio.Models;

public sealed class LessonPlanItem : IEntity
{
    public string Id { get; set; } = string.Empty;
    public string LessonId { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public string TimeMark { get; set; } = string.Empty;
    public string Stage { get; set; } = string.Empty;
    public string Activity { get; set; } = string.Empty;
    public string Material { get; set; } = string.Empty;
    public string SocialForm { get; set; } = string.Empty;
    public string SoldeRends { get; set; } = string.Empty;
    public string? MaterialId { get; set; }
    /// <summary>
    /// Get-only and created with the object, so callers change the contents but cannot swap the
    /// collection itself.
    /// </summary>
    public ObservableCollection<LessonPlanItemMaterialAttachment> AttachedMaterials { get; } =
        new ObservableCollection<LessonPlanItemMaterialAttachment>();
    public ObservableCollection<ActivityReference> ActivityReferences { get; } =
        new ObservableCollection<ActivityReference>();
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    public int AttachmentCount => AttachedMaterials.Count;

    /// <summary>
    /// Runs a LINQ pass over the attachments on each read, counting those whose IsMissing flag is
    /// set.
    /// </summary>
    public int MissingAttachmentCount => AttachedMaterials.Count(attachment => attachment.IsMissing);

    public bool HasAttachments => AttachmentCount > 0;

    public string AttachmentIndicatorText =>
        AttachmentCount == 0 ? "Attachments: 0" : $"Attachments: {AttachmentCount}";

    /// <summary>
    /// Example: three attachments with one missing gives "3 material(s) attached, 1 missing."; with
    /// none missing the second clause is dropped.
    /// </summary>
    public string AttachmentSummary => AttachmentCount == 0
        ? "No materials attached to this lesson phase."
        : MissingAttachmentCount == 0
            ? $"{AttachmentCount} material(s) attached to this lesson phase."
            : $"{AttachmentCount} material(s) attached, {MissingAttachmentCount} missing.";

    /// <summary>
    /// First attachment not flagged missing, in collection order; empty when the list is empty or
    /// every entry is missing.
    /// </summary>
    public string PrimaryAttachmentTitle =>
        AttachedMaterials.FirstOrDefault(attachment => !attachment.IsMissing)?.MaterialTitle ?? string.Empty;
}
