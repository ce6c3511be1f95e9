namespace NorraVio.WinUI.Models;

public enum MaterialOutputType
{
    DidacticRemarks,
    ExpectationHorizon,
    ExpectedAnswer,
    Focus,
    HelpCard,
    ModelAnswer,
    RawPreparationMaterial,
    Rubric,
    Scaffold,
    SolutionKey,
    StudentTask,
    TeacherNotes,
    TechnicalArtifact
}
