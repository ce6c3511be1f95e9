/*
 * Domain enumerations shared across the app: learning levels, AI content provenance, task
 * modality, artifact file and source roles, artifact kinds, and chat roles and message states.
 * None assigns explicit values, so each member's number follows its position and the first member
 * is the default.
 */
namespace NorraVio.Models;

public enum AcademicLevel
{
    Primary,
    Secondary1,
    Secondary2,
    AdultEducation,
    IntegrationCourse,
    AcademicPrep
}

public enum AiContentOrigin
{
    Unknown,
    Human,
    AiAssisted,
    AiRevised,
    AiGenerated,
    AiSpecific
}

public enum AiTaskModality
{
    TextOnly,
    Vision,
    Audio
}

public enum ArtifactFileRole
{
    PrimaryEditable,
    ExportPdf,
    AnswerKey,
    Presentation,
    Audio,
    Image,
    ArchiveCopy
}

public enum ArtifactSourceRole
{
    PrimaryContext,
    Reference,
    DerivedFrom
}

public enum ArtifactSourceType
{
    Material,
    MaterialChunk,
    Artifact,
    Curriculum
}

public enum ArtifactType
{
    Activity,
    Worksheet,
    Test,
    SolutionSheet,
    ExpectationHorizon,
    Rubric,
    Presentation,
    BoardTemplate,
    Mindmap,
    Image,
    Audio,
    Communication
}

public enum AssistantRole
{
    User,
    Assistant,
    System
}

/// <summary>
/// Parallel to AssistantRole but with SystemInternal in place of System, so converting between the
/// two by name fails for that member.
/// </summary>
public enum ChatMessageRole
{
    User,
    Assistant,
    SystemInternal
}

public enum ChatMessageStatus
{
    Pending,
    Streaming,
    Completed,
    Cancelled,
    Failed,
    Superseded
}
