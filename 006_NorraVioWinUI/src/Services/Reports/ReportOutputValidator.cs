/*
 * Checks a generated report draft and reports problems without ever changing the text. Output that
 * is blank or shorter than 8 characters once trimmed is the only failure. Any other draft is
 * accepted, together with a list of advisory warnings. The warnings come from the evidence
 * snapshot, the combine-feedback source data, a scan for diagnostic terms, a length check through
 * the injected length policy, a certainty pattern, and verbal-assessment checks handed to
 * VerbalAssessmentWritingContract. Messages are German when the output language is detected as
 * German and English otherwise.
 */
using System.Text.RegularExpressions;
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Reports;

/// <summary>
/// Detects generation failures and surfaces safety warnings without changing the teacher's wording.
/// </summary>
public sealed class ReportOutputValidator : IReportOutputValidator
{
    /// <summary>
    /// Measures the draft against the snapshot's length constraint. A ReportLengthPolicy is created
    /// when the constructor receives null.
    /// </summary>
    private readonly IReportLengthPolicy _lengthPolicy;

    public ReportOutputValidator(IReportLengthPolicy? lengthPolicy = null)
    {
        _lengthPolicy = lengthPolicy ?? new ReportLengthPolicy();
    }

    /// <summary>
    /// Matched as case-insensitive substrings anywhere in the draft, so a term inside a longer word
    /// also counts.
    /// </summary>
    private static readonly string[] DiagnosticTerms = ["dyslexic", "adhd", "learning disability", "behavioral disorder"];

    public ReportOutputValidationResult Validate(ReportTypeDescriptor descriptor, ReportGenerationContext context, string output)
    {
        bool german = IsGermanOutput(context.OutputLanguage);
        bool french = IsFrenchOutput(context.OutputLanguage);
        // The draft is trimmed before the length check, so "  OK.  " counts as 3 characters and
        // fails. A failure returns a single message and no other checks run.
        if (string.IsNullOrWhiteSpace(output) || output.Trim().Length < 8)
        {
            return new ReportOutputValidationResult(false,
            [
                german
                    ? "Das lokale Modell hat keinen verwendbaren Beurteilungstext geliefert."
                    : "The local model did not return usable report text."
            ]);
        }
        List<string> warnings = [];
        if (context.Snapshot.EvidenceAvailability == ReportEvidenceAvailability.NoEvidence)
        {
            warnings.Add(german
                ? "Keine konkrete Evidenz verfügbar. Bitte prüfen Sie den Entwurf vor der Verwendung."
                : "No specific evidence is available. Review the draft before use.");
        }
        // Fires only when there is exactly one source. Zero sources add no warning here.
        if (descriptor.Type == ReportType.CombineFeedback && context.Snapshot.CombineFeedbackSourceIds.Count == 1)
        {
            warnings.Add(german
                ? "Nur eine Feedbackquelle ist verfügbar. Bitte prüfen Sie die ausgewogene Aussagekraft des Entwurfs."
                : "Only one feedback source is available. Review the draft's balance.");
        }
        // When CombineFeedbackData is null, the ?. chain yields null and "== true" treats it as
        // false. Otherwise it looks for included entries that have no matched student id.
        if (descriptor.Type == ReportType.CombineFeedback && context.Project.CombineFeedbackData?.Sources.SelectMany(source => source.Entries).Any(item => item.IsIncluded && string.IsNullOrWhiteSpace(item.MatchedStudentId)) == true)
        {
            warnings.Add(german ? "Einige Feedbackeinträge sind nicht zugeordnet und wurden nicht verwendet." : "Some feedback entries are unresolved and were not used.");
        }
        // Relies on one of the stored warning texts containing "duplicate" in any letter case.
        if (descriptor.Type == ReportType.CombineFeedback && context.Project.CombineFeedbackData?.Warnings.Any(warning => warning.Contains("duplicate", StringComparison.OrdinalIgnoreCase)) == true)
        {
            warnings.Add(german ? "Eine doppelte Feedbackquelle wurde erkannt. Bitte prüfen Sie die Quellenauswahl." : "A duplicate feedback source was detected. Review the selected sources.");
        }
        foreach (string term in DiagnosticTerms)
        {
            if (output.Contains(term, StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add(german
                    ? "Möglicherweise nicht belegte diagnostische Formulierung erkannt."
                    : "Potential unsupported diagnostic wording detected.");
                // Stops after the first hit, so any number of matching terms produces one warning.
                break;
            }
        }
        ReportLengthMeasurement length = _lengthPolicy.Measure(output, context.Snapshot.LengthConstraintSnapshot);
        // A draft below the minimum is reported only as too short; the over-length test runs only
        // when no expansion is needed. With a target of 200, an actual of 251 exceeds 250 and
        // warns, while 250 does not.
        if (length.RequiresExpansion)
        {
            warnings.Add(german
                ? $"Der Entwurf unterschreitet die Mindestlänge von {length.MinimumAcceptable} {FormatLengthUnit(length.Unit, german)}."
                : $"The draft is below the minimum length of {length.MinimumAcceptable} {FormatLengthUnit(length.Unit, false)}.");
        }
        else if (length.HasTarget && length.Actual > length.Target * 1.25)
        {
            warnings.Add(german
                ? "Der gewünschte Umfang wird deutlich überschritten."
                : "The requested length is substantially exceeded.");
        }
        // The word boundaries stop matches inside other words. The pattern holds only these
        // English words and is checked only when the snapshot has no evidence.
        if (context.Snapshot.EvidenceAvailability == ReportEvidenceAvailability.NoEvidence
            && Regex.IsMatch(output, "\\b(always|never|clearly unmotivated|has no interest)\\b", RegexOptions.IgnoreCase))
        {
            warnings.Add(german
                ? "Bei begrenzter Evidenz wurde eine möglicherweise unbelegte Gewissheit erkannt."
                : "Potential unsupported certainty detected with limited evidence.");
        }
        // The three checks below apply only to verbal assessments. The frequency check compares
        // the draft against the privacy-filtered evidence text.
        if (descriptor.Type == ReportType.VerbalAssessment && VerbalAssessmentWritingContract.HasMetaLanguage(output))
        {
            warnings.Add(german
                ? "Der Entwurf enthält berichtende Metasprache. Bitte direkt formulieren."
                : "The draft contains attribution/meta-language. Review the professional wording.");
        }
        if (descriptor.Type == ReportType.VerbalAssessment
            && VerbalAssessmentWritingContract.HasUnsupportedFrequency(output, context.SafeEvidenceText))
        {
            warnings.Add(german
                ? "Bitte die nicht belegte Häufigkeitsangabe prüfen."
                : "Review the frequency claim, which is not supported by the supplied evidence.");
        }
        if (descriptor.Type == ReportType.VerbalAssessment
            && VerbalAssessmentWritingContract.HasUnprofessionalJudgment(output))
        {
            warnings.Add(german
                ? "Bitte die informelle oder pauschale Beurteilung professionell umformulieren."
                : "Review the informal or blanket judgment before using this report.");
        }
        // Reaching this point always means valid; every warning gathered above is advisory.
        return new ReportOutputValidationResult(true, warnings);
    }

    /// <summary>
    /// Any unit other than Characters is labelled as words.
    /// </summary>
    private static string FormatLengthUnit(ReportLengthUnit unit, bool german) =>
        unit == ReportLengthUnit.Characters
            ? german ? "Zeichen" : "characters"
            : german ? "Wörtern" : "words";

    private static bool IsFrenchOutput(string language) =>
        !string.IsNullOrWhiteSpace(language)
        && (language.Equals("French", StringComparison.OrdinalIgnoreCase)
            || language.Equals("Français", StringComparison.OrdinalIgnoreCase)
            || language.StartsWith("fr", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null or blank input gives false, so messages fall back to English. Any value starting with
    /// "de", such as "de-AT", counts as German.
    /// </summary>
    private static bool IsGermanOutput(string language) =>
        !string.IsNullOrWhiteSpace(language)
        && (language.Equals("German", StringComparison.OrdinalIgnoreCase)
            || language.Equals("Deutsch", StringComparison.OrdinalIgnoreCase)
            || language.StartsWith("de", StringComparison.OrdinalIgnoreCase));
}
