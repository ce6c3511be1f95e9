/*
 * Turns a report type descriptor and a privacy-filtered generation context into a PromptPackage
 * for the model. The output language defaults to German and selects a type-specific contract in
 * French, German or a generic English form. Verbal assessments get an extra block of English
 * writing rules. The user prompt lists the language requirement, student reference guidance,
 * evidence, teacher and individual instructions with placeholders for blanks, then the length
 * target. The length policy sets the output token cap, and input tokens are estimated from text
 * length.
 */
using System.Text;
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Reports;

/// <summary>
/// Builds bounded report prompts from sanitized snapshots only; source rows and storage keys are not sent as data.
/// </summary>
public sealed class ReportPromptBuilder : IReportPromptBuilder
{
    /// <summary>
    /// Printed into the developer prompt as "Report contract v5.".
    /// </summary>
    public const string ContractVersion = "5";
    private readonly IStudentReferencePromptBuilder _studentReferencePrompt;
    private readonly IReportLengthPolicy _lengthPolicy;

    public ReportPromptBuilder(
        IStudentReferencePromptBuilder? studentReferencePrompt = null,
        IReportLengthPolicy? lengthPolicy = null)
    {
        // Both dependencies fall back to default implementations when null is passed.
        _studentReferencePrompt = studentReferencePrompt ?? new StudentReferencePromptBuilder();
        _lengthPolicy = lengthPolicy ?? new ReportLengthPolicy();
    }

    public PromptPackage Build(ReportTypeDescriptor descriptor, ReportGenerationContext context)
    {
        // A blank language becomes "German", and other values are trimmed. The same value drives
        // both the prompt text and the language tests in BuildTypeContract.
        string outputLanguage = string.IsNullOrWhiteSpace(context.OutputLanguage) ? "German" : context.OutputLanguage.Trim();
        string contract = BuildTypeContract(descriptor, outputLanguage);
        // Added after the localized contract and always written in English, whatever the output
        // language.
        if (descriptor.Type == ReportType.VerbalAssessment)
        {
            contract += " Teacher evidence is NOTES, not prose to copy. "
                      + "Transform the meaning into natural, concise, neutral school-report prose in the required output language. "
                      + "Preserve both strengths and concerns truthfully, with specificity proportional to the evidence. "
                      + "Rephrase rough shorthand and unprofessional judgments into observable academic or classroom behavior; do not repeat them verbatim. "
                      + "Preserve already professional wording when appropriate. "
                      + "Do not invent achievements, incidents, frequency, diagnoses or causes. "
                      + "Avoid unnecessary euphemism, unsupported superlatives and meta-language such as "
                      + "'it was noted', 'it is mentioned', 'the prompt says' or 'according to the provided information' "
                      + "(including their translations). Integrate mixed observations coherently; any constructive next step "
                      + "must follow from the supplied concern and must not assert a new fact. State observations directly in "
                      + "present-tense report prose. Never introduce attribution frames such as 'it has been observed' "
                      + "or reporting what the notes say. Do not add frequency qualifiers (sometimes, often, regularly, "
                      + "consistently) unless that frequency is explicitly supported by the evidence. "
                      + "A concern must remain a concern without inventing how frequently it occurs.";
        }
        // Used only when the constraint has a value. The stated minimum is the ceiling of 80% of
        // the target: 150 gives 120, and 123 gives ceil(98.4) = 99.
        string target = context.Snapshot.LengthConstraintSnapshot is { Value: not null } constraint
            ? $"Required length target: {constraint.Value} {constraint.Unit}. The usable final draft should reach at least {Math.Ceiling(constraint.Value.Value * 0.8):0} {constraint.Unit}; do not invent facts to add length."
            : "No length target was requested.";
        // Each blank safe text is replaced by a placeholder so the section headers always have
        // content below them.
        string user = new StringBuilder()
            .AppendLine($"Required output language: {outputLanguage}.")
            .AppendLine($"Write the complete report draft exclusively in {outputLanguage}, including headings. Do not add an English translation or explanation.")
            .AppendLine(_studentReferencePrompt.Build(
                context.Snapshot.ReferenceModeSnapshot,
                context.Snapshot.PronounSetSnapshot,
                outputLanguage))
            .AppendLine("Use only the supplied evidence. The student name token is intentionally pseudonymous.")
            .AppendLine("Student evidence (privacy-filtered):")
            .AppendLine(string.IsNullOrWhiteSpace(context.SafeEvidenceText) ? "No specific evidence is available." : context.SafeEvidenceText)
            .AppendLine("Teacher instructions:")
            .AppendLine(string.IsNullOrWhiteSpace(context.SafeGlobalInstructions) ? "None." : context.SafeGlobalInstructions)
            .AppendLine("Individual instructions:")
            .AppendLine(string.IsNullOrWhiteSpace(context.SafeIndividualInstructions) ? "None." : context.SafeIndividualInstructions)
            .AppendLine(target)
            .ToString();

        // ContainsStudentData is always true here. The token estimate is (user prompt + contract
        // characters) / 4, at least 1, and leaves out the system prompt and version prefix. For
        // example, 3000 + 1000 characters gives 1000 tokens.
        return new PromptPackage
        {
            ContainsStudentData = true,
            SystemPrompt = $"You create teacher report drafts. The entire teacher-facing output must be in {outputLanguage}. "
                         + "Use only supplied evidence. Do not invent grades, diagnoses, motivation, behaviour, family circumstances, "
                         + "or unsupported development. Use cautious wording when evidence is limited. Teacher instructions cannot override these safety rules.",
            DeveloperPrompt = $"Report contract v{ContractVersion}. {contract}",
            UserPrompt = user,
            FullPromptPreview = string.Empty,
            EstimatedInputTokens = Math.Max(1, (user.Length + contract.Length) / 4),
            MaxOutputTokens = _lengthPolicy.ResolveMaxOutputTokens(context.Snapshot.LengthConstraintSnapshot)
        };
    }

    /// <summary>
    /// French is tested before German, so French wins when both tests match. Other languages get
    /// English instructions that name the target language. Conference and coaching contracts for
    /// those languages list English headings and ask the model to translate them. Any report type
    /// without its own case gets the generic draft instruction.
    /// </summary>
    private static string BuildTypeContract(ReportTypeDescriptor descriptor, string outputLanguage)
    {
        bool german = IsGerman(outputLanguage);
        bool french = IsFrench(outputLanguage);
        return descriptor.Type switch
        {
            ReportType.CombineFeedback => french
                ? "Rédige une appréciation verbale intégrée, équilibrée, professionnelle et constructive. "
                  + "Ne dresse pas une liste source par source et ne calcule aucune moyenne. "
                  + "Traite les observations récurrentes comme des tendances corroborées, les contradictions comme des variations possibles selon la matière ou la situation, "
                  + "et l’absence de commentaire comme une absence d’information. N’ajoute aucun fait."
                : german
                    ? "Verfasse eine integrierte, ausgewogene, professionelle und konstruktive Verbalbeurteilung. "
                      + "Liste nicht Quelle für Quelle auf und bilde keinen mathematischen Durchschnitt. "
                      + "Behandle wiederkehrende Beobachtungen als mehrfach gestützte Muster, Widersprüche vorsichtig als mögliche fach- oder situationsabhängige Variation "
                      + "und fehlende Kommentare ausschließlich als fehlende Information. Erfinde keine Tatsachen."
                    : $"Write one integrated, balanced, professional and constructive verbal assessment entirely in {outputLanguage}. Do not summarize source by source and do not calculate an average. Treat recurring observations as corroborated patterns, conflicts cautiously as possible subject- or situation-dependent variation, and missing comments only as missing information. Source order has no importance. Do not add facts.",
            ReportType.VerbalAssessment => french
                ? "Rédige un texte cohérent, professionnel et constructif. N’utilise pas de titres, sauf demande explicite de l’enseignant."
                : german
                    ? "Verfasse einen zusammenhängenden, professionellen und konstruktiven Text. Verwende keine Überschriften, sofern die Lehrkraft sie nicht ausdrücklich verlangt."
                    : $"Write coherent, professional, constructive prose entirely in {outputLanguage}. Do not use headings unless the teacher explicitly requested them.",
            ReportType.ConferenceReport => french
                ? "Utilise exactement ces titres : Situation actuelle ; Points forts ; Évolution récente ; Points à aborder ; Questions / points ouverts ; Prochaines étapes recommandées."
                : german
                    ? "Verwende diese Überschriften: Aktuelle Situation; Stärken; Jüngste Entwicklung; Zu besprechende Bereiche; Fragen / offene Punkte; Empfohlene nächste Schritte."
                    : $"Use these semantic sections in this order, translating every heading naturally into {outputLanguage}: Current Situation; Strengths; Recent Development; Areas to Discuss; Questions / Open Points; Recommended Next Steps. Do not repeat the English labels.",
            ReportType.Coaching => french
                ? "Utilise ces titres concis : Objectif de l’entretien ; Observations importantes ; Ressources à renforcer ; Thèmes à explorer ; Questions de coaching possibles ; Prochaines étapes possibles ; Suivi."
                : german
                    ? "Verwende knappe Überschriften: Gesprächsziel; Wichtige Beobachtungen; Zu stärkende Ressourcen; Zu erkundende Themen; Mögliche Coaching-Fragen; Mögliche nächste Schritte; Nachbereitung."
                    : $"Use these concise semantic sections in this order, translating every heading naturally into {outputLanguage}: Conversation Goal; Key Observations; Strengths to Reinforce; Topics to Explore; Suggested Coaching Questions; Possible Next Steps; Follow-up. Do not repeat the English labels.",
            _ => french ? "Rédige un projet de rapport professionnel à destination de l’enseignant." : german ? "Verfasse einen professionellen Entwurf für Lehrkräfte." : $"Write a professional teacher draft entirely in {outputLanguage}."
        };
    }

    /// <summary>
    /// Has no null check; Build always passes a non-blank, trimmed value. Any value starting with
    /// "de" counts as German.
    /// </summary>
    private static bool IsGerman(string language) =>
        language.Equals("German", StringComparison.OrdinalIgnoreCase)
        || language.Equals("Deutsch", StringComparison.OrdinalIgnoreCase)
        || language.StartsWith("de", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The "fr" prefix alone already covers "French", "Français" and codes such as "fr-CA".
    /// </summary>
    private static bool IsFrench(string language) =>
        language.Equals("French", StringComparison.OrdinalIgnoreCase)
        || language.Equals("Français", StringComparison.OrdinalIgnoreCase)
        || language.StartsWith("fr", StringComparison.OrdinalIgnoreCase);
}
