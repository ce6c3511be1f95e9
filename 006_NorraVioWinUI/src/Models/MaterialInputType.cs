/*
 * Kinds of input a material can start from: a bare topic, several kinds of text, transcripts,
 * images and data, existing material, or student work.
 */
namespace NorraVio.WinUI.Models;

public enum MaterialInputType
{
    TopicOnly,
    Text,
    ExistingText,
    FactualText,
    LiteraryText,
    HistoricalSource,
    Dialogue,
    Transcript,
    VideoTranscript,
    AudioScript,
    Image,
    VisualInput,
    Diagram,
    Table,
    Data,
    ExistingMaterial,
    ExistingDocument,
    StudentWork
}
