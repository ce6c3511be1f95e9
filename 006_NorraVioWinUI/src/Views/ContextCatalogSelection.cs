namespace NorraVio.WinUI.Views;

/// <summary>
/// Holds all three ids; the dialog returns null instead of a partial selection.
/// </summary>
public sealed record ContextCatalogSelection(string ClassroomId, string SequenceId, string LessonId);
