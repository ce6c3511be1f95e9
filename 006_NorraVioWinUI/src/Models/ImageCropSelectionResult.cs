using System.Globalization;

namespace NorraVio.WinUI.Models;

/// <summary>An area the teacher marked on an image, in source pixels.</summary>
public sealed class ImageCropSelectionResult
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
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
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Area geometry only; the file name and path are left out.</summary>
    public string ToMetadataText() => string.Create(CultureInfo.InvariantCulture,
        $"area={AreaNumber}; label={SegmentLabel}; x={X}; y={Y}; width={Width}; height={Height}; source={OriginalPixelWidth}x{OriginalPixelHeight}");
}
