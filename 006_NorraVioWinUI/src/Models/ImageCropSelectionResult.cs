using System.Globalization;

namespace NorraVio.WinUI.Models;

<<<<<<< HEAD
/// <summary>An area the teacher marked on an image, in source pixels.</summary>
public sealed class ImageCropSelectionResult
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
=======
/// <summary>
/// One area the teacher marked on an image, in source pixels of the original file.
/// </summary>
public sealed class ImageCropSelectionResult
{
>>>>>>> h-viewmodels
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
<<<<<<< HEAD
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Area geometry only; the file name and path are left out.</summary>
    public string ToMetadataText() => string.Create(CultureInfo.InvariantCulture,
        $"area={AreaNumber}; label={SegmentLabel}; x={X}; y={Y}; width={Width}; height={Height}; source={OriginalPixelWidth}x{OriginalPixelHeight}");
=======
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
>>>>>>> h-viewmodels
}
