using NorraVio.Models;

namespace NorraVio.WinUI.Services.Reports;

/// <summary>Tells the model how to refer to the student without knowing the name.</summary>
public sealed class StudentReferencePromptBuilder : IStudentReferencePromptBuilder
{
    public string Build(StudentReferenceMode referenceMode, StudentPronounSet pronounSet, string outputLanguage)
    {
        var pronouns = pronounSet switch
        {
            StudentPronounSet.Masculine => "he/him",
            StudentPronounSet.Feminine => "she/her",
            StudentPronounSet.Neutral => "they/them",
            _ => null
        };
        var rule = referenceMode switch
        {
            StudentReferenceMode.NameOnly =>
                $"Refer to the student only by the exact token {StudentReferenceTokens.StudentName}; do not use pronouns for the student.",
            StudentReferenceMode.PronounSet when pronouns is not null =>
                $"Use the exact token {StudentReferenceTokens.StudentName} at least once where the name is required and otherwise refer to the student with the pronouns {pronouns}.",
            _ =>
                $"Use the exact token {StudentReferenceTokens.StudentName} wherever the student's name is required" +
                (pronouns is null ? "; avoid gendered pronouns for the student." : $"; otherwise use the pronouns {pronouns}.")
        };
        return $"Student reference (contract v{StudentReferenceTokens.ContractVersion}, output language {outputLanguage}): {rule} Never invent, guess or insert a real name.";
    }
}
