/*
 * Plain data for a classroom: an owning tenant, a subject reference, a name, an academic year and
 * timestamps.
 */
namespace NorraVio.Models;

public class Classroom
{
    /// <summary>
    /// Defaults to a new GUID in "N" format: 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public int TenantId { get; set; }
    public string SubjectId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string AcademicYear { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
