/*
 * Number and size in points of one preview page, as listed in DocumentPreviewSnapshot.Pages.
 */
namespace NorraVio.Models.DocumentOutput;

public sealed record DocumentPreviewPageMetadata(int PageNumber, double WidthPoints, double HeightPoints);
