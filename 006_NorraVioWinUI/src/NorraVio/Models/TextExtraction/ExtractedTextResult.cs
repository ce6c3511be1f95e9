/*
 * Outcome of one text extraction, together with the status codes it uses and their display labels.
 */
using System;
using System.Collections.Generic;

namespace NorraVio.Models.TextExtraction;

public sealed class ExtractedTextResult
{
    public bool Success { get; set; }
    public string ExtractedText { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
    public string? JobId { get; set; }
    public string SourceKind { get; set; } = string.Empty;
    public string SourceReferenceId { get; set; } = string.Empty;
    public string Status { get; set; } = TextExtractionStatuses.NotStarted;
    /// <summary>
    /// Both flags default to true, so a result is treated as raw student data that needs a privacy
    /// pass unless its producer clears them.
    /// </summary>
    public bool RequiresPrivacyPass { get; set; } = true;
    public bool ContainsRawStudentData { get; set; } = true;
    public bool IsPlaceholder { get; set; }
    public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();
}

public static class TextExtractionStatuses
{
    public const string NotRequired = "NotRequired";
    public const string NotStarted = "NotStarted";
    public const string Pending = "Pending";
    public const string Running = "Running";
    public const string Completed = "Completed";
    public const string Failed = "Failed";
    public const string NotSupported = "NotSupported";
    public const string TextRequired = "TextRequired";
    public const string PlaceholderOnly = "PlaceholderOnly";

    /// <summary>
    /// Several statuses share the label "Text extraction required", and any unknown or null status
    /// falls to the default arm with that same label instead of throwing. For example, Pending and
    /// PlaceholderOnly display identically.
    /// </summary>
    public static string GetLabel(string status) => status switch
    {
        NotRequired => "Not required",
        NotStarted => "Text extraction required",
        Pending => "Text extraction required",
        Running => "Text extraction running",
        Completed => "Text ready",
        Failed => "Extraction failed",
        NotSupported => "Not supported yet",
        TextRequired => "Text extraction required",
        PlaceholderOnly => "Text extraction required",
        _ => "Text extraction required",
    };
}
