/*
 * Links materials to lesson phases through attachment records, and works out which social form a
 * material is used in. ResolveSocialForm goes through every phase of the material's lesson and
 * keeps the phases whose attachments include the material. It returns a social form only when
 * exactly one distinct non-blank value is left. Attach first checks that the phase and the
 * material both belong to the given lesson. It then adds a link to the phase's existing list and
 * writes the whole list back.
 */
using System;
using System.Linq;
using NorraVio.Models;
using NorraVio.Repositories;

namespace NorraVio.WinUI.Services;

public sealed class LessonPhaseActivityLinker
{
    private readonly LessonPlanItemRepository phaseRepository;
    private readonly LessonPlanItemMaterialRepository attachmentRepository;
    private readonly MaterialRepository materialRepository;

    public LessonPhaseActivityLinker(
        LessonPlanItemRepository phases,
        LessonPlanItemMaterialRepository attachments,
        MaterialRepository materials)
    {
        phaseRepository = phases;
        attachmentRepository = attachments;
        materialRepository = materials;
    }

    public string? ResolveSocialForm(Material material)
    {
        if (string.IsNullOrWhiteSpace(material.LessonId)) return null;

        var socialForms = phaseRepository.GetByLessonId(material.LessonId)
            .Where(phase => attachmentRepository.GetByLessonPlanItemId(phase.Id).Any(a => a.MaterialId == material.Id))
            .Select(phase => phase.SocialForm)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Two different forms, such as "group" and "pair", give null; "Group" and "group" count as
        // one value because the comparison ignores case.
        return socialForms.Count == 1 ? socialForms[0] : null;
    }

    public void Attach(string lessonId, string phaseId, string materialId)
    {
        // A missing phase, a missing material and a material from another lesson all throw the
        // same exception.
        if (!phaseRepository.GetByLessonId(lessonId).Any(p => p.Id == phaseId) ||
            materialRepository.GetById(materialId) is not { } material || material.LessonId != lessonId)
        {
            throw new InvalidOperationException("The original lesson phase is no longer available.");
        }
        var attachments = attachmentRepository.GetByLessonPlanItemId(phaseId).ToList();
        // If the material is already linked, nothing is written, so calling this again never adds
        // a duplicate.
        if (attachments.Any(link => link.MaterialId == materialId)) return;
        // SortOrder is the count before the add, so a phase with 3 links gives the new one 3.
        attachments.Add(new LessonPlanItemMaterialAttachment
        {
            Id = Guid.NewGuid().ToString("N"),
            LessonPlanItemId = phaseId,
            MaterialId = materialId,
            SortOrder = attachments.Count,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        });
        attachmentRepository.ReplaceForLessonPlanItem(phaseId, attachments);
    }
}
