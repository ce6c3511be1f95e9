/*
 * Immutable record naming a subject, its display name and a classroom name.
 */
namespace NorraVio.WinUI.Models.Startup;

public sealed record StarterClassroomPreview(string SubjectId, string SubjectDisplayName, string ClassroomName);
