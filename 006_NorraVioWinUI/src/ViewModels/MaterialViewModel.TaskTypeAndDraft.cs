/*
 * Turns the material wizard's selection and the teacher's free-text fields into task decisions and
 * into draft text for a partial MaterialViewModel. Keyword helpers scan request or view-model
 * strings with case-insensitive substring tests to detect a requested language, a ban on reflexive
 * verbs, or a comprehension task subtype. Lookup switches map a wizard id to a material type, an
 * output expectation and an AI task kind. ResolveTextComprehensionTaskType runs an ordered chain
 * of such checks in which the first match decides the subtype. The draft builders read the view
 * model's current properties and the active classroom and append sections to one StringBuilder in
 * a set order, adding solution, didactic and teacher-note sections only when their Should...
 * checks pass.
 */
using System;
using System.Linq;
using NorraVio.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
    /// <summary>
    /// Returns true when the teacher's instructions, items or must-have text name a target language
    /// in one of the listed phrasings, such as "in Latin" or "target language". The three fields
    /// are joined with spaces, so a phrase is found in any of them, and string.Join writes a null
    /// field as empty. Matching is a plain case-insensitive substring test, so a phrase like
    /// "written in English" anywhere in the text also counts.
    /// </summary>
    private static bool TeacherExplicitlyRequestsLanguageSubject(NorraVio.WinUI.Models.Ai.AiTaskRequest request)
    {
        var text = string.Join(
            " ",
            request.UserInstructions,
            request.ItemsText,
            request.MustHave);

        return ContainsAnyTaskSignal(
            text,
            "in Latin",
            "auf Latein",
            "in French",
            "auf Französisch",
            "auf Franzoesisch",
            "in Spanish",
            "in English",
            "target language");
    }

    /// <summary>
    /// Treats a language name as German when it contains "German" or "Deutsch" anywhere, ignoring
    /// case, or when the whole trimmed value is "de". A null or blank value is never German. For
    /// example "Swiss German" and " DE " match, while "de-DE" does not, because the short code is
    /// only accepted as the entire trimmed value.
    /// </summary>
    private static bool IsGermanLanguageName(string language)
    {
        return !string.IsNullOrWhiteSpace(language)
            && (
                language.Contains("German", StringComparison.OrdinalIgnoreCase)
                || language.Contains("Deutsch", StringComparison.OrdinalIgnoreCase)
                || string.Equals(language.Trim(), "de", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Detects a teacher constraint that forbids reflexive verbs. The must-not-have field and the
    /// ForbiddenContent and MustNotInclude parameters are joined into one text. That text must
    /// contain both a topic word (reflexive, reflexiv or pronominal) and a negation word, and the
    /// two need not be next to each other. For example "avoid reflexive verbs" and "keine
    /// reflexiven Verben" both return true, while "reflexive verbs" alone returns false. The
    /// negation "no " carries a trailing space, so a word like "nouns" does not count as a
    /// negation.
    /// </summary>
    private static bool HasTeacherReflexiveVerbBan(
        NorraVio.WinUI.Models.Ai.AiTaskRequest request)
    {
        var constraintText = string.Join(
            " ",
            request.MustNotHave,
            GetParameter(request, "ForbiddenContent"),
            GetParameter(request, "MustNotInclude"));

        return (constraintText.Contains("reflexive", StringComparison.OrdinalIgnoreCase)
                || constraintText.Contains("reflexiv", StringComparison.OrdinalIgnoreCase)
                || constraintText.Contains("pronominal", StringComparison.OrdinalIgnoreCase))
            && (constraintText.Contains("no ", StringComparison.OrdinalIgnoreCase)
                || constraintText.Contains("avoid", StringComparison.OrdinalIgnoreCase)
                || constraintText.Contains("do not", StringComparison.OrdinalIgnoreCase)
                || constraintText.Contains("keine", StringComparison.OrdinalIgnoreCase)
                || constraintText.Contains("ohne", StringComparison.OrdinalIgnoreCase)
                || constraintText.Contains("nicht", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads only the user instructions and returns "German", "English" or "Latin" when one of the
    /// listed phrasings asks for questions in that language, or an empty string when none matches.
    /// The checks run German, then English, then Latin, so instructions that mention both
    /// "questions in German" and "questions in English" resolve to German. The signals are
    /// lowercase but are matched case-insensitively, so "Fragen auf Deutsch" is found.
    /// </summary>
    private static string ResolveExplicitTaskLanguage(
        NorraVio.WinUI.Models.Ai.AiTaskRequest request)
    {
        // A null instruction text becomes empty, so the substring checks below run on a real
        // string and fall through to the empty result.
        var instructions = request.UserInstructions ?? string.Empty;

        if (ContainsAnyTaskSignal(
                instructions,
                "fragen auf deutsch",
                "questions in german",
                "german questions",
                "auf deutsch formulieren",
                "auf deutsch stellen"))
        {
            return "German";
        }

        if (ContainsAnyTaskSignal(
                instructions,
                "fragen auf englisch",
                "questions in english",
                "english questions",
                "auf englisch formulieren",
                "auf englisch stellen"))
        {
            return "English";
        }

        if (ContainsAnyTaskSignal(
                instructions,
                "fragen auf latein",
                "questions in latin",
                "latin questions",
                "auf latein formulieren",
                "auf latein stellen"))
        {
            return "Latin";
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns true when the instructions, items or must-have text ask for questions or answer
    /// options in German or English, including the German phrasings. Unlike
    /// ResolveExplicitTaskLanguage, it only reports that a classroom language was requested and not
    /// which one, and it has no Latin signals. Because "auf Deutsch" is a bare substring, any
    /// sentence containing it, such as "Text auf Deutsch lesen", also returns true.
    /// </summary>
    private static bool TeacherRequestedClassroomTaskLanguage(
        NorraVio.WinUI.Models.Ai.AiTaskRequest request)
    {
        var constraintText = string.Join(
            " ",
            request.UserInstructions,
            request.ItemsText,
            request.MustHave);

        return constraintText.Contains(
                   "questions in German",
                   StringComparison.OrdinalIgnoreCase)
               || constraintText.Contains(
                   "answer options in German",
                   StringComparison.OrdinalIgnoreCase)
               || constraintText.Contains(
                   "questions in English",
                   StringComparison.OrdinalIgnoreCase)
               || constraintText.Contains(
                   "answer options in English",
                   StringComparison.OrdinalIgnoreCase)
               || constraintText.Contains(
                   "auf Deutsch",
                   StringComparison.OrdinalIgnoreCase)
               || constraintText.Contains(
                   "deutsche Fragen",
                   StringComparison.OrdinalIgnoreCase)
               || constraintText.Contains(
                   "German questions",
                   StringComparison.OrdinalIgnoreCase)
               || constraintText.Contains(
                   "English questions",
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Asks the options factory for provider options fitted to the current wizard's AI task kind.
    /// When the factory field is null, or when it returns null, a default AiProviderOptions
    /// instance is used, so callers always get an object.
    /// </summary>
    private NorraVio.WinUI.Models.Ai.AiProviderOptions BuildAiProviderOptions()
    {
        return _aiProviderOptionsFactory?.CreateForTask(ResolveAiTaskKind())
            ?? new NorraVio.WinUI.Models.Ai.AiProviderOptions();
    }

    /// <summary>
    /// Maps the two comprehension wizard ids, ignoring case, to the generated material type names.
    /// Any other id, including null, yields an empty string.
    /// </summary>
    private static string ResolveGeneratedMaterialType(string wizardId)
    {
        return wizardId switch
        {
            var id when string.Equals(id, "text-comprehension", StringComparison.OrdinalIgnoreCase)
                => "TextComprehension",
            var id when string.Equals(id, "listening-comprehension", StringComparison.OrdinalIgnoreCase)
                => "ListeningComprehension",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Decides which comprehension task subtype to build. It returns the subtype with the signal
    /// text it was judged on, a reason string, and two flags that pick the True/False or
    /// short-answer skeleton. The checks run in a fixed order and the first hit wins: registry
    /// micro-wizard ids first, then the guard for non-comprehension wizards, then keyword signals
    /// from the teacher's items and ideas. With no signal, text comprehension defaults to "General
    /// comprehension" and listening comprehension to "Mixed listening comprehension".
    /// </summary>
    private static TextComprehensionTaskResolution ResolveTextComprehensionTaskType(
        string wizardId,
        string itemsText,
        string ideasText,
        string sourceRegistryMicroWizardId = "",
        string intendedSkeletonId = "")
    {
        // Items and ideas are joined with a space and trimmed. This raw text is stored in every
        // result, while the keyword matching further down uses its normalized form.
        var explicitSignalText = string.Join(" ", itemsText, ideasText).Trim();
        var isTextComprehension = string.Equals(
            wizardId,
            "text-comprehension",
            StringComparison.OrdinalIgnoreCase);
        var isListeningComprehension = string.Equals(
            wizardId,
            "listening-comprehension",
            StringComparison.OrdinalIgnoreCase);

        // The source registry micro-wizard id takes precedence over the intended skeleton id. The
        // registry checks below match against this raw value, not against the normalized teacher
        // text.
        var registryMicroWizardId = FirstNonEmpty(sourceRegistryMicroWizardId, intendedSkeletonId);

        // Registry intent is honoured even when wizardId is neither comprehension wizard, because
        // these checks run before the guard below. Each check is a case-insensitive substring
        // test, so an id such as "true-false-not-in-text-v0" already matches the first signal.
        if (ContainsAnyTaskSignal(
                registryMicroWizardId,
                "true-false-not-in-text",
                "true-false-not-in-text-v0"))
        {
            // The registry path labels this subtype "True / False / Not in Text", while the
            // keyword path further down labels it "True/False"; both set the True/False skeleton
            // flag.
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "True / False / Not in Text",
                "Registry Micro-Wizard intent selected True/False skeleton.",
                SelectedForTrueFalseSkeleton: true,
                SelectedForShortAnswerSkeleton: false);
        }

        if (ContainsAnyTaskSignal(
                registryMicroWizardId,
                "short-answer-questions",
                "short-answer-questions-v0"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "Short Answer Questions",
                "Registry Micro-Wizard intent selected Short Answer skeleton.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: true);
        }

        if (ContainsAnyTaskSignal(
                registryMicroWizardId,
                "open-questions",
                "open-questions-v0"))
        {
            // Open Questions sets the short-answer skeleton flag, so it is built on the same
            // skeleton as Short Answer Questions.
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "Open Questions",
                "Registry Micro-Wizard intent selected Open Questions skeleton.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: true);
        }

        if (ContainsAnyTaskSignal(
                registryMicroWizardId,
                "who-says-what",
                "who-says-what-v0"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "Who says what / speaker matching",
                "Registry Micro-Wizard intent selected Who Says What skeleton.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: false);
        }

        if (ContainsAnyTaskSignal(
                registryMicroWizardId,
                "sequence-put-in-order",
                "sequencing-v0"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "Put events in order",
                "Registry Micro-Wizard intent selected Sequencing skeleton.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: false);
        }

        if (ContainsAnyTaskSignal(
                registryMicroWizardId,
                "note-taking-table",
                "note-taking-table-v0"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "Complete information / note-taking table",
                "Registry Micro-Wizard intent selected Note-taking Table skeleton.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: false);
        }

        if (ContainsAnyTaskSignal(
                registryMicroWizardId,
                "source-profile",
                "source-profile-v0"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "Source Profile",
                "Registry Micro-Wizard intent selected Source Profile skeleton.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: false);
        }

        if (ContainsAnyTaskSignal(
                registryMicroWizardId,
                "cause-effect-chain",
                "cause-effect-chain-v0"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "Cause-Effect Chain",
                "Registry Micro-Wizard intent selected Cause-Effect Chain skeleton.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: false);
        }

        // "timeline" is a substring test like the others, so any registry id that contains that
        // word selects the Timeline skeleton, unless an earlier check in this chain has already
        // matched.
        if (ContainsAnyTaskSignal(
                registryMicroWizardId,
                "timeline",
                "timeline-v0"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "Timeline",
                "Registry Micro-Wizard intent selected Timeline skeleton.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: false);
        }

        if (ContainsAnyTaskSignal(
                registryMicroWizardId,
                "comparison-table",
                "comparison-table-v0"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "Comparison Table",
                "Registry Micro-Wizard intent selected Comparison Table skeleton.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: false);
        }

        if (ContainsAnyTaskSignal(
                registryMicroWizardId,
                "thesis-evidence-explanation",
                "thesis-evidence-explanation-v0"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "Thesis-Evidence-Explanation",
                "Registry Micro-Wizard intent selected Thesis-Evidence-Explanation skeleton.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: false);
        }

        // From here on only the two comprehension wizards continue. Any other wizard gets an empty
        // subtype with both skeleton flags off.
        if (!isTextComprehension && !isListeningComprehension)
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                string.Empty,
                "Not a Text Comprehension wizard.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: false);
        }

        // Normalization lowercases the text, turns hyphens into spaces and collapses " / " to "/".
        // A teacher's "True / False" therefore becomes "true/false", and "True-False" becomes
        // "true false"; both match the signals below.
        var normalized = NormalizeTaskTypeSignal(explicitSignalText);

        // True/False is checked before every other keyword, so text like "true/false and multiple
        // choice" resolves to True/False and sets the True/False skeleton flag.
        if (ContainsAnyTaskSignal(
                normalized,
                "true/false",
                "true false",
                "true or false",
                "vrai/faux",
                "vrai faux",
                "vrai ou faux",
                "richtig/falsch",
                "richtig falsch",
                "wahr/falsch",
                "wahr falsch"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "True/False",
                "Explicit True/False signal in task focus or teacher instructions.",
                SelectedForTrueFalseSkeleton: true,
                SelectedForShortAnswerSkeleton: false);
        }

        // Multiple choice comes second, so it wins over analysis and questions-to-text signals but
        // not over True/False.
        if (ContainsAnyTaskSignal(normalized, "multiple choice", "multiple-choice", "mcq"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "Multiple choice",
                "Explicit multiple-choice signal in task focus or teacher instructions.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: false);
        }

        // Analysis applies only to the text comprehension wizard. Because "analysis" is a bare
        // substring and is tested before the questions-to-text phrasings, "questions to the text
        // for analysis" resolves to source analysis preparation.
        if (isTextComprehension && ContainsAnyTaskSignal(normalized, "source analysis", "analysis preparation", "analyse", "analysis"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "Source analysis preparation",
                "Analysis/source-analysis signal in task focus or teacher instructions.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: false);
        }

        // This check applies to both wizards. The label follows the wizard, "Questions to
        // transcript" for listening and "Questions to text" otherwise, and the short-answer
        // skeleton flag is set.
        if (ContainsAnyTaskSignal(normalized, "questions to transcript", "questions to listening text", "questions to text", "questions to the text", "fragen zum text"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                isListeningComprehension ? "Questions to transcript" : "Questions to text",
                "Explicit questions-to-text signal in task focus or teacher instructions.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: true);
        }

        // Speaker matching and the note-taking, sequencing, global and detail checks that follow
        // apply only to listening comprehension. For text comprehension, these phrases fall
        // through to the mixed or general default.
        if (isListeningComprehension && ContainsAnyTaskSignal(normalized, "who says what", "speaker matching", "speaker match", "qui dit quoi", "wer sagt was"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "Who says what / speaker matching",
                "Speaker matching signal in task focus or teacher instructions.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: false);
        }

        // Each German and French phrase is listed with umlauts or accents, in an "ae"-style
        // spelling and in plain letters, so teacher input typed any of those ways still matches.
        // The single word "notes" also counts, so any mention of notes in a listening request
        // selects the table task.
        if (isListeningComprehension && ContainsAnyTaskSignal(normalized, "note taking table", "note taking", "note table", "notes table", "notes", "complete information", "information completion", "information table", "complete the table", "table completion", "notiztabelle", "tabelle ausfullen", "tabelle ausfuellen", "tabelle ausfüllen", "informationen erganzen", "informationen ergaenzen", "informationen ergänzen", "notizen erganzen", "notizen ergaenzen", "notizen ergänzen", "hornotizen", "hoernotizen", "hörnotizen", "notizen tabelle", "completer le tableau", "compléter le tableau", "completer les informations", "compléter les informations", "prise de notes"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "Complete information / note-taking table",
                "Information-completion signal in task focus or teacher instructions.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: false);
        }

        // Short words such as "sequence" and "ordnen" are substring tests, so they also match
        // inside longer words such as "anordnen". This check runs after note-taking, so a request
        // that names both notes and an order resolves to the note-taking table.
        if (isListeningComprehension && ContainsAnyTaskSignal(normalized, "put events in order", "events in order", "sequencing", "sequence", "order events", "reihenfolge", "reihenfolge ordnen", "ordnen", "mets dans l'ordre", "mets dans l ordre", "mettre dans l'ordre", "mettre dans l ordre", "remettre dans l'ordre", "remettre dans l ordre"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "Put events in order",
                "Sequencing signal in task focus or teacher instructions.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: false);
        }

        if (isListeningComprehension && ContainsAnyTaskSignal(normalized, "global understanding", "globales verstehen", "global comprehension", "gist"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "Global understanding",
                "Global-understanding listening signal in task focus or teacher instructions.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: false);
        }

        if (isListeningComprehension && ContainsAnyTaskSignal(normalized, "detail understanding", "detailed understanding", "detail comprehension", "detailverstehen"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "Detail understanding",
                "Detail-understanding listening signal in task focus or teacher instructions.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: false);
        }

        // "mixed" or "gemischt" applies to both wizards and picks a label that depends on the
        // wizard.
        if (ContainsAnyTaskSignal(normalized, "mixed", "gemischt"))
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                isListeningComprehension ? "Mixed listening comprehension" : "Mixed comprehension",
                "Mixed comprehension signal in task focus or teacher instructions.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: false);
        }

        // With no subtype signal, text comprehension falls back to general comprehension, while
        // listening comprehension continues to the mixed listening result below.
        if (!isListeningComprehension)
        {
            return new TextComprehensionTaskResolution(
                explicitSignalText,
                "General comprehension",
                "No explicit task subtype signal; using general comprehension.",
                SelectedForTrueFalseSkeleton: false,
                SelectedForShortAnswerSkeleton: false);
        }

        return new TextComprehensionTaskResolution(
            explicitSignalText,
            "Mixed listening comprehension",
            "No explicit listening subtype signal; using mixed listening comprehension.",
            SelectedForTrueFalseSkeleton: false,
            SelectedForShortAnswerSkeleton: false);
    }

    /// <summary>
    /// Returns true when any signal occurs in value as a case-insensitive substring, and false when
    /// no signals are given. The value must not be null, because Contains is called on it directly.
    /// </summary>
    private static bool ContainsAnyTaskSignal(string value, params string[] signals)
    {
        return signals.Any(signal => value.Contains(signal, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Trims the text, lowercases it with the invariant culture, turns backslashes into slashes,
    /// collapses " / " to "/" and replaces hyphens with spaces, so spelling variants of the same
    /// keyword compare equal. For example, "Multiple-Choice" becomes "multiple choice".
    /// </summary>
    private static string NormalizeTaskTypeSignal(string value)
    {
        return value
            .Trim()
            .ToLowerInvariant()
            .Replace('\\', '/')
            .Replace(" / ", "/", StringComparison.Ordinal)
            .Replace("/", "/", StringComparison.Ordinal)
            .Replace("-", " ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Maps the current WizardId to an AI task kind with an exact, case-sensitive match. Only
    /// fill-in-the-gap and create-text get their own kinds; every other wizard, including the
    /// comprehension ones, uses MaterialDraft.
    /// </summary>
    private NorraVio.WinUI.Models.Ai.AiTaskKind ResolveAiTaskKind()
    {
        return WizardId switch
        {
            "fill-in-the-gap" => NorraVio.WinUI.Models.Ai.AiTaskKind.FillInTheGap,
            "create-text" => NorraVio.WinUI.Models.Ai.AiTaskKind.CreateText,
            _ => NorraVio.WinUI.Models.Ai.AiTaskKind.MaterialDraft
        };
    }

    /// <summary>
    /// Looks up the human-readable material type for a wizard id by exact match, returning
    /// "Teaching material" for unknown ids. Unlike ResolveGeneratedMaterialType, case matters here.
    /// </summary>
    private static string ResolveWizardMaterialType(string wizardId)
    {
        return wizardId switch
        {
            "alter-text" => "Adapted reading text",
            "create-text" => "Reading text",
            "questions-to-text" => "Comprehension questions",
            "text-comprehension" => "Text Comprehension",
            "listening-comprehension" => "Listening Comprehension",
            "multiple-choice" => "Multiple choice",
            "fill-in-the-gap" => "Fill-in-the-gap",
            "matching" => "Matching task",
            "crossword-maker" => "Vocabulary crossword",
            "create-solution" => "Solution key",
            "worksheet-builder" => "Activity",
            "differentiation-builder" => "Differentiated support material",
            "board-note" => "Board summary",
            "image-prompt" => "Image prompt",
            "creative-task" => "Creative learning task",
            "visual-arts-interpretation" => "Visual arts interpretation",
            "theatrical-interpretation" => "Theatrical interpretation",
            _ => "Teaching material"
        };
    }

    /// <summary>
    /// Returns the sentence that describes what output the selected wizard should produce, keyed by
    /// exact wizard id, with a generic classroom-material sentence for unknown ids.
    /// </summary>
    private static string ResolveWizardOutputExpectation(string wizardId)
    {
        return wizardId switch
        {
            "alter-text" => "Adapt the source text or provided text while preserving accurate meaning and target level.",
            "create-text" => "Create a level-appropriate teaching or reading text.",
            "questions-to-text" => "Create comprehension questions or text questions based on the available text/context.",
            "text-comprehension" => "Create subject-neutral comprehension tasks based on the available source text/context.",
            "listening-comprehension" => "Create listening-comprehension tasks from an available transcript, dialogue, or listening script. Does not transcribe or generate audio.",
            "multiple-choice" => "Create multiple-choice questions with plausible answer options and a clear answer key.",
            "fill-in-the-gap" => "Create a usable fill-in-the-gap exercise with blanks on the student page and answers in the solution.",
            "matching" => "Create matching pairs with a clear solution key.",
            "crossword-maker" => "Create vocabulary words and clues with a solution key.",
            "create-solution" => "Create only a solution key or model answer for the provided or described task.",
            "worksheet-builder" => "Develop one detailed activity for the selected lesson phase. Preserve its objectives, duration, social form, and teacher/student roles. Produce student instructions and separate teacher support; do not generate an entire lesson or unrelated worksheet.",
            "differentiation-builder" => "Create differentiated variants of the given task or material.",
            "board-note" => "Create a concise notebook-ready or board-ready summary.",
            "image-prompt" => "Create an image prompt and classroom-use note, not an exercise worksheet.",
            "creative-task" => "Propose distinct creative, classroom-ready tasks grounded in the active text/context. For a selected idea in the short instruction, develop that idea rather than replacing it.",
            "visual-arts-interpretation" => "Propose distinct painting and visual-arts interpretation ideas grounded in the active text/context. Develop a selected idea rather than replacing it.",
            "theatrical-interpretation" => "Propose distinct dramatic and theatrical interpretation ideas grounded in the active text/context. Develop a selected idea rather than replacing it.",
            _ => "Create classroom-ready material matching the selected wizard."
        };
    }

    /// <summary>
    /// Treats the wizard as multiple choice when "multiple" appears, ignoring case, in the wizard
    /// id, the material type or the wizard title; any one of the three is enough.
    /// </summary>
    private bool IsMultipleChoiceWizard()
    {
        return WizardId.Contains("multiple", StringComparison.OrdinalIgnoreCase)
               || MaterialType.Contains("multiple", StringComparison.OrdinalIgnoreCase)
               || WizardTitle.Contains("multiple", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the generic draft. It writes a header of title, wizard, classroom and settings lines,
    /// then the teacher instructions, items, constraints and the caller's context section. The
    /// student page follows, then the optional solution, didactic remarks and teacher notes, and a
    /// fixed placeholder notice closes the text.
    /// </summary>
    private string BuildPackageDraftText(
        string topic,
        string subject,
        string targetGroup,
        string contextSource,
        string contextUsedSection)
    {
        // Each free-text field goes through EmptyToDefault with a fallback phrase. The student
        // page still checks the raw ItemsText, so the items fallback phrase is never listed there
        // as a required element.
        var learningObjective = EmptyToDefault(LearningObjective, "Students practice or understand the material focus.");
        var ideas = EmptyToDefault(IdeasText, "No additional instructions provided.");
        var items = EmptyToDefault(ItemsText, "No required items provided.");
        var mustHave = EmptyToDefault(MustHaveText, "No must-have constraints provided.");
        var mustNotHave = EmptyToDefault(MustNotHaveText, "No exclusions provided.");

        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"Title: {topic}");
        builder.AppendLine();
        builder.AppendLine($"Wizard: {WizardTitle}");
        builder.AppendLine($"Wizard focus: {WizardDescription}");

        // The example line is written only when the wizard has non-blank example text.
        if (!string.IsNullOrWhiteSpace(WizardExampleText))
        {
            builder.AppendLine($"Example direction: {WizardExampleText}");
        }

        builder.AppendLine();
        builder.AppendLine($"Subject: {subject}");
        builder.AppendLine($"Target group: {targetGroup}");
        AppendLineIfPresent(builder, "Grade level", FormatGradeLevel(_activeClassroom?.GradeLevel));
        AppendLineIfPresent(builder, "School year", _activeClassroom?.SchoolYear);
        // Performance level comes from the active classroom first and otherwise from the inherited
        // student level. With no active classroom, the ?. chains pass null to these helpers.
        AppendLineIfPresent(builder, "Performance level", FirstNonEmpty(_activeClassroom?.PerformanceLevel, InheritedStudentLevel));
        AppendLineIfPresent(builder, "Approximate age range", CreateApproximateAgeRange(_activeClassroom?.GradeLevel));
        builder.AppendLine($"Context source: {contextSource}");
        builder.AppendLine($"Learning objective: {learningObjective}");
        builder.AppendLine($"Differentiation level: {DifferentiationLevel}");
        builder.AppendLine($"Material type: {MaterialType}");
        builder.AppendLine($"Length: {Length}");
        builder.AppendLine($"Difficulty: {Difficulty}");
        builder.AppendLine($"Tone: {Tone}");
        builder.AppendLine($"Output format: {OutputFormat}");

        // The item-count line uses the wizard's own label. The secondary count is written only
        // when the wizard uses it and it has a value.
        if (UsesNumberOfItems)
        {
            builder.AppendLine($"{NumberOfItemsLabel}: {NumberOfItems}");
        }

        if (UsesSecondaryNumberOfItems && SecondaryNumberOfItems.HasValue)
        {
            builder.AppendLine($"{SecondaryNumberOfItemsLabel}: {SecondaryNumberOfItems}");
        }

        builder.AppendLine();
        builder.AppendLine("Teacher instructions:");
        builder.AppendLine(ideas);

        builder.AppendLine();
        builder.AppendLine($"{PrimaryItemLabel}:");
        builder.AppendLine(items);

        builder.AppendLine();
        builder.AppendLine("Advanced constraints:");
        builder.AppendLine($"Must include: {mustHave}");
        builder.AppendLine($"Must avoid: {mustNotHave}");
        builder.AppendLine();
        builder.AppendLine("Context used:");
        // The context section is written as given with Append, and the AppendLine after it closes
        // its last line before the student page starts.
        builder.Append(contextUsedSection);
        builder.AppendLine();

        // The student page always follows the header. The optional sections come after it in a
        // fixed order: solution, didactic remarks, teacher notes.
        AppendStudentPageSection(builder, topic, learningObjective, ideas, items);

        if (ShouldIncludeSolution())
        {
            AppendSolutionSection(builder, topic);
        }

        if (ShouldIncludeDidacticRemarks())
        {
            AppendDidacticRemarksSection(builder, topic, learningObjective);
        }

        if (ShouldIncludeTeacherNotes())
        {
            AppendTeacherNotesSection(builder);
        }

        builder.AppendLine();
        builder.AppendLine("This is placeholder content and will later be generated by the AI module.");

        return builder.ToString();
    }

    /// <summary>
    /// Builds the fill-in-the-gap draft with the same header layout as the generic draft, but with
    /// a "Number of gaps" line in place of material type, length, difficulty and item counts. The
    /// gap words are built once and passed to both the student page and the solution, so gap n and
    /// answer n refer to the same word.
    /// </summary>
    private string GenerateFillInTheGapDraft(
        string topic,
        string subject,
        string targetGroup,
        string contextSource,
        string contextUsedSection)
    {
        // A zero or negative item count falls back to eight gaps. For example, NumberOfItems 0
        // gives 8 gaps and NumberOfItems 5 gives 5.
        var gapCount = NumberOfItems > 0 ? NumberOfItems : 8;
        var testedItems = BuildFillInTheGapItems(topic, gapCount);
        var learningObjective = EmptyToDefault(LearningObjective, "Students practise using the target words or forms accurately in context.");
        var ideas = EmptyToDefault(IdeasText, "No additional instructions provided.");
        var mustHave = EmptyToDefault(MustHaveText, "No must-have constraints provided.");
        var mustNotHave = EmptyToDefault(MustNotHaveText, "No exclusions provided.");

        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"Title: {topic}");
        builder.AppendLine();
        builder.AppendLine($"Wizard: {WizardTitle}");
        builder.AppendLine($"Wizard focus: {WizardDescription}");

        if (!string.IsNullOrWhiteSpace(WizardExampleText))
        {
            builder.AppendLine($"Example direction: {WizardExampleText}");
        }

        builder.AppendLine();
        builder.AppendLine($"Subject: {subject}");
        builder.AppendLine($"Target group: {targetGroup}");
        AppendLineIfPresent(builder, "Grade level", FormatGradeLevel(_activeClassroom?.GradeLevel));
        AppendLineIfPresent(builder, "School year", _activeClassroom?.SchoolYear);
        AppendLineIfPresent(builder, "Performance level", FirstNonEmpty(_activeClassroom?.PerformanceLevel, InheritedStudentLevel));
        AppendLineIfPresent(builder, "Approximate age range", CreateApproximateAgeRange(_activeClassroom?.GradeLevel));
        builder.AppendLine($"Context source: {contextSource}");
        builder.AppendLine($"Learning objective: {learningObjective}");
        builder.AppendLine($"Differentiation level: {DifferentiationLevel}");
        builder.AppendLine($"Tone: {Tone}");
        builder.AppendLine($"Output format: {OutputFormat}");
        builder.AppendLine($"Number of gaps: {gapCount}");
        builder.AppendLine();
        builder.AppendLine("Teacher instructions:");
        builder.AppendLine(ideas);
        builder.AppendLine();
        builder.AppendLine("Advanced constraints:");
        builder.AppendLine($"Must include: {mustHave}");
        builder.AppendLine($"Must avoid: {mustNotHave}");
        builder.AppendLine();
        builder.AppendLine("Context used:");
        builder.Append(contextUsedSection);
        builder.AppendLine();

        AppendFillInTheGapStudentPage(builder, topic, learningObjective, testedItems, ideas);

        if (ShouldIncludeSolution())
        {
            AppendFillInTheGapSolution(builder, testedItems);
        }

        if (ShouldIncludeDidacticRemarks())
        {
            AppendFillInTheGapDidacticRemarks(builder, topic, learningObjective, mustHave, mustNotHave);
        }

        if (ShouldIncludeTeacherNotes())
        {
            AppendTeacherNotesSection(builder);
        }

        builder.AppendLine();
        builder.AppendLine("This is deterministic placeholder content. No AI generation or automatic linguistic analysis has run.");

        return builder.ToString();
    }

    /// <summary>
    /// Writes the fill-in-the-gap student page: instructions, an optional teacher-focus line, a
    /// word bank of all tested items joined with " | ", and one numbered sentence per item with a
    /// matching numbered blank. The teacher-focus line is tested against the raw IdeasText, so the
    /// fallback phrase for empty ideas is never shown to students. The word bank keeps the same
    /// order as the gaps and the solution.
    /// </summary>
    private void AppendFillInTheGapStudentPage(
        System.Text.StringBuilder builder,
        string topic,
        string learningObjective,
        string[] testedItems,
        string ideas)
    {
        builder.AppendLine("# Activity / Student Page");
        builder.AppendLine();
        builder.AppendLine($"Title: {topic}");
        builder.AppendLine($"Learning objective: {learningObjective}");
        builder.AppendLine();
        builder.AppendLine("Instructions:");
        builder.AppendLine("Fill in the gaps with the correct words or forms.");

        if (!string.IsNullOrWhiteSpace(IdeasText))
        {
            builder.AppendLine($"Teacher focus: {ideas}");
        }

        builder.AppendLine();
        builder.AppendLine("Word bank:");
        builder.AppendLine(string.Join(" | ", testedItems));
        builder.AppendLine();
        builder.AppendLine("Gap text:");

        for (var index = 0; index < testedItems.Length; index++)
        {
            var number = index + 1;
            // Each sentence and its blank share one number. With three items, the blanks read
            // ___(1)___, ___(2)___ and ___(3)___, matching solution entries 1 to 3.
            builder.AppendLine($"{number}. In our work on {topic}, sentence {number} needs ___({number})___ to make the meaning clear.");
        }

        builder.AppendLine();
    }

    /// <summary>
    /// Lists each tested item with its one-based gap number in array order, so the list stays
    /// aligned with the numbered gaps on the student page.
    /// </summary>
    private void AppendFillInTheGapSolution(System.Text.StringBuilder builder, string[] testedItems)
    {
        builder.AppendLine("# Solution");
        builder.AppendLine();

        for (var index = 0; index < testedItems.Length; index++)
        {
            builder.AppendLine($"{index + 1}. {testedItems[index]}");
        }

        builder.AppendLine();
    }

    /// <summary>
    /// Writes fixed didactic remarks for the gap text. The constraint notes appear only when the
    /// raw must-have or must-not-have text is non-blank, while the lines themselves print the
    /// values passed in.
    /// </summary>
    private void AppendFillInTheGapDidacticRemarks(
        System.Text.StringBuilder builder,
        string topic,
        string learningObjective,
        string mustHave,
        string mustNotHave)
    {
        builder.AppendLine("# Didactic Remarks");
        builder.AppendLine();
        builder.AppendLine("Purpose:");
        builder.AppendLine($"Use the gap text to support this objective: {learningObjective}");
        builder.AppendLine();
        builder.AppendLine("Possible stumbling blocks:");
        builder.AppendLine("- Students may focus only on single words and miss sentence context.");
        builder.AppendLine($"- The topic '{topic}' may require pre-teaching of key vocabulary or forms.");
        builder.AppendLine();
        builder.AppendLine("Differentiation notes:");
        builder.AppendLine($"- Current differentiation level: {DifferentiationLevel}.");
        builder.AppendLine("- Easier variation: provide first letters or reduce the word bank.");
        builder.AppendLine("- More challenging variation: remove the word bank or add distractors.");
        builder.AppendLine();
        builder.AppendLine("Suggestion for classroom use:");
        builder.AppendLine("- Let students first solve individually, then compare answers in pairs before checking together.");
        builder.AppendLine();

        if (!string.IsNullOrWhiteSpace(MustHaveText) || !string.IsNullOrWhiteSpace(MustNotHaveText))
        {
            builder.AppendLine("Advanced option notes:");
            builder.AppendLine($"- Must include: {mustHave}");
            builder.AppendLine($"- Must avoid: {mustNotHave}");
            builder.AppendLine();
        }
    }

    /// <summary>
    /// Picks exactly gapCount distinct gap words, taking teacher-supplied items first and then the
    /// topic and the fixed fallback words. Blank entries are dropped, entries are trimmed, and
    /// duplicates are removed ignoring case, keeping the first occurrence. For example, items "run,
    /// Run; walk" with topic "Verbs" and four gaps give run, walk, Verbs, context.
    /// </summary>
    private string[] BuildFillInTheGapItems(string topic, int gapCount)
    {
        var suppliedItems = ParseItemsText();
        var fallbackItems = new[]
        {
            topic,
            "context",
            "structure",
            "vocabulary",
            "grammar",
            "meaning",
            "example",
            "solution",
            "form",
            "detail",
            "evidence",
            "connection"
        };

        var items = suppliedItems
            .Concat(fallbackItems)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(gapCount)
            .ToArray();

        // The fallback words cover most counts, so the padding below is reached only when gapCount
        // exceeds the number of distinct words available.
        if (items.Length == gapCount)
        {
            return items;
        }

        // Numbered labels continue from the current count. For example, with no supplied items,
        // topic "context" and 14 gaps, the fallback list reduces to 11 distinct words, and "item
        // 12", "item 13" and "item 14" are added.
        return items.Concat(Enumerable.Range(1, gapCount - items.Length).Select(index => $"item {items.Length + index}")).ToArray();
    }

    /// <summary>
    /// Splits ItemsText on commas, semicolons and line breaks, trims each part and drops blanks.
    /// For example, "a, b;\r\n c" gives a, b, c, and a blank ItemsText gives an empty array without
    /// splitting.
    /// </summary>
    private string[] ParseItemsText()
    {
        if (string.IsNullOrWhiteSpace(ItemsText))
        {
            return Array.Empty<string>();
        }

        return ItemsText
            .Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(item => item.Trim())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToArray();
    }

    /// <summary>
    /// Writes the generic student page. The task line asks for NumberOfItems items when the wizard
    /// uses an item count, and otherwise asks for an activity on the topic. The required-elements
    /// line checks the raw ItemsText, so it is left out when the teacher gave no items.
    /// </summary>
    private void AppendStudentPageSection(
        System.Text.StringBuilder builder,
        string topic,
        string learningObjective,
        string ideas,
        string items)
    {
        builder.AppendLine("# Activity / Student Page");
        builder.AppendLine();
        builder.AppendLine($"Title: {topic}");
        builder.AppendLine($"Learning objective: {learningObjective}");
        builder.AppendLine();
        builder.AppendLine("Task:");

        if (UsesNumberOfItems)
        {
            builder.AppendLine($"Create {NumberOfItems} student-facing item(s) for this material.");
        }
        else
        {
            builder.AppendLine($"Create a student-facing activity or text for {topic}.");
        }

        builder.AppendLine($"Use these teacher instructions: {ideas}");

        if (!string.IsNullOrWhiteSpace(ItemsText))
        {
            builder.AppendLine($"Include these required elements: {items}");
        }

        builder.AppendLine();
    }

    /// <summary>
    /// Writes the generic solution heading and a request for an answer key for the topic; no
    /// answers are worked out here.
    /// </summary>
    private void AppendSolutionSection(System.Text.StringBuilder builder, string topic)
    {
        builder.AppendLine("# Solution");
        builder.AppendLine();
        builder.AppendLine($"Provide a clear solution, model answer or answer key for {topic}.");
        builder.AppendLine("Mark likely alternatives where appropriate.");
        builder.AppendLine();
    }

    /// <summary>
    /// Writes fixed didactic remarks built from the topic, the learning objective and the current
    /// differentiation level.
    /// </summary>
    private void AppendDidacticRemarksSection(System.Text.StringBuilder builder, string topic, string learningObjective)
    {
        builder.AppendLine("# Didactic Remarks");
        builder.AppendLine();
        builder.AppendLine("Purpose:");
        builder.AppendLine($"Support the learning objective: {learningObjective}");
        builder.AppendLine();
        builder.AppendLine("Possible stumbling blocks:");
        builder.AppendLine($"- Students may need key vocabulary or examples before working on {topic}.");
        builder.AppendLine("- Check whether the task wording is accessible for the selected target group.");
        builder.AppendLine();
        builder.AppendLine("Differentiation notes:");
        builder.AppendLine($"- Current differentiation level: {DifferentiationLevel}.");
        builder.AppendLine("- Add scaffolds or extensions when creating varied versions later.");
        builder.AppendLine();
    }

    /// <summary>
    /// Writes a fixed list of teacher notes that does not depend on any input.
    /// </summary>
    private void AppendTeacherNotesSection(System.Text.StringBuilder builder)
    {
        builder.AppendLine("# Teacher Notes / Differentiation Ideas");
        builder.AppendLine();
        builder.AppendLine("- Introduce the topic with a short activating question.");
        builder.AppendLine("- Clarify key terms before independent work.");
        builder.AppendLine("- Use Vary... later for differentiated or alternative versions within the material package.");
        builder.AppendLine();
    }

    /// <summary>
    /// Decides whether a solution section is added. The creative, visual-arts and theatrical
    /// interpretation wizards never get one. For all other wizards, OutputFormat must equal one of
    /// the listed formats exactly, case included, so any other text, such as "Student version"
    /// alone, leaves the solution out.
    /// </summary>
    private bool ShouldIncludeSolution()
    {
        if (WizardId == "creative-task"
            || WizardId == "visual-arts-interpretation"
            || WizardId == "theatrical-interpretation")
        {
            return false;
        }

        return OutputFormat switch
        {
            "Student version + solutions"
                or "Student version + focus + solutions"
                or "Student version + focus + solutions + didactic remarks"
                or "Student page + solution"
                or "Teacher version"
                or "Student page + solution + didactic remarks"
                or "Full teaching package" => true,
            _ => false
        };
    }
}
