/*
 * Maps the skeleton-related parameters of an AiTaskRequest to a dedicated output skeleton, sorts
 * requests into task families by case-insensitive substring search over joined parameter values,
 * writes diagnostic values back into request.Parameters, and assembles the lean material-draft
 * prompt. The skeleton chosen by ResolveDedicatedOutputSkeleton is passed into both
 * BuildLeanMaterialPromptFragments and BuildMaterialDraftPromptLean. Both test it first and then
 * fall back through text comprehension, multiple choice, fill-in-the-gap and board note, in that
 * order. request.Parameters is the shared state: it is read through GetParameter and, in the
 * Apply… methods, overwritten directly.
 */
using System.Text;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiPromptBuilder
{
    /// <summary>
    /// Returns null when no known id is present, which sends both prompt builders down their
    /// non-dedicated routes.
    /// </summary>
    private static MaterialOutputSkeleton? ResolveDedicatedOutputSkeleton(AiTaskRequest request)
    {
        var explicitWizardId = GetParameter(request, "WizardId") ?? string.Empty;
        var intendedSkeletonId = GetParameter(request, "IntendedSkeletonId") ?? string.Empty;
        var sourceRegistryMicroWizardId = GetParameter(request, "SourceRegistryMicroWizardId") ?? string.Empty;
        // The candidates go to FirstNonEmpty in the order intended skeleton id, source-registry
        // micro-wizard id, wizard id. The result is lower-cased because every arm of the switch
        // below is a lowercase literal, so "Matching" and "matching" select the same skeleton.
        var strictSkeletonId = FirstNonEmpty([intendedSkeletonId, sourceRegistryMicroWizardId, explicitWizardId]).ToLowerInvariant();

        // Both the short wizard name and the versioned id map to one skeleton, so
        // "fill-in-the-gap" and "gap-fill-cloze-v0" produce identical results. Each arm builds a
        // skeleton from a versioned id, a "DedicatedSkeleton:" fragment key and a short contract
        // string. Note that "multiple-choice" and "multiple-choice-test" lead to different
        // skeletons: the test variant is sectioned plain text with no JSON.
        return strictSkeletonId switch
        {
            "fill-in-the-gap" => new("gap-fill-cloze-v0", "DedicatedSkeleton:GapFillCloze", "studentPage blanks; solution answer key; no answer leak unless word bank requested; no MC or matching"),
            "gap-fill-cloze-v0" => new("gap-fill-cloze-v0", "DedicatedSkeleton:GapFillCloze", "studentPage blanks; solution answer key; no answer leak unless word bank requested; no MC or matching"),
            "multiple-choice" => new("multiple-choice-v0", "DedicatedSkeleton:MultipleChoice", "studentPage stems and options; default 3 options; one correct answer; A1-friendly MC; no gaps or matching"),
            "multiple-choice-v0" => new("multiple-choice-v0", "DedicatedSkeleton:MultipleChoice", "studentPage stems and options; default 3 options; one correct answer; A1-friendly MC; no gaps or matching"),
            "multiple-choice-test" or "multiple-choice-test-plain-v0" => new("multiple-choice-test-plain-v0", "DedicatedSkeleton:MultipleChoiceTestSectionedPlainText", "sectioned plain text; # Student Page questions/options; # Solutions answer key; no JSON"),
            "matching" => new("matching-v0", "DedicatedSkeleton:Matching", "studentPage two-sided matching task; solution mapping only; no gaps, MC, or open questions"),
            "matching-v0" => new("matching-v0", "DedicatedSkeleton:Matching", "studentPage two-sided matching task; solution mapping only; no gaps, MC, or open questions"),
            "true-false-not-in-text" or "true-false-not-in-text-v0" => new("true-false-not-in-text-v0", "DedicatedSkeleton:TrueFalseNotInText", "studentPage declarative statements with visible labels; solution labels/corrections; no questions or answer leakage"),
            "short-answer-questions" or "short-answer-questions-v0" => new("short-answer-questions-v0", "DedicatedSkeleton:ShortAnswerQuestions", "studentPage numbered short questions; solution short answer key; no MC/gap/matching/sequencing/table"),
            "open-questions-v0" or "open-questions" => new("open-questions-v0", "DedicatedSkeleton:OpenQuestions", "studentPage numbered open questions; solution model answers; no MC/gap/matching/sequencing/table"),
            "who-says-what" or "who-says-what-v0" => new("who-says-what-v0", "DedicatedSkeleton:WhoSaysWhat", "studentPage speaker utterances/statements; solution speaker mappings only; no general comprehension or sequencing"),
            "sequencing-v0" or "sequence-put-in-order" => new("sequencing-v0", "DedicatedSkeleton:Sequencing", "studentPage unordered event/action list; solution correct order only; no questions or order leakage"),
            "note-taking-table" or "note-taking-table-v0" => new("note-taking-table-v0", "DedicatedSkeleton:NoteTakingTable", "studentPage line-based completion fields with blanks; solution completed fields; no Markdown pipe table or sequencing"),
            "source-profile-v0" or "source-profile" => new("source-profile-v0", "DedicatedSkeleton:SourceProfile", "studentPage source profile fields; no invented author/date/context; solution model profile only when requested"),
            "cause-effect-chain" or "cause-effect-chain-v0" => new("cause-effect-chain-v0", "DedicatedSkeleton:CauseEffectChain", "studentPage cause/effect chain; item count means chain links; cautious source-based causality"),
            "explanation" or "explanation-v0" => new("explanation-v0", "DedicatedSkeleton:Explanation", "studentPage clear learner-level explanation; solution usually empty; no quiz/worksheet format"),
            "notebook-entry-v0" or "notebook-entry" => new("notebook-entry-v0", "DedicatedSkeleton:NotebookEntry", "studentPage concise copyable notebook entry; solution usually empty; no quiz/worksheet format"),
            "board-plan-v0" or "board-plan" => new("board-plan-v0", "DedicatedSkeleton:BoardPlan", "studentPage board-ready structured text with headings/arrows/groups; no lesson plan or image renderer"),
            "timeline" or "timeline-v0" => new("timeline-v0", "DedicatedSkeleton:Timeline", "studentPage timeline activity or ready timeline; item count means events; mismatch warnings only"),
            "comparison-table" or "comparison-table-v0" => new("comparison-table-v0", "DedicatedSkeleton:ComparisonTable", "studentPage comparison structure; item count means criteria/rows; mismatch warnings only"),
            "thesis-evidence-explanation" or "thesis-evidence-explanation-v0" => new("thesis-evidence-explanation-v0", "DedicatedSkeleton:ThesisEvidenceExplanation", "studentPage thesis/evidence/explanation scaffold; no invented quotes; source detail allowed when quote unavailable"),
            "graduated-hints" or "graduated-hints-v0" => new("graduated-hints-v0", "DedicatedSkeleton:GraduatedHints", "studentPage increasing hint levels; default 3 hints; no full answer unless requested"),
            "three-level-version-v0" or "three-level-version" => new("three-level-version-v0", "DedicatedSkeleton:ThreeLevelVersion", "studentPage exactly three levels: support, standard, challenge; same core objective"),
            _ => null
        };
    }

    /// <summary>
    /// This is an exact, case-sensitive match against ten versioned ids. Callers in this file pass
    /// dedicatedSkeleton.Id, which the resolver builds from lowercase literals, so a short wizard
    /// name such as "timeline" returns false here.
    /// </summary>
    private static bool IsThirdWaveSkeleton(string skeletonId)
        => skeletonId switch
        {
            "source-profile-v0" or "notebook-entry-v0" or "cause-effect-chain-v0" or "thesis-evidence-explanation-v0" or "graduated-hints-v0" or "three-level-version-v0" or "explanation-v0" or "board-plan-v0" or "timeline-v0" or "comparison-table-v0" => true,
            _ => false
        };

    /// <summary>
    /// This check reads a narrower parameter set than BuildSkeletonSignal: it leaves out the wizard
    /// title and the material types.
    /// </summary>
    private static bool IsOpenQuestionsSkeletonRequest(AiTaskRequest request)
    {
        // string.Join writes a null value as an empty string, so missing parameters add only extra
        // spaces and never throw. The space separator stops the end of one value and the start of
        // the next from joining into a false match.
        var signal = string.Join(
            " ",
            GetParameter(request, "IntendedSkeletonId"),
            GetParameter(request, "SourceRegistryMicroWizardId"),
            GetParameter(request, "WizardId"),
            GetParameter(request, "TextComprehensionTaskType"),
            GetParameter(request, "ResolvedTextComprehensionTaskType"));

        // Both the hyphenated id form and the spaced free-text form are accepted.
        return signal.Contains("open-questions", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("open questions", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSectionedPlainTextMultipleChoiceRequest(AiTaskRequest request)
    {
        var signal = BuildSkeletonSignal(request);
        // The shorter "multiple-choice-test" substring also covers the versioned plain-text id and
        // any value that extends it.
        return signal.Contains("multiple-choice-test-plain-v0", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("multiple-choice-test", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matching is by substring over titles and material types as well as ids, so a wizard title
    /// such as "Sequence of events" already counts as a sequencing request.
    /// </summary>
    private static bool IsSequencingSkeletonRequest(AiTaskRequest request)
    {
        var signal = BuildSkeletonSignal(request);
        // "sequencing" does not contain "sequence", so both are listed. "put-in-order" covers the
        // "sequence-put-in-order" wizard id.
        return signal.Contains("sequencing", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("sequence", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("put-in-order", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("put events in order", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMatchingSkeletonRequest(AiTaskRequest request)
    {
        var signal = BuildSkeletonSignal(request);
        // Who-says-what requests also count as matching here. Through
        // ShouldAddStudentPageRepairInstruction they therefore receive the student-page repair
        // instruction as well.
        return signal.Contains("matching", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("match", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("who-says-what", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("who says what", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsWhoSaysWhatSkeletonRequest(AiTaskRequest request)
    {
        var signal = BuildSkeletonSignal(request);
        // Also recognises the French-language label of the task.
        return signal.Contains("who-says-what", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("who says what", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("qui dit quoi", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsNoteTakingSkeletonRequest(AiTaskRequest request)
    {
        var signal = BuildSkeletonSignal(request);
        // The last two phrases catch free-text material types that describe an
        // information-completion task without using the note-taking id.
        return signal.Contains("note-taking", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("note taking", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("note-taking-table", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("complete information", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("information completion", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true in two cases: for the listed task families, whatever the repair state, and
    /// otherwise when a repair-reason parameter names a missing or answer-only student page.
    /// </summary>
    private static bool ShouldAddStudentPageRepairInstruction(AiTaskRequest request)
    {
        // These families return true straight away, even on a first attempt with no repair
        // reasons.
        if (IsMultipleChoiceRequest(request)
            || IsOpenQuestionsSkeletonRequest(request)
            || IsSequencingSkeletonRequest(request)
            || IsMatchingSkeletonRequest(request)
            || IsNoteTakingSkeletonRequest(request))
        {
            return true;
        }

        // Joins validation reasons and summaries of the previous invalid output from several
        // validators into one string, so that a single set of marker tokens can be searched.
        var repairSignal = string.Join(
            " ",
            GetParameter(request, "PatchRepairReasons"),
            GetParameter(request, "TextComprehensionRepairReasons"),
            GetParameter(request, "FillInTheGapValidationReasons"),
            GetParameter(request, "PreviousInvalidOutputSummary"),
            GetParameter(request, "PreviousInvalidMaterialOutput"));

        // Each token is a substring test with case ignored. For example, a reason list
        // "RequestedItemCountMismatch;Other" returns true.
        return repairSignal.Contains("MissingQuestions", StringComparison.OrdinalIgnoreCase)
            || repairSignal.Contains("MissingStudent", StringComparison.OrdinalIgnoreCase)
            || repairSignal.Contains("MissingTasks", StringComparison.OrdinalIgnoreCase)
            || repairSignal.Contains("MissingEvents", StringComparison.OrdinalIgnoreCase)
            || repairSignal.Contains("AnswersOnly", StringComparison.OrdinalIgnoreCase)
            || repairSignal.Contains("SolutionOnly", StringComparison.OrdinalIgnoreCase)
            || repairSignal.Contains("StudentPageOnlyInstruction", StringComparison.OrdinalIgnoreCase)
            || repairSignal.Contains("RequestedItemCountMismatch", StringComparison.OrdinalIgnoreCase)
            || repairSignal.Contains("RequestedStructureMissing", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This is the widest classification signal. It combines ids, the wizard title, material types
    /// and comprehension task types, so free-text titles influence routing as well.
    /// </summary>
    private static string BuildSkeletonSignal(AiTaskRequest request)
        => string.Join(
            " ",
            GetParameter(request, "IntendedSkeletonId"),
            GetParameter(request, "SourceRegistryMicroWizardId"),
            GetParameter(request, "WizardId"),
            GetParameter(request, "WizardTitle"),
            GetParameter(request, "MaterialType"),
            GetParameter(request, "GeneratedMaterialType"),
            GetParameter(request, "TextComprehensionTaskType"),
            GetParameter(request, "ResolvedTextComprehensionTaskType"));

    /// <summary>
    /// Five third-wave ids get the "v4B-2" label. Every other string gets "v4B-1", including ids
    /// that are not third-wave at all.
    /// </summary>
    private static string ResolveThirdWaveSkeletonBatch(string skeletonId)
        => skeletonId is "source-profile-v0" or "cause-effect-chain-v0" or "thesis-evidence-explanation-v0" or "graduated-hints-v0" or "three-level-version-v0" ? "v4B-2" : "v4B-1";

    /// <summary>
    /// Reads its own parameter set, which includes LiveWizardId. That parameter is not part of
    /// BuildSkeletonSignal.
    /// </summary>
    private static bool IsBoardNoteRequest(AiTaskRequest request)
    {
        var signal = string.Join(" ", GetParameter(request, "WizardId"), GetParameter(request, "LiveWizardId"), GetParameter(request, "WizardTitle"), GetParameter(request, "MaterialType"), GetParameter(request, "GeneratedMaterialType"), GetParameter(request, "SourceRegistryMicroWizardId"), GetParameter(request, "IntendedSkeletonId"));
        // "Hefteintrag" is the German-language label for the same material.
        return signal.Contains("board-note", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("board note", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("Hefteintrag", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Overwrites three diagnostic parameters with bool.ToString() values ("True"/"False").
    /// request.Parameters must therefore be writable.
    /// </summary>
    private static void ApplyThirdWaveTaskIntentDiagnostics(AiTaskRequest request, string skeletonId)
    {
        // Both flags follow the same third-wave test, so they always hold the same value.
        request.Parameters["TaskIntentPriorityBlockIncluded"] = IsThirdWaveSkeleton(skeletonId).ToString();
        request.Parameters["LearningObjectiveUsedAsBackground"] = IsThirdWaveSkeleton(skeletonId).ToString();
        // This flag is computed for every skeleton, third-wave or not.
        request.Parameters["TeacherInstructionsOverrideLearningObjective"] = HasLikelyTeacherInstructionLearningObjectiveConflict(request).ToString();
    }

    /// <summary>
    /// A heuristic. It reports true only when the learning objective looks like grammar and the
    /// teacher instructions look like content or overview work.
    /// </summary>
    private static bool HasLikelyTeacherInstructionLearningObjectiveConflict(AiTaskRequest request)
    {
        // With either field blank there is nothing to compare. This guard also keeps null strings
        // away from ContainsAnySignal.
        if (string.IsNullOrWhiteSpace(request.LearningObjective) || string.IsNullOrWhiteSpace(request.UserInstructions))
        {
            return false;
        }

        // English and German keywords are listed, with both umlaut and transliterated spellings,
        // because matching is by plain substring.
        var objectiveIsGrammar = ContainsAnySignal(request.LearningObjective, "grammar", "grammatik", "tense", "zeitform", "simple past", "conjugation", "konjugation", "verb");
        var instructionsAsContent = ContainsAnySignal(
            request.UserInstructions,
            "napoleon",
            "world war",
            "erster weltkrieg",
            "zweiter weltkrieg",
            "content",
            "inhalt",
            "timeline",
            "zeitstrahl",
            "tafelbild",
            "board plan",
            "overview",
            "ueberblick",
            "überblick",
            "explanation",
            "erklaerung",
            "erklärung");
        // Example: objective "Simple past verbs" matches "simple past", and instructions "Timeline
        // on Napoleon" match "napoleon", so the result is true.
        return objectiveIsGrammar && instructionsAsContent;
    }

    /// <summary>
    /// Sets TimelineMode and TimelineModeReason for the timeline skeleton only.
    /// </summary>
    private static void ApplyTimelineModeResolution(AiTaskRequest request, string skeletonId)
    {
        // Both values are cleared first, so a request reused for a different skeleton does not
        // carry over a mode from an earlier call.
        request.Parameters["TimelineMode"] = string.Empty;
        request.Parameters["TimelineModeReason"] = string.Empty;
        if (!string.Equals(skeletonId, "timeline-v0", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Instructions, items, output format and topic are searched together. Null members join as
        // empty strings.
        var signal = string.Join(" ", request.UserInstructions, request.ItemsText, request.OutputFormat, GetParameter(request, "Topic"));
        var hasExerciseSignal = ContainsAnySignal(signal, "exercise", "task", "worksheet", "students order", "put in order", "arrange", "reihenfolge", "ordnen", "sortieren", "aufgabe", "übung", "uebung");
        var hasOverviewSignal = ContainsAnySignal(signal, "timeline", "overview", "teacher", "explanation", "explain", "ready timeline", "zeitstrahl", "überblick", "ueberblick", "erklaertool", "erklärtool", "fuer mich", "für mich", "fuer die lehrkraft", "für die lehrkraft", "tafel", "unterrichtsvorbereitung");
        // Exercise language takes priority over overview language. For example, "timeline task for
        // students" contains both "timeline" and "task" and ends up as ExerciseOrdering.
        if (hasExerciseSignal)
        {
            request.Parameters["TimelineMode"] = "ExerciseOrdering";
            request.Parameters["TimelineModeReason"] = "Teacher instructions contain ordering/task/exercise language.";
        }
        else
        {
            // Without exercise language the mode is always ReadyTimeline. The overview test only
            // selects which reason text is stored.
            request.Parameters["TimelineMode"] = "ReadyTimeline";
            request.Parameters["TimelineModeReason"] = hasOverviewSignal
                ? "Teacher instructions request a timeline/overview/explanation."
                : "Default for Timeline card without exercise/task language.";
        }
    }

    /// <summary>
    /// Converts a null result from the catalog into an empty string, so callers can compare without
    /// a null check.
    /// </summary>
    private static string DetectExplicitOutputLanguage(string? value)
        => AiLanguageCatalog.DetectExplicitOutputLanguage(value) ?? string.Empty;

    /// <summary>
    /// Maps a free-text subject to a language name using English and German keywords. Blank input
    /// gives an empty string.
    /// </summary>
    private static string ResolveSubjectLanguageForOutputOverrideDebug(string? subject)
    {
        if (string.IsNullOrWhiteSpace(subject))
        {
            return string.Empty;
        }

        // The checks run in a fixed order and the first match wins. A subject containing both
        // "Latin" and "English" therefore returns "Latin".
        if (ContainsAnySignal(subject, "latin", "latein"))
        {
            return "Latin";
        }

        // The "franz" stem matches German spellings such as "Französisch" as well as "Franz".
        if (ContainsAnySignal(subject, "french", "franz"))
        {
            return "French";
        }

        if (ContainsAnySignal(subject, "english", "englisch"))
        {
            return "English";
        }

        if (ContainsAnySignal(subject, "spanish", "spanisch"))
        {
            return "Spanish";
        }

        if (ContainsAnySignal(subject, "german", "deutsch"))
        {
            return "German";
        }

        // A subject that names none of these languages, for example "History", is returned
        // unchanged rather than as an empty string.
        return subject;
    }

    /// <summary>
    /// value.Contains throws on null. The callers shown here either check for blank input first or
    /// pass the result of a string.Join, which is never null.
    /// </summary>
    private static bool ContainsAnySignal(string value, params string[] signals)
        => signals.Any(signal => value.Contains(signal, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the names of the prompt sections chosen for this request, using the same
    /// skeleton-first precedence as BuildMaterialDraftPromptLean. Only names are collected; no text
    /// is built here.
    /// </summary>
    private static IReadOnlyList<string> BuildLeanMaterialPromptFragments(AiTaskRequest request, ContextBundle contextBundle, MaterialOutputSkeleton? dedicatedSkeleton)
    {
        // These three base fragments are present for every request.
        var fragments = new List<string>
        {
            "MaterialDraftRulesLean",
            "StructuredJsonRulesLean",
            "OutputPartsLean"
        };

        // Focus rules and output slimming exclude each other. Slimming is added only when focus is
        // off and ProduceDidacticRemarks is false.
        if (AiOutputPartOptions.FromRequest(request).IncludeFocus)
        {
            fragments.Add("FocusRules");
        }
        else if (!AiOutputPartOptions.FromRequest(request).ProduceDidacticRemarks)
        {
            fragments.Add("DidacticRemarksOffOutputSlimming");
        }

        if (HasLevelOrLanguageInfo(request))
        {
            fragments.Add("GenerationLevelPolicyLean");
        }
        // Parameter flags are compared to bool.TrueString with case ignored. This accepts the
        // "True" written by bool.ToString() in the Apply… methods.
        if (string.Equals(GetParameter(request, "ProficiencyProfileResolved"), bool.TrueString, StringComparison.OrdinalIgnoreCase))
        {
            fragments.Add("LanguageAndCognitiveProficiencyContract");
        }
        if (string.Equals(GetParameter(request, "ExerciseLanguageRulesIncluded"), bool.TrueString, StringComparison.OrdinalIgnoreCase))
        {
            fragments.Add("ExerciseLanguagePolicy");
        }
        if (HasHardConstraints(request))
        {
            fragments.Add("HardConstraints");
        }
        // A dedicated skeleton replaces all family rule fragments, including the
        // text-comprehension ones.
        if (dedicatedSkeleton is not null)
        {
            fragments.Add(dedicatedSkeleton.FragmentId);
            // The explicit output-language override fragment is added only on the third-wave path.
            // Other skeletons do not list it even when OutputLanguageOverrideApplied is true.
            if (IsThirdWaveSkeleton(dedicatedSkeleton.Id))
            {
                fragments.Add("TaskIntentPriority");
                if (string.Equals(GetParameter(request, "OutputLanguageOverrideApplied"), bool.TrueString, StringComparison.OrdinalIgnoreCase))
                {
                    fragments.Add("ExplicitOutputLanguageOverride");
                }
            }
            // The speaker pre-pass applies only to the who-says-what skeleton, and only when it is
            // enabled per request.
            if (string.Equals(dedicatedSkeleton.Id, "who-says-what-v0", StringComparison.OrdinalIgnoreCase)
                && string.Equals(GetParameter(request, "SpeakerPrepassEnabled"), bool.TrueString, StringComparison.OrdinalIgnoreCase))
            {
                fragments.Add("SpeakerPrepassAnalysis");
            }
        }
        else if (IsTextComprehensionRequest(request))
        {
            // Listening comprehension is added on top of text-comprehension rules, never in place
            // of them.
            fragments.Add("TextComprehensionRulesLean");
            if (IsListeningComprehensionRequest(request))
            {
                fragments.Add("ListeningComprehensionRulesLean");
            }
            // Only TextComprehensionTaskType is read here. The prompt builder also falls back to
            // ResolvedTextComprehensionTaskType.
            var timeComprehensionType = GetParameter(request, "TextComprehensionTaskType") ?? string.Empty;
            // The first matching type wins: true/false, then questions-to-text, then multiple
            // choice, then analysis ("analyse" covers the German spelling).
            if (IsTrueFalseTaskType(timeComprehensionType))
            {
                fragments.Add("TrueFalseRules");
            }
            else if (IsQuestionsToTextTaskType(timeComprehensionType))
            {
                fragments.Add("QuestionsToTextRules");
            }
            else if (IsMultipleChoiceRequest(request) || timeComprehensionType.Contains("multiple choice", StringComparison.OrdinalIgnoreCase))
            {
                fragments.Add("MultipleChoiceRules");
            }
            else if (timeComprehensionType.Contains("analysis", StringComparison.OrdinalIgnoreCase) || timeComprehensionType.Contains("analyse", StringComparison.OrdinalIgnoreCase))
            {
                fragments.Add("AnalysisRules");
            }
        }
        else if (IsMultipleChoiceRequest(request))
        {
            fragments.Add("MultipleChoiceRules");
        }
        else if (IsFillInTheGapRequest(request))
        {
            fragments.Add("FillInTheGapRules");
        }
        else if (IsBoardNoteRequest(request))
        {
            // The board-note route also adds TaskIntentPriority, as the third-wave skeletons do.
            fragments.Add("BoardNoteRouteHint");
            fragments.Add("TaskIntentPriority");
        }
        else if (IsComprehensionRequest(request))
        {
            fragments.Add("ComprehensionRulesLean");
        }
        else
        {
            fragments.Add("GenericMaterialRulesLean");
        }

        // This test runs independently of the route above. A text-comprehension request with a
        // dedicated skeleton still gets the text-comprehension source-context fragment.
        if (HasUsableContext(contextBundle))
        {
            fragments.Add(IsTextComprehensionRequest(request) ? "TextComprehensionSourceContextLean" : "ContextRulesLean");
        }

        // The repair fragment is appended last, whatever the route.
        if (request.IsRepairAttempt)
        {
            fragments.Add("TargetedRepairRulesLean");
        }

        return fragments;
    }

    /// <summary>
    /// Builds the prompt as plain text in a fixed section order: task header, constraint blocks,
    /// source context, "Rules:" by route, repair material, then output-format instructions. The
    /// call order below sets the order of sections in the prompt.
    /// </summary>
    private static string BuildMaterialDraftPromptLean(AiTaskRequest request, ContextBundle contextBundle, MaterialOutputSkeleton? dedicatedSkeleton)
    {
        var builder = new StringBuilder();
        var outputOptions = AiOutputPartOptions.FromRequest(request);
        // When neither material-type parameter is available, the name of TaskKind is used.
        var materialType = FirstNonEmpty(GetParameter(request, "MaterialType"), GetParameter(request, "GeneratedMaterialType"), request.TaskKind.ToString());
        var timeComprehensionType = FirstNonEmpty(GetParameter(request, "TextComprehensionTaskType"), GetParameter(request, "ResolvedTextComprehensionTaskType"), string.Empty);

        builder.AppendLine("Task:");
        AppendLanguageContractLean(builder, request);
        builder.AppendLine($"- Wizard: {FirstNonEmpty(GetParameter(request, "WizardTitle"), GetParameter(request, "WizardId"), materialType)}");
        // Computed once, because it controls both the JSON-title line here and the early return
        // before the JSON output instructions.
        var isSectionedPlainTextMultipleChoice = IsSectionedPlainTextMultipleChoiceRequest(request);
        // Sectioned plain-text multiple choice produces no JSON, so the JSON-title rule is skipped
        // for it even with a dedicated skeleton.
        if (dedicatedSkeleton is not null && !isSectionedPlainTextMultipleChoice)
        {
            builder.AppendLine("- JSON title: use the selected Micro-Wizard task title, not the broader live route title.");
        }
        AppendLineIfPresent(builder, "- Material type", materialType);
        AppendLineIfPresent(builder, "- Task type", timeComprehensionType);
        AppendLineIfPresent(builder, "- Subject", request.Subject);
        AppendLineIfPresent(builder, "- Target group", FirstNonEmpty(request.TargetGroup, request.GradeLevel, request.ApproximateAgeRange));
        AppendLineIfPresent(builder, "- Level", FirstNonEmpty(request.PerformanceLevel, request.DifficultyLevel, GetParameter(request, "LearningYear")));
        AppendDifferentiationProfileLean(builder, request);
        AppendLineIfPresent(builder, "- Learning objective", request.LearningObjective);
        AppendLineIfPresent(builder, "- Teacher instructions", request.UserInstructions);
        // The items line changes its label with ProduceDidacticRemarks: focus when remarks are
        // produced, required elements otherwise.
        AppendLineIfPresent(builder, outputOptions.ProduceDidacticRemarks ? "- Items / focus" : "- Items / required elements", request.ItemsText);
        if (request.RequireFullSentenceAnswers)
        {
            builder.AppendLine($"- Full-sentence answers required: yes. {request.FullSentenceAnswerReason}");
        }
        // Zero or negative counts are left out rather than stated.
        if (request.RequestedItemCount > 0)
        {
            builder.AppendLine($"- Requested item count: {request.RequestedItemCount}");
        }
        // The "is > 0" pattern excludes both null and zero.
        if (request.SecondaryItemCount is > 0)
        {
            builder.AppendLine($"- Secondary item count/options: {request.SecondaryItemCount.Value}");
        }
        // Shows every output part in one line, with "empty" for each part that is switched off, so
        // the model sees which fields to leave blank.
        builder.AppendLine($"- Output parts: studentPage={(outputOptions.IncludeStudentPage ? "required" : "empty")}; focus={(outputOptions.IncludeFocus ? "requested" : "empty")}; focusVisibleToStudents={(outputOptions.FocusVisibleToStudents ? "yes" : "no")}; solution={(outputOptions.IncludeSolutions ? "answers requested" : "empty")}; teacherNotes={(outputOptions.IncludeTeacherNotes ? "requested" : "empty")}; didacticRemarks={(outputOptions.IncludeDidacticRemarks ? "requested" : "empty")}; ProduceDidacticRemarks={(outputOptions.ProduceDidacticRemarks ? "true" : "false")}.");
        if (!outputOptions.ProduceDidacticRemarks)
        {
            builder.AppendLine("- ProduceDidacticRemarks=false: generate only the student-facing task/activity and solutions. Do not generate didactic remarks, teacher notes, Focus, vocabulary, key concepts, or placeholder explanations for omitted fields.");
        }
        builder.AppendLine("- Standalone material rule: do not add worksheet headers such as Name, Surname, Class, Date, Nom, Prenom, or Date fields unless the teacher explicitly asks for a handout header.");
        AppendLineIfPresent(builder, "- Source title", GetParameter(request, "TextComprehensionPrimarySourceTitle"));
        // ?? falls back to the fill-in-the-gap reasons only when the text-comprehension value is
        // null, not when it is an empty string.
        AppendLineIfPresent(builder, "- Repair reasons", GetParameter(request, "TextComprehensionRepairReasons") ?? GetParameter(request, "FillInTheGapValidationReasons"));
        builder.AppendLine();

        AppendHardConstraintSection(builder, request);
        AppendReviewGuidedRevisionPrimaryReference(builder, request);
        AppendLanguageAndCognitiveProficiencyContract(builder, request);
        AppendTeacherFacingLanguageBlock(builder, request);
        AppendExplicitOutputLanguageOverrideRules(builder, request);
        // The same two routes that add TaskIntentPriority to the fragment list receive the
        // task-intent rules here: third-wave skeletons, and board notes without a skeleton.
        if (dedicatedSkeleton is not null && IsThirdWaveSkeleton(dedicatedSkeleton.Id))
        {
            AppendTaskIntentPriorityRules(builder);
        }
        else if (dedicatedSkeleton is null && IsBoardNoteRequest(request))
        {
            AppendTaskIntentPriorityRules(builder);
        }
        AppendInstructionStyleContract(builder, request);
        AppendLevelAndLanguageConstraintsLeanForMaterial(builder, request, contextBundle);
        AppendSpeakerAnalysisPromptSection(builder, request, dedicatedSkeleton);

        // For third-wave skeletons the source context goes after the rules instead of before them.
        // Every other request gets it before the "Rules:" heading.
        var appendSourceContextAfterRules = dedicatedSkeleton is not null && IsThirdWaveSkeleton(dedicatedSkeleton.Id);
        if (!appendSourceContextAfterRules)
        {
            AppendLeanSourceContext(builder, request, contextBundle);
        }

        builder.AppendLine();
        builder.AppendLine("Rules:");
        AppendFocusRulesLean(builder, request, outputOptions);
        // Rule precedence matches BuildLeanMaterialPromptFragments, except that there is no
        // separate comprehension branch: requests outside the listed families get the two generic
        // lines.
        if (dedicatedSkeleton is not null)
        {
            AppendDedicatedOutputSkeletonRules(builder, request, contextBundle, dedicatedSkeleton);
        }
        else if (IsTextComprehensionRequest(request))
        {
            AppendTextComprehensionRulesLean(builder, request, contextBundle);
        }
        else if (IsMultipleChoiceRequest(request))
        {
            AppendMultipleChoiceRulesLean(builder, request);
        }
        else if (IsFillInTheGapRequest(request))
        {
            AppendFillInTheGapRulesLean(builder, request, contextBundle);
        }
        else if (IsBoardNoteRequest(request))
        {
            AppendBoardNoteRouteHintRules(builder, request, contextBundle);
        }
        else
        {
            builder.AppendLine("- Create the requested editable material. Keep tasks concrete and classroom-ready.");
            builder.AppendLine("- Use provided source/context when relevant; do not invent file contents from metadata-only items.");
        }

        // Appends the context that was held back above, so the context appears once in either
        // order.
        if (appendSourceContextAfterRules)
        {
            AppendLeanSourceContext(builder, request, contextBundle);
        }

        AppendLineIfPresent(builder, "- Answer option rule", GetParameter(request, "AnswerOptionRule"));
        AppendLineIfPresent(builder, "- Targeted repair", GetParameter(request, "TextComprehensionRepairInstruction") ?? GetParameter(request, "FillInTheGapRepairInstruction"));
        AppendPatchRepairInstructionsLean(builder, request);
        AppendPreviousInvalidOutputLean(builder, request);
        // The sectioned plain-text path returns here, so its output never receives the JSON output
        // instructions.
        if (isSectionedPlainTextMultipleChoice)
        {
            AppendSectionedPlainTextMultipleChoiceOutputInstructions(builder, request, outputOptions, includeQualityCheck: false);
            return builder.ToString();
        }
        AppendMaterialJsonOutputInstructionsLean(builder, request);
        return builder.ToString();
    }

    /// <summary>
    /// Writes a fixed block of source-grounding rules for worksheet generation. It only appends
    /// text to the builder and does not touch request.Parameters.
    /// </summary>
    private static void AppendWorksheetSourceGroundingContract(StringBuilder builder, AiTaskRequest request)
    {
        builder.AppendLine("Source-grounding contract:");
        builder.AppendLine("- Workspace and Lesson sources are direct grounding. Create new exercises from their concepts, facts, arguments, examples, or methods.");
        builder.AppendLine("- Do not reproduce a source merely to prove it was used, and do not add a generic reading-tip/Lesetipp section unless the teacher explicitly requests one.");
        builder.AppendLine("- Prefer comprehension, application, analysis, comparison, evaluation, and transformation tasks as appropriate to the request.");
        builder.AppendLine("- Source grounding is independent from source printing. Do not paste long excerpts or insert a reading-text section just because a source is available.");
        builder.AppendLine("- Classroom context is orientation and constraints, not source text to reproduce. Sequence context is a broader corpus; use only selected relevant excerpts.");
        // The traceability line is added only when a SourceUsagePlanJson parameter is present and
        // not blank.
        if (!string.IsNullOrWhiteSpace(GetParameter(request, "SourceUsagePlanJson")))
        {
            builder.AppendLine("- A compact SourceUsagePlan is attached. Every Required source must influence at least one generated task; preserve traceability in materialReference or task wording.");
        }
        // The trailing blank line separates this block from whatever section is appended next.
        builder.AppendLine();
    }
}
