namespace NorraVio.WinUI.Models.Ai;

/// <summary>
/// Every value needs a FieldSemanticCatalog entry; Unknown and ReviewerNotes stand for the entries
/// with the same purpose.
/// </summary>
public enum AiAssistFieldType
{
    MaterialIdeas,
    Title,
    LearningObjective,
    LessonObjective,
    SuccessCriteria,
    EvaluationObjective,
    GenerationBrief,
    GenerationPrompt,
    ImagePrompt,
    StudentInstruction,
    TeacherInstruction,
    TaskInstruction,
    Method,
    ActivityDescription,
    DidacticRemark,
    DifferentiationNote,
    AssessmentCriterion,
    FeedbackNote,
    PlanningNote,
    PlanningCell,
    TeacherEvaluationComment,
    TeacherReportComment,
    GenericShortText,
    Unknown = GenericShortText,
    ReviewerNotes = FeedbackNote
}
