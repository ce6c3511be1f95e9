/*
 * A saved query owned by a user profile, optionally tied to a subject, inheriting from EntityBase.
 */
namespace NorraVio.Models;

public sealed class SearchPreset : EntityBase
{
    public string UserProfileId { get; set; } = "";
    public string? SubjectId { get; set; }
    public string Title { get; set; } = "";
    public string QueryText { get; set; } = "";
    public string TargetArea { get; set; } = "";
}
