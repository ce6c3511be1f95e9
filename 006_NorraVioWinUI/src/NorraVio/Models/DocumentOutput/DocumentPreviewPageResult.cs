using Windows.Storage.Streams;

namespace NorraVio.Models.DocumentOutput;

/// <summary>Owns the rendered page stream; disposing the result disposes the stream.</summary>
public sealed class DocumentPreviewPageResult : IDisposable
{
    public IRandomAccessStream? Stream { get; set; }
    public string? ErrorCode { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public bool Success => Stream is not null && string.IsNullOrEmpty(ErrorCode);

    public void Dispose() => Stream?.Dispose();
}
