using NorraVio.Models;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class LessonStudioViewModel
{
    private void LoadLessonPlanItemAttachments()
    {
        var attachmentsByRow = _lessonPlanItemMaterialRepository.GetByLessonPlanItemIds(LessonPlanItems.Select(row => row.Id));
        foreach (var row in LessonPlanItems)
        {
            row.AttachedMaterials.Clear();
            if (!attachmentsByRow.TryGetValue(row.Id, out var attachments))
            {
                continue;
            }

            foreach (var attachment in attachments)
            {
                ApplyMaterialDetails(attachment, _materialRepository.GetById(attachment.MaterialId));
                row.AttachedMaterials.Add(attachment);
            }
        }
    }

    /// <summary>
    /// Returns false when the row already links the material (ids compared without case). The
    /// link exists only in memory until the lesson is saved.
    /// </summary>
    private bool AddAttachmentToPlanItem(LessonPlanItem row, string materialId, string? role = null, bool displayRefreshRequired = true)
    {
        if (row.AttachedMaterials.Any(existing => string.Equals(existing.MaterialId, materialId, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var now = DateTime.UtcNow;
        var attachment = new LessonPlanItemMaterialAttachment
        {
            Id = Guid.NewGuid().ToString("N"),
            LessonPlanItemId = row.Id,
            MaterialId = materialId,
            SortOrder = row.AttachedMaterials.Count,
            Role = role,
            CreatedAt = now,
            UpdatedAt = now
        };
        ApplyMaterialDetails(attachment, _materialRepository.GetById(materialId));
        row.AttachedMaterials.Add(attachment);
        if (displayRefreshRequired)
        {
            RefreshPlanItemAttachmentDisplay(row);
        }

        return true;
    }

    private static void ApplyMaterialDetails(LessonPlanItemMaterialAttachment attachment, Material? material)
    {
        attachment.IsMissing = material is null || material.IsArchived;
        if (material is not null)
        {
            attachment.MaterialTitle = FirstNonEmpty(material.Title, "Untitled material");
            attachment.MaterialKind = FirstNonEmpty(material.StudioMaterialType, material.MaterialType.ToString());
        }
    }

    private static void ReorderAttachments(LessonPlanItem row)
    {
        for (var index = 0; index < row.AttachedMaterials.Count; index++)
        {
            row.AttachedMaterials[index].SortOrder = index;
        }
    }

    /// <summary>
    /// The attachment counts and summaries on LessonPlanItem raise no change notifications, so the
    /// row is put back at its index to make bound lists redraw it.
    /// </summary>
    private void RefreshPlanItemAttachmentDisplay(LessonPlanItem row)
    {
        var index = LessonPlanItems.IndexOf(row);
        if (index < 0)
        {
            return;
        }

        var wasSelected = ReferenceEquals(SelectedLessonPlanItem, row);
        LessonPlanItems[index] = row;
        if (wasSelected)
        {
            SelectedLessonPlanItem = row;
        }
    }

    /// <summary>
    /// Materials of the lesson and its sequence, and with includeClassroomMaterials also those of
    /// the classroom, in that order, without archived ones or ones scoped to another lesson or
    /// sequence.
    /// </summary>
    private IReadOnlyList<Material> ResolveAttachmentEligibleMaterials(bool includeClassroomMaterials)
    {
        var materialsById = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(LessonId))
        {
            AddMaterials(materialsById, _materialRepository.GetByLessonId(LessonId));
        }

        if (!string.IsNullOrWhiteSpace(SequenceId))
        {
            AddMaterials(materialsById, _materialRepository.GetBySequenceId(SequenceId));
        }

        if (includeClassroomMaterials && !string.IsNullOrWhiteSpace(ClassroomId))
        {
            AddMaterials(materialsById, _materialRepository.GetByClassroomId(ClassroomId));
        }

        return materialsById.Values
            .Where(material => !material.IsArchived && IsRelevantMaterialForCurrentScope(material))
            .ToList();
    }

    /// <summary>
    /// Generated rows name their materials by title, several joined with " & ". Each title that
    /// matches exactly one lesson or sequence material (without case) is attached; the classroom's
    /// materials are left out so no same-titled material of another unit is linked unasked.
    /// </summary>
    private void AutoAttachMaterialsFromLessonPlanRows(IEnumerable<LessonPlanItem> rows)
    {
        var materials = ResolveAttachmentEligibleMaterials(false);
        if (materials.Count == 0)
        {
            return;
        }

        foreach (var row in rows)
        {
            var titles = row.Material.Split(" & ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var title in titles)
            {
                var matches = materials.Where(material => string.Equals(material.Title.Trim(), title, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count != 1)
                {
                    continue;
                }

                AddAttachmentToPlanItem(row, matches[0].Id);
                if (string.IsNullOrWhiteSpace(row.MaterialId))
                {
                    row.MaterialId = matches[0].Id;
                }
            }
        }
    }

    private void ContextManagerService_LessonPhaseMaterialAttached(object? sender, ContextLessonPhaseMaterialAttachedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.LessonPlanItemId) || string.IsNullOrWhiteSpace(e.MaterialId))
        {
            return;
        }

        var row = LessonPlanItems.FirstOrDefault(item => string.Equals(item.Id, e.LessonPlanItemId, StringComparison.OrdinalIgnoreCase));
        if (row is not null && AddAttachmentToPlanItem(row, e.MaterialId))
        {
            StatusText = "Material attached to lesson phase.";
        }
    }
}
