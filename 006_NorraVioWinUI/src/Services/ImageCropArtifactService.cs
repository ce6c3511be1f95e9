/*
 * Cuts a selected rectangle out of an image file and saves it as a new PNG in a cache subfolder,
 * returning either the saved path or a message the user can read. CreateCropAsync first checks
 * that the source file exists and the selection is large enough, then builds a timestamped output
 * name. It decodes the source with Windows imaging, clamps the rectangle to the image's oriented
 * size, and re-encodes the cropped BGRA pixels. ImageCropArtifactResult carries the outcome: its
 * factories set either FilePath or Message, never both.
 */
using NorraVio.WinUI.Models;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace NorraVio.WinUI.Services;

public sealed class ImageCropArtifactService
{
    /// <summary>
    /// Subfolder of ApplicationDataPaths.CacheDirectory that holds every crop this service writes.
    /// </summary>
    private const string CropCacheFolderName = "ImageCrops";

    public async Task<ImageCropArtifactResult> CreateCropAsync(
        ImageCropSelectionResult selection,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(selection.OriginalFilePath) || !File.Exists(selection.OriginalFilePath))
        {
            return ImageCropArtifactResult.Failure("Original image file could not be found.");
        }

        // Rejects a selection before any decoding when either side is under 10 pixels.
        if (selection.Width < 10 || selection.Height < 10)
        {
            return ImageCropArtifactResult.Failure("Select a larger area before processing.");
        }

        var cacheDirectory = Path.Combine(ApplicationDataPaths.CacheDirectory, CropCacheFolderName);
        // CreateDirectory does nothing if the folder already exists, so repeated crops share it.
        Directory.CreateDirectory(cacheDirectory);

        var baseName = Path.GetFileNameWithoutExtension(selection.OriginalFileName);
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = "image";
        }

        var safeBaseName = MakeSafeFileName(baseName);
        // The UTC time to the millisecond, formatted with the invariant culture, gives names like
        // "photo_crop_<yyyyMMdd_HHmmss_fff>.png".
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff", System.Globalization.CultureInfo.InvariantCulture);
        var outputPath = Path.Combine(cacheDirectory, $"{safeBaseName}_crop_{timestamp}.png");

        var file = await StorageFile.GetFileFromPathAsync(selection.OriginalFilePath);
        using var sourceStream = await file.OpenReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(sourceStream);

        // Clamps the rectangle to the oriented image. For an 800x600 image with X=790 and
        // Width=100, width becomes 10 and passes. With X=900, x becomes 799 and width 1, which the
        // next check rejects.
        var x = Math.Min(selection.X, decoder.OrientedPixelWidth - 1);
        var y = Math.Min(selection.Y, decoder.OrientedPixelHeight - 1);
        var width = Math.Min(selection.Width, decoder.OrientedPixelWidth - x);
        var height = Math.Min(selection.Height, decoder.OrientedPixelHeight - y);

        // A second size check catches selections that shrink below 10 pixels once clamped to the
        // image edge.
        if (width < 10 || height < 10)
        {
            return ImageCropArtifactResult.Failure("Select a larger area before processing.");
        }

        var transform = new BitmapTransform
        {
            Bounds = new BitmapBounds
            {
                X = x,
                Y = y,
                Width = width,
                Height = height
            }
        };

        // EXIF orientation is respected here, matching the oriented dimensions used for clamping.
        var pixelDataProvider = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            transform,
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.DoNotColorManage);

        var outputFolder = await StorageFolder.GetFolderFromPathAsync(cacheDirectory);
        // FailIfExists makes CreateFileAsync throw on a name clash rather than overwrite. That
        // exception, like any other I/O error, reaches the caller instead of becoming a Failure
        // result.
        var outputFile = await outputFolder.CreateFileAsync(
            Path.GetFileName(outputPath),
            CreationCollisionOption.FailIfExists);

        using var outputStream = await outputFile.OpenAsync(FileAccessMode.ReadWrite);
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, outputStream);

        // Width and height must match the transform bounds so the detached buffer fits. The source
        // DPI is carried over.
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            width,
            height,
            decoder.DpiX,
            decoder.DpiY,
            pixelDataProvider.DetachPixelData());

        // Commits the encoded PNG to the stream before the stream is disposed when the method
        // ends.
        await encoder.FlushAsync();

        return ImageCropArtifactResult.Succeeded(outputPath);
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_' and trims the result; "a:b " becomes
    /// "a_b", and a blank result falls back to "image".
    /// </summary>
    private static string MakeSafeFileName(string value)
    {
        foreach (var invalidChar in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalidChar, '_');
        }

        return string.IsNullOrWhiteSpace(value.Trim()) ? "image" : value.Trim();
    }
}

public sealed class ImageCropArtifactResult
{
    /// <summary>
    /// The constructor is private, so only Succeeded and Failure can build a result, keeping
    /// Success consistent with the field that is set.
    /// </summary>
    private ImageCropArtifactResult(bool success, string? filePath, string? message)
    {
        Success = success;
        FilePath = filePath;
        Message = message;
    }

    public bool Success { get; }

    public string? FilePath { get; }

    public string? Message { get; }

    public static ImageCropArtifactResult Succeeded(string filePath) =>
        new(true, filePath, null);

    public static ImageCropArtifactResult Failure(string message) =>
        new(false, null, message);
}
