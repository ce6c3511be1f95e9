namespace NorraVio.WinUI.Models.Ai;

public enum AiArtifactSemanticType
{
    GenericProse,
    SourceText,
    ImportedText,
    Transcript,
    TeacherNote,
    DidacticRemark,
    LessonPlanElement,
    LessonPlanningNote,
    WorksheetSection,
    StructuredMaterialPackage,
    GeneratedStudentContent,
    GeneratedStudentInstruction,
    GeneratedQuestionSet,
    GeneratedSolution,
    GeneratedTeacherNote,
    GeneratedDidacticRemarks,
    GeneratedVocabulary,
    GeneratedWarning,
    EvaluationNarrative,
    ReportText,
    CommunicationStudent,
    CommunicationParent,
    CommunicationColleague
}
