/*
 * Content roles of an imported resource; ImportedResourceTypeExtensions.ToLabel gives five of them
 * spaced display labels.
 */
namespace NorraVio.WinUI.Models;

public enum ImportedResourceType
{
    Source,
    Activity,
    BackgroundInformation,
    Curriculum,
    AssessmentStandard,
    AssessmentTemplate,
    Rubric,
    SolutionOrExpectation,
    StudentWork,
    Other
}
