/*
 * A subject record built on EntityBase, with a code, display and localized names, a group and an
 * optional module key; active by default.
 */
namespace NorraVio.Models;

public sealed class Subject : EntityBase
{
    public string Code { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string LocalizedName { get; set; } = string.Empty;
    public string SubjectGroup { get; set; } = string.Empty;
    public string? ModuleKey { get; set; }
    public bool IsActive { get; set; } = true;
}
