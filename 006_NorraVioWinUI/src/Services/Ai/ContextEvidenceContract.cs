namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Canonical neutral rule that prevents source representations from leaking into
/// student-facing output as if they were the source itself.
/// </summary>
public static class ContextEvidenceContract
{
    /// <summary>
    /// Sent to the model verbatim, so a change to this wording changes how every generation treats
    /// OCR, transcripts and image interpretations. Keep it neutral and self-contained.
    /// </summary>
    public const string Instruction = "Context sources, OCR, transcripts, image interpretations, source summaries and context metadata are INTERNAL EVIDENCE for reasoning, not student-facing copy. Unless the teacher explicitly requests a transcription, description, quotation or source reproduction, do not paste or prepend these representations into student material. Refer naturally to the original source (for example: Look closely at the image; Using the source). Keep source identity and attribution where required, but never present an internal image interpretation as the image itself. This applies to writing tasks, Create Text, questions and Multiple Choice. Existing solution/model-response requirements still apply.";
}
