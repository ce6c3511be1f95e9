/*
 * Works out which human language each part of a generated material should use, and renders those
 * choices as the LANGUAGE CONTRACT prompt section. The static resolvers take names from a final
 * resolved contract when one exists. Otherwise they walk a priority chain of request parameters
 * that ends in German. BuildLanguageContract then adds extra rules for foreign-language exercises,
 * a no-translation rule when the task and teacher languages differ, and a German du/ihr address
 * rule. Keyword matching over a concatenation of request fields decides whether a request is a
 * fill-in-the-gap, a foreign-language exercise, or an explicit bilingual or translation task.
 */
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai.Prompting.Common;

public sealed class LanguageContractBuilder
{
    /// <summary>
    /// The five base lines come directly from the context's language contract. The remaining lines
    /// depend on flags and language names already on the context, which this method only normalizes
    /// for comparison.
    /// </summary>
    public PromptSection BuildLanguageContract(PromptBuildContext context)
    {
        var contract = context.LanguageContract;
        var lines = new List<string>
        {
            contract.ToDiagnosticText(),
            $"- Student-facing task content: {contract.MaterialContentLanguage}.",
            $"- Short classroom instructions: {contract.StudentInstructionLanguage}.",
            $"- Expected student responses: {contract.StudentResponseLanguage}.",
            $"- Solutions and model answers: {contract.SolutionLanguage}.",
            $"- Teacher notes, didactic remarks, labels, and explanations: {contract.TeacherFacingLanguage}.",
        };

        if (context.IsForeignLanguageExercise)
        {
            // Fill-in-the-gap requests get rules about sentenceWithTarget and its [[...]] marker.
            // Any other foreign-language exercise gets the equivalent rules for studentPage
            // sentences.
            var isFillInTheGap = IsFillInTheGapRequest(context.Request);
            if (isFillInTheGap)
            {
                lines.Add($"- Fill-in-the-Gap sentenceWithTarget items stay fully in {context.StudentTaskLanguage} except for the [[...]] marker around the target.");
                lines.Add("- Do not mix teacher-facing language, translations, or support-language notes into sentenceWithTarget unless the teacher explicitly requested a bilingual, translation, or mediation task.");
            }
            else
            {
                lines.Add($"- StudentPage exercise sentences stay fully in {context.StudentTaskLanguage}.");
                lines.Add("- Do not mix teacher-facing language, translations, or support-language notes into studentPage sentences unless the teacher explicitly requested a bilingual, translation, or mediation task.");
            }

            lines.Add($"- {context.TeacherFacingLanguage} may appear only in didacticRemarks, teacherNotes, solution labels, or explicitly allowed short instructions.");
            lines.Add("- Bilingual source material is background for meaning, grammar, level, and vocabulary; it is not a style to imitate.");
            lines.Add($"- Solution answer forms should stay in {context.StudentTaskLanguage} where the exercise item is in {context.StudentTaskLanguage}.");
            if (isFillInTheGap)
            {
                lines.Add($"- Each sentenceWithTarget must be a complete {context.StudentTaskLanguage} sentence with exactly one [[marked target]].");
                lines.Add("- Do not insert classroom-language words or translated vocabulary into target-language sentences.");
            }
        }

        // Both names are normalized before comparing. So "de" against "Deutsch" counts as the same
        // language and produces no translation ban.
        if (!SameLanguage(context.StudentTaskLanguage, context.TeacherFacingLanguage))
        {
            lines.Add($"- Do not translate the {context.StudentTaskLanguage} exercise items into {context.TeacherFacingLanguage}.");
        }

        // This is an empty string unless German is the task or instruction language. In that case
        // the address rule is appended as the last line.
        var addressContract = BuildStudentAddressContract(context);
        if (!string.IsNullOrWhiteSpace(addressContract))
        {
            lines.Add(addressContract);
        }

        return new("LANGUAGE CONTRACT", string.Join(Environment.NewLine, lines));
    }

    /// <summary>
    /// Returns the German student-address rule. Returns an empty string when neither the student
    /// task language nor the instruction language normalizes to German.
    /// </summary>
    public static string BuildStudentAddressContract(PromptBuildContext context)
    {
        if (!SameLanguage(context.StudentTaskLanguage, "German") &&
            !SameLanguage(context.InstructionLanguage, "German"))
        {
            return "";
        }

        var requestedScope = GetParameter(context.Request, "StudentInteractionScope");
        // Scope precedence is: first an explicit StudentInteractionScope parameter; then
        // "Individual work" for worksheet drafts or when AddressingMode is blank; otherwise the
        // AddressingMode text itself. Example: a FillInTheGap request with AddressingMode "Group
        // work" and no parameter yields the scope "Group work", and so the plural rule.
        var scope = string.IsNullOrWhiteSpace(requestedScope)
            ? context.Request.TaskKind == AiTaskKind.WorksheetDraft ||
              string.IsNullOrWhiteSpace(context.Request.AddressingMode)
                ? "Individual work"
                : context.Request.AddressingMode
            : requestedScope;
        // A scope containing "individual" or "Einzel" in any case selects singular du. Every other
        // scope, including unrecognized text, selects plural ihr.
        var personRule = scope.Contains("individual", StringComparison.OrdinalIgnoreCase) ||
            scope.Contains("Einzel", StringComparison.OrdinalIgnoreCase)
                ? "For this activity use singular du/dich/dir/dein throughout all generated student instructions, including the introductory instructions."
                : "For this activity use plural ihr/euch/euer throughout all generated student instructions, including the introductory instructions.";

        return "Student address contract: For an individual student use du, dich, dir, dein/deine. "
            + "For a pair, group, or class use ihr, euch, euer/eure. "
            + "Prefer du for individual worksheet tasks and ihr for partner/group/class instructions. "
            + "Never use formal Sie, Ihnen, or formal possessives to address students. "
            + "Keep address consistent within an unchanged social situation. "
            + "Preserve quoted source text verbatim; this rule applies to generated instructions, not quotations. "
            + "Tone/register is independent of address. Configured interaction scope: " + scope + ". " + personRule;
    }

    /// <summary>
    /// A final resolved contract wins outright, and its value is returned as stored, without
    /// normalization. Otherwise the method takes the first non-blank entry among: the listed
    /// parameters, a subject that normalizes to a known language, the instruction language, and
    /// finally German. Example: Subject "Englisch" with no parameters gives "English" before the
    /// instruction language is considered.
    /// </summary>
    public static string ResolveStudentTaskLanguageName(AiTaskRequest request)
    {
        if (request.FinalResolvedLanguageContract is not null)
        {
            return request.FinalResolvedLanguageContract.MaterialContentLanguage;
        }

        return ResolveReadableLanguageName(FirstNonEmpty(
            GetParameter(request, "ResolvedStudentTaskLanguage"),
            GetParameter(request, "StudentTaskLanguage"),
            GetParameter(request, "ResolvedTargetLanguage"),
            GetParameter(request, "ProficiencyProfileTargetLanguage"),
            LooksLikeLanguageSubject(request.Subject) ? request.Subject : string.Empty,
            request.InstructionLanguage,
            "German"));
    }

    /// <summary>
    /// Unlike the task-language chain, the request's own InstructionLanguage ranks above the
    /// classroom-language and teacher-language parameters here.
    /// </summary>
    public static string ResolveInstructionLanguageName(AiTaskRequest request)
    {
        if (request.FinalResolvedLanguageContract is not null)
        {
            return request.FinalResolvedLanguageContract.StudentInstructionLanguage;
        }

        return ResolveReadableLanguageName(FirstNonEmpty(
            GetParameter(request, "ResolvedInstructionLanguage"),
            request.InstructionLanguage,
            GetParameter(request, "ProficiencyProfileClassroomLanguage"),
            GetParameter(request, "ResolvedTeacherLanguage"),
            "German"));
    }

    /// <summary>
    /// The two teacher parameters come first, then the request's InstructionLanguage, then the
    /// classroom-language parameter, and finally German.
    /// </summary>
    public static string ResolveTeacherLanguageName(AiTaskRequest request)
    {
        if (request.FinalResolvedLanguageContract is not null)
        {
            return request.FinalResolvedLanguageContract.TeacherFacingLanguage;
        }

        return ResolveReadableLanguageName(FirstNonEmpty(
            GetParameter(request, "ResolvedTeacherLanguage"),
            GetParameter(request, "TeacherLanguage"),
            request.InstructionLanguage,
            GetParameter(request, "ProficiencyProfileClassroomLanguage"),
            "German"));
    }

    /// <summary>
    /// Blank input, and text containing placeholder phrases such as "classroom language" or
    /// "app/default", collapses to German. Known codes and English or German names map to one
    /// English name. Anything else is returned trimmed but otherwise unchanged: "de-DE" gives
    /// "German", while "Greek" stays "Greek".
    /// </summary>
    public static string ResolveReadableLanguageName(string? value)
    {
        var cleaned = value?.Trim();
        if (string.IsNullOrWhiteSpace(cleaned) ||
            cleaned.Contains("classroom/school", StringComparison.OrdinalIgnoreCase) ||
            cleaned.Contains("classroom language", StringComparison.OrdinalIgnoreCase) ||
            cleaned.Contains("teacher language", StringComparison.OrdinalIgnoreCase) ||
            cleaned.Contains("source language", StringComparison.OrdinalIgnoreCase) ||
            cleaned.Contains("app/default", StringComparison.OrdinalIgnoreCase))
        {
            return "German";
        }

        return cleaned.ToLowerInvariant() switch
        {
            "de" or "de-de" or "german" or "deutsch" => "German",
            "en" or "en-us" or "en-gb" or "english" or "englisch" => "English",
            "fr" or "fr-fr" or "french" or "franzoesisch" or "französisch" => "French",
            "es" or "spanish" or "spanisch" => "Spanish",
            "it" or "italian" or "italienisch" => "Italian",
            "la" or "latin" or "latein" => "Latin",
            _ => cleaned
        };
    }

    /// <summary>
    /// An explicit bilingual or translation signal overrides everything and yields false. Otherwise
    /// the task language must look foreign. The request must also be a worksheet draft or a
    /// fill-in-the-gap, or mention an exercise type such as "matching" or "reading" in its combined
    /// text.
    /// </summary>
    public static bool IsForeignLanguageExerciseRequest(AiTaskRequest request)
    {
        if (TeacherExplicitlyRequestedBilingualOrTranslationTask(request))
        {
            return false;
        }

        var taskLanguage = ResolveStudentTaskLanguageName(request);
        if (!IsForeignLanguageName(taskLanguage))
        {
            return false;
        }

        return request.TaskKind is AiTaskKind.WorksheetDraft or AiTaskKind.FillInTheGap ||
            IsFillInTheGapRequest(request) ||
            ContainsAnyMaterialSignal(request, "fill-in", "gap", "cloze", "multiple choice", "matching", "true/false", "questions", "sequencing", "note-taking", "listening", "reading", "comprehension");
    }

    /// <summary>
    /// Both sides are normalized first, so a code, a German name and an English name for the same
    /// language compare equal, ignoring case.
    /// </summary>
    private static bool SameLanguage(string left, string right)
    {
        return string.Equals(ResolveReadableLanguageName(left), ResolveReadableLanguageName(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Plain "German" is not treated as foreign here; only the "German as foreign" phrasings are.
    /// Matching is by substring, so a longer name that contains "English" also counts as foreign.
    /// </summary>
    private static bool IsForeignLanguageName(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return false;
        }

        return language.Contains("French", StringComparison.OrdinalIgnoreCase) ||
               language.Contains("Spanish", StringComparison.OrdinalIgnoreCase) ||
               language.Contains("Italian", StringComparison.OrdinalIgnoreCase) ||
               language.Contains("Latin", StringComparison.OrdinalIgnoreCase) ||
               language.Contains("English", StringComparison.OrdinalIgnoreCase) ||
               language.Contains("German as foreign", StringComparison.OrdinalIgnoreCase) ||
               language.Contains("Deutsch als Fremdsprache", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Either the FillInTheGap task kind or any gap keyword in the combined request text marks a
    /// fill-in-the-gap. The keywords include German spellings written with and without the umlaut.
    /// </summary>
    private static bool IsFillInTheGapRequest(AiTaskRequest request)
    {
        return request.TaskKind == AiTaskKind.FillInTheGap ||
            ContainsAnyMaterialSignal(request, "fill-in", "fill in", "gap", "cloze", "luecke", "lücke");
    }

    private static bool TeacherExplicitlyRequestedBilingualOrTranslationTask(AiTaskRequest request)
    {
        return ContainsAnyMaterialSignal(request, "bilingual", "zweisprach", "translation", "translate", "uebersetz", "übersetz", "mediation", "sprachmittlung", "code-switch");
    }

    private static bool LooksLikeLanguageSubject(string value)
    {
        var normalized = ResolveReadableLanguageName(value);
        return normalized is "German" or "English" or "French" or "Spanish" or "Italian" or "Latin";
    }

    private static bool ContainsAnyMaterialSignal(AiTaskRequest request, params string[] signals)
    {
        // TaskKind joins as its enum name, so signals can match the task kind's text as well as
        // the free-text fields and wizard or material parameters.
        var combined = string.Join(" ",
            request.TaskKind,
            request.Subject,
            request.OutputFormat,
            request.UserInstructions,
            request.ItemsText,
            GetParameter(request, "WizardId"),
            GetParameter(request, "WizardTitle"),
            GetParameter(request, "MaterialType"),
            GetParameter(request, "GeneratedMaterialType"),
            GetParameter(request, "TextComprehensionTaskType"),
            GetParameter(request, "SourceRegistryMicroWizardId"),
            GetParameter(request, "IntendedSkeletonId"));
        // The test is a case-insensitive substring check, so a single hit for any one signal
        // anywhere in the combined text is enough.
        return signals.Any(signal => combined.Contains(signal, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Blank parameter values are reported as null, so the ?? and FirstNonEmpty fallback chains
    /// skip over them.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key)
    {
        return request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        // The chosen value is trimmed. A list whose entries are all blank gives an empty string.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }
}
