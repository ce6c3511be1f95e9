using System;
using System.IO;

namespace NorraVio.WinUI.Models;

public static class ContextDocumentText
{
    /// <summary>Visible deterministic source text without derived DOCX media descriptions.</summary>
    public static string DeterministicText(ContextItem item)
    {
        var extracted = item.ExtractedText;
        var transcript = item.TranscriptText?.Trim();
        // Strips the trailing AI image notes only for .docx files whose transcript starts with the
        // embedded-image marker, contains the review-required heading and is exactly the end of
        // ExtractedText; for example 500 chars of text ending in a 120-char transcript returns the
        // first 380 chars, trailing whitespace trimmed.
        if (!string.IsNullOrWhiteSpace(extracted)
            && !string.IsNullOrWhiteSpace(transcript)
            && string.Equals(Path.GetExtension(item.FilePath), ".docx", StringComparison.OrdinalIgnoreCase)
            && transcript.StartsWith("Embedded image ", StringComparison.Ordinal)
            && transcript.Contains("— AI analysis (review required):", StringComparison.Ordinal)
            && extracted.EndsWith(transcript, StringComparison.Ordinal))
        {
            // Preview/view/edit display deterministic document text only; AI media descriptions remain in ExtractedText.
            return extracted[..^transcript.Length].TrimEnd();
        }
        // Any other case, including a null or blank transcript, returns ExtractedText unchanged.
        return extracted;
    }
}
