/*
 * Stages of an imported resource, from creation through extraction and review to Ready or Failed.
 */
namespace NorraVio.WinUI.Models;

public enum ImportedResourceStatus
{
    Created,
    Imported,
    Extracted,
    ExtractedWithText,
    ExtractedNoText,
    Partial,
    NeedsReview,
    Ready,
    Failed
}
