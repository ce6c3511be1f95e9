/*
 * A placeholder token and contract version for student references, a builder for the reference
 * instructions in a prompt, and a renderer that turns generated text into text for one student.
 */
using Microsoft.UI.Xaml;
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Reports;

public static class StudentReferenceTokens
{
    public const string StudentName = "[[TA_STUDENT_NAME]]";
    public const string ContractVersion = "1";
}

public interface IStudentReferencePromptBuilder
{
    string Build(StudentReferenceMode referenceMode, StudentPronounSet pronounSet, string outputLanguage);
}

public interface IStudentReferenceRenderer
{
    StudentReferenceRenderResult Render(string generatedText, StudentProfile student);
}
