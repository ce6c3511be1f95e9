/*
 * Origin kinds for a context item. Unknown is declared first, so it is value 0 and the value an
 * unset field holds.
 */
namespace NorraVio.WinUI.Models;

public enum ContextSourceKind
{
    Unknown,
    Note,
    File,
    LocalFile,
    UploadedFile,
    Scan,
    SourceDocument,
    ExternalDocument,
    ExternalReference,
    ImportedRecord,
    TeacherMaterial,
    Worksheet,
    StudentWork,
    Evaluation,
    Lesson,
    Sequence,
    TeachingSequence,
    LearningObjective,
    Event
}
