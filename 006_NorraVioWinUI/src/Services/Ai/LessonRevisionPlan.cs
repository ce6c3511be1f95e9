/*
 * Replaces a lesson plan's phases in place with a generated set, first moving each old phase's
 * attached materials onto a matching new phase.
 */
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Ai;

public static class LessonRevisionPlan
{
    public static void ReplaceCopy(IList<LessonPlanItem> current, IReadOnlyList<LessonPlanItem> generated)
    {
        // Checked before anything changes, so current stays intact; an empty list would also make
        // the fallback index below -1.
        if (generated.Count == 0) throw new InvalidOperationException("An improved plan must contain phases.");
        var old = current.ToList();
        for (var index = 0; index < old.Count; index++)
        {
            // Matches by stage name ignoring case, else by position clamped to the last phase: old
            // index 4 with 3 generated phases maps to index 2.
            var target = generated.FirstOrDefault(p => string.Equals(p.Stage, old[index].Stage, StringComparison.OrdinalIgnoreCase)) ?? generated[Math.Min(index, generated.Count - 1)];
            // Materials already on the target are skipped, and each copy is appended with the next
            // SortOrder.
            foreach (var link in old[index].AttachedMaterials)
                if (!target.AttachedMaterials.Any(a => a.MaterialId == link.MaterialId))
                    target.AttachedMaterials.Add(new LessonPlanItemMaterialAttachment { Id = Guid.NewGuid().ToString("N"), LessonPlanItemId = target.Id, MaterialId = link.MaterialId, MaterialTitle = link.MaterialTitle, MaterialKind = link.MaterialKind, Role = link.Role, Note = link.Note, SortOrder = target.AttachedMaterials.Count, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
        }
        // Replaced in place, so holders of this list see the new phases.
        current.Clear();
        foreach (var item in generated) current.Add(item);
    }
}
