/*
 * Declares previewing starter classrooms for a personalization request, applying that request, or
 * skipping personalization.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public interface ITeachingPersonalizationService
{
    IReadOnlyList<StarterClassroomPreview> Preview(PersonalizationRequest request);

    void Apply(PersonalizationRequest request);

    void Skip();
}
