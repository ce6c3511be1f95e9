namespace NorraVio.WinUI.Services.Ai.Prompting.Profiles;

/// <summary>
/// Names of the material parts an output contract can require or a renderer can produce.
/// </summary>
public static class MaterialOutputPart
{
    public const string StudentPage = "StudentPage";
    public const string DidacticRemarks = "DidacticRemarks";
    public const string TeacherNotes = "TeacherNotes";
    public const string Vocabulary = "Vocabulary";
    public const string Warnings = "Warnings";
}
