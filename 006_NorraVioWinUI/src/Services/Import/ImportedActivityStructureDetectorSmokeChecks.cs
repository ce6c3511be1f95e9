/*
 * Runs the activity/solution detector against fixed in-memory resources and returns one message
 * per failed expectation, so an empty list means every case passed. One detector instance serves
 * all cases, and each case builds a fresh resource. Four heading layouts must come back usable for
 * material projection, while student work and a text with no recognisable heading must not. No
 * check stops the run early, so every failure is collected in a single call.
 */
namespace NorraVio.WinUI.Services.Import;

/// <summary>Lightweight local checks for activity/solution detector behavior.</summary>
public static class ImportedActivityStructureDetectorSmokeChecks
{
    public static IReadOnlyList<string> Run()
    {
        var failures = new List<string>();
        var detector = new ImportedActivityStructureDetector();

        RequireUsable(failures, detector.Detect(new Models.ImportedResource
        {
            Type = Models.ImportedResourceType.Activity,
            Sensitivity = Models.ImportedResourceSensitivity.TeacherMaterial,
            ExtractedText = "# Activity\nRead the text and answer the questions.\n\n1. What happened?\n2. Why?\n\n# Solutions\n1. ...\n2. ..."
        }), "Markdown headings");

        RequireUsable(failures, detector.Detect(new Models.ImportedResource
        {
            Type = Models.ImportedResourceType.Activity,
            Sensitivity = Models.ImportedResourceSensitivity.TeacherMaterial,
            ExtractedText = "Activity\nRead the text and answer the questions.\n\n1. What happened?\n2. Why?\n\nSolutions\n1. ...\n2. ..."
        }), "Plain DOCX-style headings");

        // German headings with trailing colons and no Markdown marker, with an umlaut in the
        // solution heading.
        RequireUsable(failures, detector.Detect(new Models.ImportedResource
        {
            Type = Models.ImportedResourceType.Activity,
            Sensitivity = Models.ImportedResourceSensitivity.TeacherMaterial,
            ExtractedText = "Aufgaben:\n1. Lies den Text.\n2. Beantworte die Fragen.\n\nLösungen:\n1. ...\n2. ..."
        }), "German headings");

        // There is no activity heading at all, only a solution heading after ordinary
        // instructions, and this case still expects a usable result.
        RequireUsable(failures, detector.Detect(new Models.ImportedResource
        {
            Type = Models.ImportedResourceType.Activity,
            Sensitivity = Models.ImportedResourceSensitivity.TeacherMaterial,
            ExtractedText = "Name: __________\nRead the following text.\nAnswer the questions.\n\nAnswer Key:\n1. ...\n2. ..."
        }), "Solution heading only");

        // The text carries both headings that pass in the first case, so a usable result here can
        // only come from ignoring the student-work type and sensitivity.
        if (detector.Detect(new Models.ImportedResource
        {
            Type = Models.ImportedResourceType.StudentWork,
            Sensitivity = Models.ImportedResourceSensitivity.StudentWork,
            ExtractedText = "# Activity\nStudent answer\n# Solutions\nPrivate"
        }).IsUsableForMaterialProjection)
        {
            failures.Add("Student work must not be usable for material projection.");
        }

        // Answers are mentioned only in running prose with no heading line, so a usable result
        // here would mean loose wording alone was accepted.
        if (detector.Detect(new Models.ImportedResource
        {
            Type = Models.ImportedResourceType.Activity,
            Sensitivity = Models.ImportedResourceSensitivity.TeacherMaterial,
            ExtractedText = "Overview:\nThis file mentions answers but has no answer key heading."
        }).IsUsableForMaterialProjection)
        {
            failures.Add("Ambiguous content must not be auto-projectable.");
        }

        return failures;
    }

    /// <summary>
    /// Records the case name with a fixed message when the result is not usable; a usable result
    /// adds nothing.
    /// </summary>
    private static void RequireUsable(
        List<string> failures,
        Models.ImportedActivityStructureDetectionResult result,
        string caseName)
    {
        if (!result.IsUsableForMaterialProjection)
        {
            failures.Add($"{caseName}: expected usable activity/solution structure.");
        }
    }
}
