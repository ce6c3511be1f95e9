namespace NorraVio.WinUI.Models;

public enum MaterialInputType
{
    AudioScript,
    Data,
    Diagram,
    Dialogue,
    ExistingDocument,
    ExistingMaterial,
    ExistingText,
    FactualText,
    HistoricalSource,
    Image,
    LiteraryText,
    StudentWork,
    Table,
    Text,
    TopicOnly,
    Transcript,
    VideoTranscript,
    VisualInput
}
