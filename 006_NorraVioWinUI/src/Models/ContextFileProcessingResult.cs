/*
 * Outcome of processing one context file: a success flag, flags for unsupported type, vision need,
 * teacher review, AI generation, placeholder and metadata-only results, optional label, texts and
 * preview, a token estimate, a message starting empty and warnings starting as an empty list.
 */
using System.Collections.Generic;

namespace NorraVio.WinUI.Models
{
    public sealed class ContextFileProcessingResult
    {
        public bool Success { get; set; }
        public bool IsUnsupportedFileType { get; set; }
        public bool RequiresVisionProvider { get; set; }
        public bool RequiresTeacherReview { get; set; }
        public bool IsAiGenerated { get; set; }
        public bool IsPlaceholder { get; set; }
        public bool IsMetadataOnly { get; set; }
        public string? FileTypeLabel { get; set; }
        public string? ExtractedText { get; set; }
        public string? TranscriptText { get; set; }
        public string? Preview { get; set; }
        public int TokenEstimate { get; set; }
        public string Message { get; set; } = string.Empty;
        public List<string> Warnings { get; set; } = new();
    }
}
