using NorraVio.Models;

namespace NorraVio.WinUI.Services.Reports;

/// <summary>
/// Puts the student's name back into a generated report on this machine. The stable token and
/// the older "[Name]" placeholder are both replaced; a placeholder left over means the name could
/// not be resolved and the draft must not be stored.
/// </summary>
public sealed class StudentReferenceRenderer : IStudentReferenceRenderer
{
    public const string LegacyPlaceholder = "[Name]";

    public StudentReferenceRenderResult Render(string generatedText, StudentProfile student)
    {
        ArgumentNullException.ThrowIfNull(student);
        var text = generatedText ?? string.Empty;
        var name = ResolveName(student);
        var hadToken = text.Contains(StudentReferenceTokens.StudentName, StringComparison.Ordinal);
        var hadLegacy = text.Contains(LegacyPlaceholder, StringComparison.Ordinal);
        if (!string.IsNullOrWhiteSpace(name))
        {
            text = text.Replace(StudentReferenceTokens.StudentName, name, StringComparison.Ordinal)
                .Replace(LegacyPlaceholder, name, StringComparison.Ordinal);
        }

        var tokenLeft = text.Contains(StudentReferenceTokens.StudentName, StringComparison.Ordinal);
        var legacyLeft = text.Contains(LegacyPlaceholder, StringComparison.Ordinal);
        return new StudentReferenceRenderResult(text, hadToken && !tokenLeft, hadLegacy && !legacyLeft, tokenLeft, legacyLeft);
    }

    private static string ResolveName(StudentProfile student) =>
        student.ReferenceMode == StudentReferenceMode.PreferredFirstNameOrDisplayName && !string.IsNullOrWhiteSpace(student.PreferredFirstName)
            ? student.PreferredFirstName.Trim()
            : (student.DisplayName ?? string.Empty).Trim();
}
