namespace NorraVio.WinUI.Models;

public static class ImportedResourceTypeExtensions
{
    /// <summary>
    /// Only the multi-word types get friendly labels; the rest use their enum names, as in the
    /// Context Manager's own labels.
    /// </summary>
    public static string ToLabel(this ImportedResourceType type)
        => type switch
        {
            ImportedResourceType.BackgroundInformation => "Background information",
            ImportedResourceType.StudentWork => "Student work",
            ImportedResourceType.AssessmentTemplate => "Assessment template",
            ImportedResourceType.SolutionOrExpectation => "Solution or expectation",
            ImportedResourceType.AssessmentStandard => "Assessment standard",
            _ => type.ToString()
        };
}
