/*
 * Turns a transcript source into a model, or into text for an audience.
 */
namespace NorraVio.WinUI.Services.DocumentOutput;

public interface ITranscriptDocumentFormatter
{
    TranscriptDocumentModel Parse(TranscriptDocumentSource source);

    string Format(TranscriptDocumentSource source, string audience);
}
