/*
 * Records one audited action: an event type against an entity type, with optional user, entity id
 * and JSON details.
 */
namespace NorraVio.Models;

public sealed class AuditEvent : IEntity
{
    public string Id { get; set; } = "";
    public string? UserProfileId { get; set; }
    public string EventType { get; set; } = "";
    public string EntityType { get; set; } = "";
    public string? EntityId { get; set; }
    public string? DetailsJson { get; set; }
    public DateTime CreatedAt { get; set; }
}
