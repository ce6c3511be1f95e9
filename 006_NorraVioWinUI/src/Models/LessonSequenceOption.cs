namespace NorraVio.WinUI.Models;

/// <summary>
/// One entry of the lesson list's sequence filter; IsAll and IsNoSequence mark the two fixed
/// filter entries.
/// </summary>
public sealed class LessonSequenceOption
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public bool IsAll { get; set; }
    public bool IsNoSequence { get; set; }
}
