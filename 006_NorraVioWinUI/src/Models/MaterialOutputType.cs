/*
 * Kinds of output a material can yield: student tasks, answer and assessment aids, scaffolds,
 * teacher notes, and technical artifacts.
 */
namespace NorraVio.WinUI.Models;

public enum MaterialOutputType
{
    StudentTask,
    SolutionKey,
    ExpectedAnswer,
    ModelAnswer,
    ExpectationHorizon,
    Rubric,
    Scaffold,
    HelpCard,
    Focus,
    TeacherNotes,
    DidacticRemarks,
    RawPreparationMaterial,
    TechnicalArtifact
}
