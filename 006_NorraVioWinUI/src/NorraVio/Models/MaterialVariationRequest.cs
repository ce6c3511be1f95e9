/*
 * Options for deriving a variation from one source material. By default it asks for an Easier
 * variant that includes only a student page.
 */
namespace NorraVio.Models;

public sealed class MaterialVariationRequest
{
    public string VariationKind { get; set; } = "Easier";
    public string Instructions { get; set; } = string.Empty;
    public bool IncludeStudentPage { get; set; } = true;
    public bool IncludeSolution { get; set; }
    public bool IncludeTeacherNotes { get; set; }
    public bool IncludeDidacticRemarks { get; set; }
    public bool PreserveLearningObjective { get; set; }
    public bool PreserveVocabularyItems { get; set; }
    public string SourceMaterialId { get; set; } = string.Empty;
}
