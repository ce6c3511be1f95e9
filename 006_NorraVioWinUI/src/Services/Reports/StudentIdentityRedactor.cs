using System.Text.RegularExpressions;
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Reports;

/// <summary>
/// Replaces the student's display name, preferred first name and alias with the stable student
/// token, so report evidence reaches the model without the real name. Longer names are replaced
/// first, so "Mia Keller" is not left as "[[TA_STUDENT_NAME]] Keller".
/// </summary>
public sealed class StudentIdentityRedactor : IStudentIdentityRedactor
{
    public string Redact(string text, StudentProfile student)
    {
        ArgumentNullException.ThrowIfNull(student);
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        var names = new[] { student.DisplayName, student.PreferredFirstName, student.StudentAlias }
            .Concat((student.DisplayName ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(name => !string.IsNullOrWhiteSpace(name) && name!.Trim().Length >= 2)
            .Select(name => name!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(name => name.Length);
        var result = text;
        foreach (var name in names)
        {
            result = Regex.Replace(result, @"(?<!\w)" + Regex.Escape(name) + @"(?!\w)", StudentReferenceTokens.StudentName, RegexOptions.IgnoreCase);
        }

        return result;
    }
}
