using System.Globalization;

namespace NorraVio.WinUI.Models;

/// <summary>
/// One area the teacher marked on an image, in source pixels of the original file.
/// </summary>
public sealed class ImageCropSelectionResult
{
    public string OriginalFilePath { get; set; } = string.Empty;
    public string OriginalFileName { get; set; } = string.Empty;
    public uint OriginalPixelWidth { get; set; }
    public uint OriginalPixelHeight { get; set; }
    public uint X { get; set; }
    public uint Y { get; set; }
    public uint Width { get; set; }
    public uint Height { get; set; }
    public int AreaNumber { get; set; }
    public string SegmentLabel { get; set; } = string.Empty;
    public int SegmentColorIndex { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// The area as one value of a "key=value; key=value" diagnostic, so it holds no semicolon.
    /// </summary>
    public string ToMetadataText() =>
        string.Format(
            CultureInfo.InvariantCulture,
            "{0},{1},{2}x{3} of {4}x{5}",
            X,
            Y,
            Width,
            Height,
            OriginalPixelWidth,
            OriginalPixelHeight);
}
