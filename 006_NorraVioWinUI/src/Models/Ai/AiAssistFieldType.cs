namespace NorraVio.WinUI.Models.Ai;

public enum AiAssistFieldType
{
    Unknown,
    Title,
    LearningObjective,
    LessonObjective,
    SuccessCriteria,
    EvaluationObjective,
    AssessmentCriterion,
    ActivityDescription,
    Method,
    TaskInstruction,
    StudentInstruction,
    TeacherInstruction,
    DidacticRemark,
    DifferentiationNote,
    PlanningNote,
    PlanningCell,
    MaterialIdeas,
    GenerationBrief,
    GenerationPrompt,
    ImagePrompt,
    FeedbackNote,
    TeacherEvaluationComment,
    TeacherReportComment,
    ReviewerNotes,
    GenericShortText
}
