/*
 * Describes one link from a context item to a target: usage type, link kind, optional
 * representation, usage extent, content hash, timestamps and a soft-delete flag.
 */
using NorraVio.Models;

namespace NorraVio.WinUI.Models;

public sealed class ContextSourceLink
{
    /// <summary>
    /// Each new instance gets a fresh 32-digit hex GUID with no hyphens.
    /// </summary>
    public string LinkId { get; set; } = Guid.NewGuid().ToString("N");
    public string ContextItemId { get; set; } = "";
    public string TargetId { get; set; } = "";
    public string UsageType { get; set; } = "";
    public ContextSourceLinkKind LinkKind { get; set; }
    public string? RepresentationId { get; set; }
    public SourceUsageExtent UsageExtent { get; set; }
    public string ContentHash { get; set; } = "";
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public bool IsDeleted { get; set; }
}
