
/*
 * Mutable description of a file attached to an AI request, with privacy flags, and a best-effort
 * size lookup that feeds a one-line metadata summary.
 */
namespace NorraVio.WinUI.Models.Ai;

public sealed class AiInputAttachment
{
    /// <summary>
    /// Each new instance gets a fresh GUID string unless a caller assigns one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string FilePath { get; set; } = string.Empty;
    public string MimeType { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public AiInputAttachmentKind Kind { get; set; }
    public bool ContainsStudentData { get; set; }
    public bool RequiresTeacherReview { get; set; }

    public long? TryGetFileSizeBytes()
    {
        try
        {
            // Null is returned both when the file is absent and, through the catch, on IO, access
            // or path errors, so callers never see those exceptions.
            return File.Exists(FilePath) ? new FileInfo(FilePath).Length : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    public string ToMetadataDebugString()
    {
        var size = TryGetFileSizeBytes();
        return $"kind={Kind}; mimeType={MimeType}; displayName={DisplayName}; fileSizeBytes={(size.HasValue ? size.Value.ToString() : "unknown")}; containsStudentData={ContainsStudentData}; requiresTeacherReview={RequiresTeacherReview}";
    }
}
