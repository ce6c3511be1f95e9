/*
 * Defines two Sparkle enums, one for the audience and one for the perspective, each numbered from
 * zero.
 */
namespace NorraVio.WinUI.Models.Ai;

public enum SparkleAudience
{
    Teacher,
    Student,
    MaterialGenerator,
}

public enum SparklePerspective
{
    TeacherAboutStudents,
    TeacherToGenerator,
    StudentFacing,
    TeacherNotes,
    NeutralLabel,
}
