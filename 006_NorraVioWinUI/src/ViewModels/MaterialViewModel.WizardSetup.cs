/*
 * Prepares the material wizard for a navigation request and recovers its unsaved drafts.
 * ApplyNavigationParameter works out a session id from the request and resets the wizard when that
 * id changes. It then copies the return, activity and revision routing fields, builds the
 * task-mode list with ConfigureTaskModes, and records whether the ids name a dedicated
 * micro-wizard. ApplyMicroWizardDisplayIntent depends on that flag and on
 * ResolveMicroWizardDisplay to fill in titles and labels. ClearDraft and ResetWizardSession blank
 * the output and inputs. RestoreSessionDraftIfAvailable reloads a snapshot from memory or from the
 * draft registry, but only when the snapshot was taken in the current wizard session.
 */
using System.IO.Compression;
using System.Text.Json;
using NorraVio.WinUI.Helpers;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.Models;
using SettingsModel = NorraVio.Models.AppSettings;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
    /// <summary>
    /// Runs every time the wizard is navigated to. The session-reset block runs only when the
    /// derived session id differs from the current one. All later assignments run on every call, so
    /// a repeat navigation within the same session still refreshes routing and intent. It keeps the
    /// Topic and IdeasText already typed, unless the prefill rules below apply.
    /// </summary>
    public void ApplyNavigationParameter(MaterialWizardNavigationParameter parameter)
    {
        // The candidates are listed in priority order: capability id first, then the micro-wizard
        // ids, then the route and live-wizard ids, and the plain wizard id last. Example: with no
        // capability id and MicroWizardId "matching", the session id becomes "matching".
        var nextWizardSessionId = FirstNonEmpty(
            parameter.CapabilityId?.Value,
            parameter.MicroWizardId?.Value,
            parameter.RegistryMicroWizardId,
            parameter.RouteId?.Value,
            parameter.LiveWizardId,
            parameter.WizardId);
        // The comparison ignores case, so "Matching" after "matching" counts as the same session
        // and nothing is reset.
        if (!string.Equals(_wizardSessionId, nextWizardSessionId, StringComparison.OrdinalIgnoreCase))
        {
            // Any running generation is stopped and the active generation id is set to zero before
            // the old session's state is torn down. Volatile.Write stores the zero with release
            // semantics for code that reads this field on other threads.
            RequestStopGeneration();
            System.Threading.Volatile.Write(ref _activeMaterialGenerationId, 0);
            IsGeneratingWithEldeNor = false;
            // The unsaved draft must be preserved before the reset, because the reset clears the
            // draft text and parts.
            PreserveDraftIfUnsaved();
            // Draft registration stays suspended while the reset blanks every field. The finally
            // block clears the flag even if the reset throws, so registration is never left
            // switched off.
            _suspendDraftRegistration = true;
            try
            {
                // discardRecovery is false so that the previous session's snapshot stays in
                // DraftSnapshots and the registry and can still be restored later.
                ResetWizardSession(discardRecovery: false);
            }
            finally
            {
                _suspendDraftRegistration = false;
            }

            // The new id is stored only after the reset, and then WizardSessionId is announced to
            // bindings.
            _wizardSessionId = nextWizardSessionId;
            ApplicationLifecycleDiagnostics.Write(
                "wizard-session-created",
                _diagnosticInstanceId,
                null,
                nextWizardSessionId,
                null);
            RaisePropertyChanged(nameof(WizardSessionId));
        }

        // These activity and return fields are overwritten on every navigation, including with
        // nulls. They are not carried over from an earlier request.
        _recoveryDraftId = parameter.RecoveryDraftId;
        _activitySocialForm = parameter.ActivitySocialForm;
        _activityLessonPlanItemId = parameter.ActivityLessonPlanItemId;
        _activityAttachmentFailed = false;
        // A blank prefill leaves the current Topic untouched instead of clearing it.
        if (!string.IsNullOrWhiteSpace(parameter.PrefillTopic))
        {
            Topic = parameter.PrefillTopic.Trim();
        }
        ReturnTo = parameter.ReturnTo;
        ReturnLessonId = parameter.ReturnLessonId;
        ReturnClassroomId = parameter.ReturnClassroomId;
        ReturnSequenceId = parameter.ReturnSequenceId;
        // A typed id wins over the raw string. Only the raw string is trimmed, and a missing value
        // becomes an empty string rather than null.
        _sourceRegistryMicroWizardId = parameter.MicroWizardId?.Value
            ?? parameter.RegistryMicroWizardId?.Trim()
            ?? string.Empty;
        _intendedSkeletonId = parameter.SkeletonId?.Value
            ?? parameter.IntendedSkeletonId?.Trim()
            ?? string.Empty;
        // Unlike the session id, the capability id plays no part here. The live wizard id comes
        // from the route id, then the live wizard id, then the plain wizard id.
        _liveWizardId = parameter.RouteId?.Value
            ?? parameter.LiveWizardId?.Trim()
            ?? parameter.WizardId?.Trim()
            ?? string.Empty;
        _skeletonIntentSource = parameter.SkeletonIntentSource?.Trim() ?? string.Empty;
        _reviewGuidedRevision = parameter.ReviewGuidedRevision;
        _reviewGuidedRevisionSourceMaterialId = parameter.ReviewGuidedRevisionSourceMaterialId?.Trim() ?? string.Empty;
        _reviewGuidedRevisionSourceMaterialTitle = parameter.ReviewGuidedRevisionSourceMaterialTitle?.Trim() ?? string.Empty;
        // If no explicit revision instructions are given, the general prefill instructions are
        // used instead.
        _reviewGuidedRevisionInstructions = FirstNonEmpty(
            parameter.ReviewGuidedRevisionInstructions,
            parameter.PrefillInstructions);
        ActiveRegistryMicroWizardId = _sourceRegistryMicroWizardId;
        // The task modes have to be rebuilt here because the available options depend on the
        // micro-wizard id and the live route just stored.
        ConfigureTaskModes(_sourceRegistryMicroWizardId, _liveWizardId);
        // The intent is active only when ResolveMicroWizardDisplay knows the registry id, or knows
        // the skeleton id when the registry id is empty.
        IsMicroWizardIntentActive = IsDedicatedMicroWizardIntent(_sourceRegistryMicroWizardId, _intendedSkeletonId);
        // All three conditions must hold. Example: ReturnAfterSave true, ReturnTo "Lesson" and
        // ReturnLessonId "L1" give true, while ReturnTo "classroom" gives false.
        CanSaveAndReturn = parameter.ReturnAfterSave
            && string.Equals(parameter.ReturnTo, "lesson", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(parameter.ReturnLessonId);

        // Prefill instructions fill IdeasText only when it is blank, so text already in the field
        // during the same session is not overwritten.
        if (!string.IsNullOrWhiteSpace(parameter.PrefillInstructions)
            && string.IsNullOrWhiteSpace(IdeasText))
        {
            IdeasText = parameter.PrefillInstructions.Trim();
        }
    }

    /// <summary>
    /// Rebuilds the task-mode list for the current wizard. The first matching branch wins, and if
    /// no branch matches the list stays empty. Some branches share one subtype id and tell their
    /// options apart only by the third argument. For example, both form-insertion options use
    /// GapFillGrammarFocus, with "full-word" and "inflection" as the third argument.
    /// </summary>
    private void ConfigureTaskModes(string? registryMicroWizardId, string? liveWizardId)
    {
        // The list is cleared first so that options from a previously opened wizard never mix with
        // the new ones.
        TaskModeOptions.Clear();

        // The first three branches compare with ordinal ==, which is case-sensitive. The later
        // branches ignore case.
        if (registryMicroWizardId == "form-insertion")
        {
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "Grammar focus: Insert full word",
                MaterialTaskSubtypeIds.GapFillGrammarFocus,
                "full-word"));
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "Grammar focus: Insert word form / inflection",
                MaterialTaskSubtypeIds.GapFillGrammarFocus,
                "inflection"));
            // Only this branch sets the grammar-focus text. Other branches leave the current value
            // as it is, which is empty after a session reset.
            GapFillGrammarFocus = "Use the grammatical target specified by the teacher.";
        }
        else if (registryMicroWizardId == "thesis-evidence-explanation")
        {
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "Supplied claim; students find evidence and explain",
                new MaterialTaskSubtypeId("thesis-evidence-supplied"),
                "supplied-claim"));
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "Students formulate claim, find evidence and explain",
                new MaterialTaskSubtypeId("thesis-evidence-independent"),
                "student-claim"));
        }
        else if (registryMicroWizardId == "comparison-table")
        {
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "Completed comparison overview",
                new MaterialTaskSubtypeId("comparison-overview"),
                "overview"));
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "Student completion task",
                new MaterialTaskSubtypeId("comparison-completion"),
                "completion"));
        }
        else if (string.Equals(
            registryMicroWizardId,
            MaterialTypeIds.QuestionsToText.Value,
            StringComparison.OrdinalIgnoreCase))
        {
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "General questions",
                MaterialTaskSubtypeIds.QuestionsGeneral));
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "Short-answer questions",
                MaterialTaskSubtypeIds.QuestionsShortAnswer));
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "Open questions",
                MaterialTaskSubtypeIds.QuestionsOpen));
        }
        else if (string.Equals(
            registryMicroWizardId,
            MaterialTypeIds.ClaimCheckAgainstSource.Value,
            StringComparison.OrdinalIgnoreCase))
        {
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "Claim check",
                MaterialTaskSubtypeIds.ClaimCheckAgainstSource));
        }
        else if (string.Equals(
            registryMicroWizardId,
            MaterialTypeIds.QuestionCards.Value,
            StringComparison.OrdinalIgnoreCase))
        {
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "Source-based cards",
                MaterialTaskSubtypeIds.QuestionCardsSourceBased));
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "Discussion cards",
                MaterialTaskSubtypeIds.QuestionCardsDiscussion));
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "Revision cards",
                MaterialTaskSubtypeIds.QuestionCardsRevision));
        }
        else if (string.Equals(
            registryMicroWizardId,
            MaterialTypeIds.SummaryTask.Value,
            StringComparison.OrdinalIgnoreCase))
        {
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "One-sentence summary",
                MaterialTaskSubtypeIds.SummaryTask,
                "one-sentence"));
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "Short paragraph",
                MaterialTaskSubtypeIds.SummaryTask,
                "short-paragraph"));
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "Bullet summary",
                MaterialTaskSubtypeIds.SummaryTask,
                "bullet"));
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "Guided summary",
                MaterialTaskSubtypeIds.SummaryTask,
                "guided"));
        }
        else if (string.Equals(registryMicroWizardId, MaterialTypeIds.GapFill.Value, StringComparison.OrdinalIgnoreCase)
            || string.Equals(liveWizardId, MaterialRouteIds.GapFill.Value, StringComparison.OrdinalIgnoreCase))
        {
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "With word bank",
                MaterialTaskSubtypeIds.GapFillWithWordBank));
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "Without word bank",
                MaterialTaskSubtypeIds.GapFillWithoutWordBank));
            TaskModeOptions.Add(new MaterialTaskModeOption(
                "Grammar focus",
                MaterialTaskSubtypeIds.GapFillGrammarFocus));
        }

        // The first option becomes the default. When the list is empty the selection is set to
        // null.
        SelectedTaskModeOption = TaskModeOptions.FirstOrDefault();
        // The visibility properties are raised explicitly so that bindings re-read them after the
        // options and grammar focus have changed.
        RaisePropertyChanged(nameof(TaskModeVisibility));
        RaisePropertyChanged(nameof(GapFillGrammarFocusVisibility));
    }

    /// <summary>
    /// Applies the micro-wizard's title, help texts, item labels and material type to the form. It
    /// does nothing unless ApplyNavigationParameter has already marked the intent active and a
    /// display can be resolved.
    /// </summary>
    private void ApplyMicroWizardDisplayIntent()
    {
        if (!IsMicroWizardIntentActive)
        {
            return;
        }

        var display = ResolveMicroWizardDisplay(ActiveRegistryMicroWizardId, _intendedSkeletonId);
        if (display is null)
        {
            return;
        }

        WizardTitle = display.Value.Title;
        WizardDescription = display.Value.Description;
        WizardExampleText = display.Value.ExampleText;
        PrimaryItemLabel = display.Value.PrimaryItemLabel;
        PrimaryItemHelpText = display.Value.PrimaryItemHelpText;
        NumberOfItemsLabel = display.Value.NumberOfItemsLabel;
        UsesNumberOfItems = display.Value.UsesNumberOfItems;
        // The secondary count is reset to false on every call, so a multiple-choice setting from
        // an earlier wizard does not carry over.
        UsesSecondaryNumberOfItems = false;
        // This check ignores case and accepts either id. ResolveMicroWizardDisplay, by contrast,
        // matches exactly.
        if (string.Equals(_intendedSkeletonId, "multiple-choice-test-plain-v0", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ActiveRegistryMicroWizardId, "multiple-choice-test", StringComparison.OrdinalIgnoreCase))
        {
            UsesSecondaryNumberOfItems = true;
            SecondaryNumberOfItemsLabel = "Options per question";
        }
        MaterialType = display.Value.MaterialType;

        // A micro-wizard is already specific. Its route title may remain a
        // concrete teacher-authored title; only an empty or broad route title
        // should be replaced by the micro-wizard workflow name.
        if (string.IsNullOrWhiteSpace(Topic) || IsBroadRouteTitle(Topic))
        {
            Topic = display.Value.Title;
        }
    }

    /// <summary>
    /// Returns true exactly when a display entry exists for the resolved id.
    /// </summary>
    private static bool IsDedicatedMicroWizardIntent(string? registryMicroWizardId, string? intendedSkeletonId)
        => ResolveMicroWizardDisplay(registryMicroWizardId, intendedSkeletonId) is not null;

    /// <summary>
    /// Only one id is ever matched: the registry id if it is non-empty, otherwise the skeleton id.
    /// If the registry id is present but unknown, the skeleton id is not tried. Example: registry
    /// "gap-fill" with skeleton "matching-v0" gives null.
    /// </summary>
    private static MicroWizardDisplay? ResolveMicroWizardDisplay(string? registryMicroWizardId, string? intendedSkeletonId)
    {
        var id = FirstNonEmpty(registryMicroWizardId, intendedSkeletonId);

        // The switch compares strings exactly and is case-sensitive. Most entries accept a base id
        // and a versioned variant, such as "matching" or "matching-v0". Any other id falls through
        // to null.
        return id switch
        {
            "form-insertion"
                => new MicroWizardDisplay(
                    "Form Insertion",
                    "Practice grammatical words or inflections in context.",
                    "Choose full words or grammatical endings, then specify the grammar focus.",
                    "Grammar targets",
                    "Enter the grammatical forms to practise.",
                    "Number of grammar items",
                    UsesNumberOfItems: true,
                    MaterialType: "Grammar form insertion"),

            "questions-to-text" or "questions-to-text-v1"
                => new MicroWizardDisplay(
                    "Questions to the Text",
                    "Create source-grounded numbered questions with aligned solutions.",
                    "Create questions using only the selected source.",
                    "Question focus",
                    "Optional source details or evidence focus.",
                    "Number of questions",
                    UsesNumberOfItems: true,
                    MaterialType: "questions-to-text"),

            "claim-check-v0" or "claim-check-against-source"
                => new MicroWizardDisplay(
                    "Claim Check against Source",
                    "Create source-decidable claims using Supported, Contradicted, and Not stated.",
                    "Create claim checks from the selected source.",
                    "Claim focus",
                    "Optional facts or sections to test.",
                    "Number of claims",
                    UsesNumberOfItems: true,
                    MaterialType: "claim-check-against-source"),

            "question-cards" or "question-cards-v0"
                => new MicroWizardDisplay(
                    "Question Cards",
                    "Create distinct cards for partner, discussion, or revision use.",
                    "Create question cards with optional hints and follow-ups.",
                    "Card focus",
                    "Optional concepts or source details.",
                    "Number of cards",
                    UsesNumberOfItems: true,
                    MaterialType: "question-cards"),

            "summary-task" or "summary-task-v0"
                => new MicroWizardDisplay(
                    "Summary Task",
                    "Create a source-grounded summary assignment with an optional model solution.",
                    "Create a summary task from the selected source.",
                    "Summary focus",
                    "Optional main ideas or guide prompts.",
                    "Summary items",
                    UsesNumberOfItems: false,
                    MaterialType: "summary-task"),

            "true-false-not-in-text" or "true-false-not-in-text-v0"
                => new MicroWizardDisplay(
                    "True / False / Not in Text",
                    "Create source-based declarative statements with a clear answer key.",
                    "Create True / False / Not in text statements in the selected student language based on the selected source.",
                    "Statement focus",
                    "Optional: Enter facts, characters, concepts, or source details that should appear in the statements.",
                    "Number of statements",
                    UsesNumberOfItems: true,
                    MaterialType: "Text Comprehension"),

            "short-answer-questions" or "short-answer-questions-v0"
                => new MicroWizardDisplay(
                    "Short Answer Questions",
                    "Create concise source-based questions with short expected answers.",
                    "Create short-answer questions based on the selected text or topic.",
                    "Question focus",
                    "Optional: Enter details, themes, facts, or evidence students should answer about.",
                    "Number of questions",
                    UsesNumberOfItems: true,
                    MaterialType: "Comprehension questions"),

            "open-questions" or "open-questions-v0"
                => new MicroWizardDisplay(
                    "Open Questions",
                    "Create broader source-based questions with expected/model answers.",
                    "Create open questions that invite explanation or reflection.",
                    "Question focus",
                    "Optional: Enter themes, perspectives, evidence, or concepts the open questions should address.",
                    "Number of questions",
                    UsesNumberOfItems: true,
                    MaterialType: "Comprehension questions"),

            "who-says-what" or "who-says-what-v0"
                => new MicroWizardDisplay(
                    "Who Says What?",
                    "Create speaker matching items from a dialogue or transcript.",
                    "Create Who Says What items in the selected student language from the selected dialogue.",
                    "Speaker/item focus",
                    "Optional: Enter speakers, utterances, or details that should be included.",
                    "Number of speaker items",
                    UsesNumberOfItems: true,
                    MaterialType: "Listening Comprehension"),

            "sequencing-v0" or "sequence-put-in-order"
                => new MicroWizardDisplay(
                    "Sequence / Put in Order",
                    "Create unordered event/action statements with the correct order in the solution.",
                    "Create events to put in the correct order from the source.",
                    "Event focus",
                    "Optional: Enter events, actions, people, or source details that should be included.",
                    "Number of events",
                    UsesNumberOfItems: true,
                    MaterialType: "Listening Comprehension"),

            "note-taking-table" or "note-taking-table-v0"
                => new MicroWizardDisplay(
                    "Note-taking Table",
                    "Create line-based completion fields for selective listening or reading.",
                    "Create a completion table with fields such as time, transport, place, activity, or key fact.",
                    "Field focus",
                    "Optional: Enter persons, categories, or facts that should be included as completion fields.",
                    "Number of fields/blanks",
                    UsesNumberOfItems: true,
                    MaterialType: "Listening Comprehension"),

            "matching" or "matching-v0"
                => new MicroWizardDisplay(
                    "Matching",
                    "Create matching tasks for terms, definitions, people, actions, concepts, or examples.",
                    "Create matching pairs for terms and definitions.",
                    "Terms / concepts",
                    "Optional: Enter terms, definitions, people, actions, or examples to use.",
                    "Number of pairs",
                    UsesNumberOfItems: true,
                    MaterialType: "Matching task"),

            "multiple-choice-test" or "multiple-choice-test-plain-v0"
                => new MicroWizardDisplay(
                    "Multiple-Choice Test",
                    "Create a multiple-choice test through the experimental sectioned plain-text route.",
                    "Create a multiple-choice test from the selected source or topic using plain-text sections.",
                    "Question focus / tested concepts",
                    "Optional: Enter concepts, facts, misconceptions, or source details to test.",
                    "Number of questions",
                    UsesNumberOfItems: true,
                    MaterialType: "Multiple Choice"),

            "source-profile" or "source-profile-v0"
                => new MicroWizardDisplay(
                    "Source Profile",
                    "Create a structured source profile without inventing missing author, date, or context details.",
                    "Create a source profile with type, author/creator, date/context, topic, audience, perspective, purpose, key information, limitations, and first interpretation.",
                    "Source details / required fields",
                    "Optional: Enter source details, focus fields, or analysis points that should appear.",
                    "Number of profile fields",
                    UsesNumberOfItems: false,
                    MaterialType: "Source Profile"),

            "cause-effect-chain-v0" or "cause-effect-chain"
                => new MicroWizardDisplay(
                    "Cause-Effect Chain",
                    "Create a cause-effect chain for an event, process, text, argument, or development.",
                    "Create a chain that distinguishes causes, triggers, effects, and consequences where appropriate.",
                    "Cause/effect focus",
                    "Optional: Enter events, causes, effects, concepts, or source details that should appear.",
                    "Number of chain links",
                    UsesNumberOfItems: true,
                    MaterialType: "Cause-Effect Chain"),

            "thesis-evidence-explanation" or "thesis-evidence-explanation-v0"
                => new MicroWizardDisplay(
                    "Thesis-Evidence-Explanation",
                    "Create a scaffold that connects a claim/thesis to evidence and explanation.",
                    "Create a thesis, evidence/source detail, explanation, and link-back structure for source-based argumentation.",
                    "Claim / evidence focus",
                    "Optional: Enter the question, thesis focus, source details, or evidence students should use.",
                    "Number of claims",
                    UsesNumberOfItems: true,
                    MaterialType: "Thesis-Evidence-Explanation"),

            "explanation-v0" or "explanation"
                => new MicroWizardDisplay(
                    "Explanation",
                    "Create a clear learner-level explanation without turning it into a quiz.",
                    "Explain a topic, rule, process, event, method, or concept for the selected learner profile.",
                    "Concept / required points",
                    "Optional: Enter key terms, examples, source details, or misconceptions the explanation should address.",
                    "Number of parts",
                    UsesNumberOfItems: false,
                    MaterialType: "Explanation"),

            "notebook-entry" or "notebook-entry-v0"
                => new MicroWizardDisplay(
                    "Notebook Entry",
                    "Create a concise copyable notebook entry.",
                    "Create a short notebook entry with key idea, important points, example, and optional Merksatz.",
                    "Key points / terms",
                    "Optional: Enter definitions, rules, examples, or terms that should appear in the notebook entry.",
                    "Number of key points",
                    UsesNumberOfItems: false,
                    MaterialType: "Notebook entry"),

            "board-plan" or "board-plan-v0"
                => new MicroWizardDisplay(
                    "Board Plan",
                    "Create a spatial board-ready plan.",
                    "Create a board plan with heading, key terms, arrows/columns, example, and takeaway.",
                    "Board focus / required elements",
                    "Optional: Enter key terms, lesson question, visual structure, examples, or takeaways to include.",
                    "Number of board elements",
                    UsesNumberOfItems: false,
                    MaterialType: "Board plan"),

            "timeline" or "timeline-v0"
                => new MicroWizardDisplay(
                    "Timeline",
                    "Create a chronological timeline activity or ready learning timeline.",
                    "Create a timeline from events in a source or topic.",
                    "Event focus",
                    "Optional: Enter events, dates, phases, people, or source details that should appear.",
                    "Number of events",
                    UsesNumberOfItems: true,
                    MaterialType: "Timeline"),

            "comparison-table" or "comparison-table-v0"
                => new MicroWizardDisplay(
                    "Comparison Table",
                    "Create a comparison table or comparison task with clear criteria.",
                    "Create a comparison of two or more concepts, characters, sources, systems, events, or positions.",
                    "Compared items / criteria",
                    "Optional: Enter the compared items, criteria, source details, or expected comparison focus.",
                    "Number of criteria/rows",
                    UsesNumberOfItems: true,
                    MaterialType: "Comparison table"),

            "graduated-hints" or "graduated-hints-v0"
                => new MicroWizardDisplay(
                    "Graduated Hints",
                    "Create hints that increase step by step in support without revealing the full answer too early.",
                    "Create three hint levels for a task, question, problem, text, or material.",
                    "Task / support focus",
                    "Optional: Enter the task, question, source details, or support need the hints should address.",
                    "Number of hints",
                    UsesNumberOfItems: true,
                    MaterialType: "Graduated Hints"),

            "three-level-version-v0" or "three-level-version"
                => new MicroWizardDisplay(
                    "Three-Level Version",
                    "Create support, standard, and challenge versions of the same task or material.",
                    "Create three differentiated versions that keep the same core learning objective.",
                    "Original task / differentiation focus",
                    "Optional: Enter the task, material, source details, support needs, or challenge direction.",
                    "Number of versions",
                    UsesNumberOfItems: false,
                    MaterialType: "Three-Level Version"),

            _ => null
        };
    }

    /// <summary>
    /// Discards the generated output and the link to any saved material, but leaves the wizard's
    /// input fields as they are.
    /// </summary>
    public void ClearDraft(bool discardRecovery = true)
    {
        // NaN marks the points-per-answer input as unset. RestoreSessionDraftIfAvailable uses the
        // same marker when a snapshot has no value.
        PointsPerAnswerInput = double.NaN;
        SetDraftText(string.Empty, isDirty: false);
        SetMaterialParts(Array.Empty<MaterialPart>(), "No material package yet.");
        HasGeneratedDraft = false;
        SavedMaterialId = null;
        _sourceLoadedMaterialId = null;
        IsOpenedAsCopy = false;
        // CanVaryMaterial is announced after the saved-material id and the copy flag change, so
        // bindings re-evaluate it.
        RaisePropertyChanged(nameof(CanVaryMaterial));
        _isEditingSavedMaterialCopy = false;
        SaveStatusText = "";
        StatusText = "Draft cleared.";
        // With discardRecovery set, the snapshot is removed from both the in-memory dictionary and
        // the registry. The key used is BuildSessionDraftId(), not the recovery draft id.
        if (discardRecovery)
        {
            DraftSnapshots.Remove(BuildSessionDraftId());
            // The registry is optional, so the null-conditional call skips it when it is absent.
            _sessionDraftRegistry?.Remove(BuildSessionDraftId());
        }
    }

    /// <summary>
    /// Returns the wizard to a fresh state. It clears the activity link and the draft, then sets
    /// every input to its default. The session id, the return target fields and the task-mode list
    /// are left unchanged.
    /// </summary>
    public void ResetWizardSession(bool discardRecovery = true)
    {
        _activitySocialForm = null;
        _activityLessonPlanItemId = null;
        _activityAttachmentFailed = false;
        // The draft is cleared first, so discardRecovery decides whether stored snapshots survive
        // the reset.
        ClearDraft(discardRecovery);
        Title = string.Empty;
        Topic = string.Empty;
        IdeasText = string.Empty;
        MaterialIdeasText = string.Empty;
        ItemsText = string.Empty;
        MustHaveText = string.Empty;
        MustNotHaveText = string.Empty;
        LearningObjective = string.Empty;
        GenerateWithoutSourceTextConfirmed = false;
        LastStructuredParseStatus = "Structured parse: Not run";
        LastAiDebugSnapshot = null;
        AiDebugSummaryText = string.Empty;
        AiPromptPreviewText = string.Empty;
        LastAiDebugText = string.Empty;
        LastVariationDebugSnapshot = null;
        GapFillGrammarFocus = string.Empty;
        // These are the default counts for a new request: 8 items, plus 4 for the secondary count
        // used as options per question.
        NumberOfItems = 8;
        SecondaryNumberOfItems = 4;
        Length = "Medium";
        Difficulty = "Standard";
        Tone = "Clear and simple";
        DifferentiationLevel = "Standard";
        OutputFormat = "Student page + solution + didactic remarks";
        FocusOutputMode = "Auto";
        ProduceDidacticRemarks = true;
        // The three language overrides return to inheriting the classroom setting.
        YourLanguageOverride = "Inherit from Classroom";
        StudentInstructionLanguageOverride = "Inherit from Classroom";
        TargetLanguageOverride = "Inherit from Classroom";
        SourceType = null;
        LanguageCode = null;
        SummaryText = null;
        ContentText = null;
        _generatedClassroomId = null;
        _generatedSequenceId = null;
        _generatedLessonId = null;
        // This message replaces the "Draft cleared." status that ClearDraft set just before.
        StatusText = "Ready for a new material request.";
        SaveStatusText = string.Empty;
    }

    /// <summary>
    /// Returns true only when a snapshot was found for this session and loaded into the form. When
    /// it returns false, the form is left untouched.
    /// </summary>
    public bool RestoreSessionDraftIfAvailable()
    {
        MaterialDraftSnapshot? snapshot;
        // A recovery draft id passed in through navigation takes precedence over the id derived
        // from the session.
        var key = FirstNonEmpty(_recoveryDraftId, BuildSessionDraftId());
        // The registry is read only when the in-memory dictionary has no entry for the key, and
        // only if a registry exists.
        if (!DraftSnapshots.TryGetValue(key, out snapshot)
            && (_sessionDraftRegistry is null
                || !_sessionDraftRegistry.TryReadRecoveryPayload(key, out snapshot)))
        {
            return false;
        }
        // The snapshot is rejected unless its session id matches exactly. This comparison is
        // case-sensitive, unlike the session change check in ApplyNavigationParameter.
        if (snapshot is null || snapshot.WizardSessionId != WizardSessionId)
        {
            return false;
        }
        // A snapshot read from the registry is cached in memory, so the next restore finds it
        // without going back to the registry.
        DraftSnapshots[key] = snapshot;

        Title = snapshot.Title;
        Topic = snapshot.Topic;
        IdeasText = snapshot.IdeasText;
        // Optional text fields that are missing from a snapshot fall back to an empty string
        // rather than null.
        MaterialIdeasText = snapshot.MaterialIdeasText ?? string.Empty;
        ItemsText = snapshot.ItemsText;
        MustHaveText = snapshot.MustHaveText ?? string.Empty;
        MustNotHaveText = snapshot.MustNotHaveText ?? string.Empty;
        LearningObjective = snapshot.LearningObjective ?? string.Empty;
        NumberOfItems = snapshot.NumberOfItems;
        SecondaryNumberOfItems = snapshot.SecondaryNumberOfItems;
        GapFillGrammarFocus = snapshot.GrammarFocus ?? string.Empty;
        // The task mode is matched by its label, so the options must already be built for this
        // wizard. If no label matches, the current selection is kept.
        SelectedTaskModeOption = TaskModeOptions.FirstOrDefault(mode => mode.Label == snapshot.TaskMode)
            ?? SelectedTaskModeOption;
        Length = snapshot.Length;
        Difficulty = snapshot.Difficulty;
        Tone = snapshot.Tone;
        DifferentiationLevel = snapshot.DifferentiationLevel;
        OutputFormat = snapshot.OutputFormat;
        FocusOutputMode = snapshot.FocusOutputMode;
        ProduceDidacticRemarks = snapshot.ProduceDidacticRemarks;
        YourLanguageOverride = snapshot.YourLanguage;
        StudentInstructionLanguageOverride = snapshot.StudentLanguage;
        TargetLanguageOverride = snapshot.TargetLanguage;
        // A missing points value falls back to NaN, the same unset marker that ClearDraft uses.
        PointsPerAnswerInput = snapshot.PointsPerAnswer ?? double.NaN;

        // The property pattern rejects both a null list and an empty one, so either case goes to
        // the fallback package.
        if (snapshot.Parts is { Count: > 0 })
        {
            SetMaterialParts(
                snapshot.Parts.Select(part => part.ToMaterialPart()),
                "Unsaved material package restored.");
        }
        else
        {
            // With no stored parts, a fallback package is built from the raw draft text alone.
            SetMaterialParts(
                GetMaterialPackageBuilder().BuildFallbackParts(snapshot.GeneratedDraft, string.Empty),
                "Unsaved material draft restored as a fallback package.");
        }

        // The draft is marked dirty because the restored content has never been saved.
        SetDraftText(snapshot.GeneratedDraft, isDirty: true);
        // A draft made only of whitespace does not count as a generated draft.
        HasGeneratedDraft = !string.IsNullOrWhiteSpace(snapshot.GeneratedDraft);
        SaveStatusText = "Unsaved material draft restored.";
        // The status line shows the same restore message as the save status.
        StatusText = SaveStatusText;
        return true;
    }
}
