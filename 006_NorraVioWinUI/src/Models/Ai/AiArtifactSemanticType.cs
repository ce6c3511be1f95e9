namespace NorraVio.WinUI.Models.Ai;

/// <summary>
/// Declared in the order of ArtifactSemanticCatalog, whose positions callers cast to (10 is
/// TeacherNote, 17 GenericProse). The studio pages' own names stand for the catalog entry they
/// read, since every value needs a catalog spec.
/// </summary>
public enum AiArtifactSemanticType
{
    GeneratedStudentContent,
    GeneratedStudentInstruction,
    GeneratedQuestionSet,
    GeneratedSolution,
    GeneratedTeacherNote,
    GeneratedDidacticRemarks,
    GeneratedWarning,
    GeneratedVocabulary,
    SourceText,
    Transcript,
    TeacherNote,
    CommunicationStudent,
    CommunicationParent,
    CommunicationColleague,
    ReportText,
    EvaluationNarrative,
    ImportedText,
    GenericProse,
    StructuredMaterialPackage,
    DidacticRemark = GeneratedDidacticRemarks,
    LessonPlanElement = TeacherNote,
    LessonPlanningNote = TeacherNote,
    WorksheetSection = GeneratedStudentContent
}
