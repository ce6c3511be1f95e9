/*
 * Builds sample AI material-draft requests and context bundles for the prompt-profile smoke checks
 * of this partial class. Every helper returns a new object on each call, so one check cannot
 * change what another receives. The request builders all set the same five wizard parameters for a
 * Fill-in-the-Gap draft. They differ in subject, languages, item text, item count and learning
 * objective. The context builders pair items whose area, inclusion decision, role hint or preview
 * length differ, so each contrast is fixed in one place.
 */
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai.Prompting;

public static partial class MaterialPromptProfileArchitectureSmokeChecks
{
    /// <summary>
    /// Gives French for the students and German for the teacher. ItemsText lists six
    /// comma-separated entries, which matches RequestedItemCount 6. IncludeDidacticRemarks is true
    /// while ProduceDidacticRemarks is false, so the two remark flags disagree in this request.
    /// </summary>
    private static AiTaskRequest BuildFrenchGapRequest()
    {
        // The Parameters entries are added through the collection initializer to the dictionary
        // the object already holds. The resolved languages repeat Subject and InstructionLanguage
        // here, so the top-level fields and the parameters agree.
        return new AiTaskRequest
        {
            TaskKind = AiTaskKind.MaterialDraft,
            Subject = "French",
            InstructionLanguage = "German",
            UserInstructions = "Create a Fill-in-the-Gap exercise for the teacher-provided target forms.",
            ItemsText = "alpha, beta, gamma, delta, epsilon, zeta",
            RequestedItemCount = 6,
            IncludeSolutions = true,
            IncludeDidacticRemarks = true,
            ProduceDidacticRemarks = false,
            Parameters =
            {
                ["ResolvedStudentTaskLanguage"] = "French",
                ["ResolvedTeacherLanguage"] = "German",
                ["WizardTitle"] = "Fill-in-the-Gap",
                ["WizardId"] = "fill-in-the-gap",
                ["IntendedSkeletonId"] = "fill-in-the-gap-v0"
            }
        };
    }

    /// <summary>
    /// Asks for teacher-provided time expressions but sets no ItemsText, so the request names
    /// target forms without supplying any. Unlike the first French request, it leaves both
    /// didactic-remark flags at their defaults.
    /// </summary>
    private static AiTaskRequest BuildFrenchTimeExpressionGapRequest()
    {
        // The instruction text mixes English with the German word "Uhrzeiten", while the resolved
        // teacher language stays German.
        return new AiTaskRequest
        {
            TaskKind = AiTaskKind.MaterialDraft,
            Subject = "French",
            InstructionLanguage = "German",
            UserInstructions = "Create a Fill-in-the-Gap about teacher-provided time expressions and Uhrzeiten.",
            RequestedItemCount = 6,
            IncludeSolutions = true,
            Parameters =
            {
                ["ResolvedStudentTaskLanguage"] = "French",
                ["ResolvedTeacherLanguage"] = "German",
                ["WizardTitle"] = "Fill-in-the-Gap",
                ["WizardId"] = "fill-in-the-gap",
                ["IntendedSkeletonId"] = "fill-in-the-gap-v0"
            }
        };
    }

    /// <summary>
    /// Uses English for both student and teacher, with no item list. The topic reaches the request
    /// only through LearningObjective, which gives a request that is not about a foreign language.
    /// </summary>
    private static AiTaskRequest BuildHistoryCausesGapRequest()
    {
        return new AiTaskRequest
        {
            TaskKind = AiTaskKind.MaterialDraft,
            Subject = "History",
            InstructionLanguage = "English",
            UserInstructions = "Create a Fill-in-the-Gap exercise for the topic.",
            LearningObjective = "Students understand the causes of World War I.",
            RequestedItemCount = 6,
            IncludeSolutions = true,
            Parameters =
            {
                ["ResolvedStudentTaskLanguage"] = "English",
                ["ResolvedTeacherLanguage"] = "English",
                ["WizardTitle"] = "Fill-in-the-Gap",
                ["WizardId"] = "fill-in-the-gap",
                ["IntendedSkeletonId"] = "fill-in-the-gap-v0"
            }
        };
    }

    /// <summary>
    /// Sets three target forms in ItemsText and RequestedItemCount 3, so the count equals the
    /// entries. The German LearningObjective names broader topics (daily routine, clock times,
    /// present-tense verbs). The instructions give only a short German grammar label, so the
    /// explicit forms and the looser objective sit side by side in one request.
    /// </summary>
    private static AiTaskRequest BuildFrenchTargetPriorityGapRequest()
    {
        return new AiTaskRequest
        {
            TaskKind = AiTaskKind.MaterialDraft,
            Subject = "French",
            InstructionLanguage = "German",
            UserInstructions = "Lückentext zur Grammatik",
            LearningObjective = "Tagesablauf, Uhrzeiten, Verben im Präsens",
            ItemsText = "arrive, écoute, regarde",
            RequestedItemCount = 3,
            IncludeSolutions = true,
            Parameters =
            {
                ["ResolvedStudentTaskLanguage"] = "French",
                ["ResolvedTeacherLanguage"] = "German",
                ["WizardTitle"] = "Fill-in-the-Gap",
                ["WizardId"] = "fill-in-the-gap",
                ["IntendedSkeletonId"] = "fill-in-the-gap-v0"
            }
        };
    }

    /// <summary>
    /// ItemsText holds topic phrases ("passe simple, historical narration, finite verb forms")
    /// rather than concrete answer forms. The objective separates infinitive, stem and finite
    /// forms, and didactic remarks are requested.
    /// </summary>
    private static AiTaskRequest BuildFrenchPasseSimpleGapRequest()
    {
        return new AiTaskRequest
        {
            TaskKind = AiTaskKind.MaterialDraft,
            Subject = "French",
            InstructionLanguage = "German",
            UserInstructions = "Create a Fill-in-the-Gap exercise for passe simple forms in historical sentences.",
            LearningObjective = "Students distinguish infinitive, stem, and finite passe simple forms.",
            ItemsText = "passe simple, historical narration, finite verb forms",
            RequestedItemCount = 6,
            IncludeSolutions = true,
            IncludeDidacticRemarks = true,
            Parameters =
            {
                ["ResolvedStudentTaskLanguage"] = "French",
                ["ResolvedTeacherLanguage"] = "German",
                ["WizardTitle"] = "Fill-in-the-Gap",
                ["WizardId"] = "fill-in-the-gap",
                ["IntendedSkeletonId"] = "fill-in-the-gap-v0"
            }
        };
    }

    /// <summary>
    /// Returns one Source item with FullContent inclusion. Its preview mixes French and German in
    /// the same sentences.
    /// </summary>
    private static ContextBundle BuildBilingualSourceContext()
    {
        return new ContextBundle
        {
            Items =
            [
                new ContextBundleItem
                {
                    // The "Processed" status together with FullContent marks this as the only item
                    // in the file whose whole content is included.
                    DisplayName = "French classroom vocabulary list",
                    Area = "Source",
                    ContentStatus = "Processed",
                    InclusionDecision = ContextInclusionDecision.FullContent,
                    Preview = "Margo se leve um sieben Uhr. apres le repas = nach dem Essen."
                }
            ]
        };
    }

    /// <summary>
    /// Returns a single item that carries only metadata: the decision is MetadataOnly, the status
    /// is "Info only" and Preview is empty. It is the case where a file name and area are known but
    /// no text is available.
    /// </summary>
    private static ContextBundle BuildMetadataOnlySourceContext()
    {
        return new ContextBundle
        {
            Items =
            [
                new ContextBundleItem
                {
                    // The ".pdf" display name is only a label; no file is read here.
                    DisplayName = "History worksheet.pdf",
                    Area = "Lesson",
                    ContentStatus = "Info only",
                    InclusionDecision = ContextInclusionDecision.MetadataOnly,
                    Preview = ""
                }
            ]
        };
    }

    /// <summary>
    /// Returns two Lesson items with ExtractedContent. The first preview is long and ends in a
    /// marker, the second is short. This lets checks see whether long lesson text is passed through
    /// whole or cut.
    /// </summary>
    private static ContextBundle BuildMultiLessonContext()
    {
        return new ContextBundle
        {
            Items =
            [
                new ContextBundleItem
                {
                    // The preview starts with a 56-character sentence, followed by 1600 'x'
                    // characters and the 24-character " FULL_LESSON_CONTEXT_END". That gives 1680
                    // characters. The end marker therefore starts after position 1656 and appears
                    // only if nothing shortens the preview before that point.
                    DisplayName = "Grammar exercise",
                    Area = "Lesson",
                    ContentStatus = "Processed",
                    RoleHint = "Lesson grammar exercise",
                    InclusionDecision = ContextInclusionDecision.ExtractedContent,
                    Preview = "Exercice: conjuguez les verbes en -er dans les phrases. " + new string('x', 1600) + " FULL_LESSON_CONTEXT_END"
                },
                new ContextBundleItem
                {
                    DisplayName = "Lehrbuchtext",
                    Area = "Lesson",
                    ContentStatus = "Processed",
                    RoleHint = "Lesson text",
                    InclusionDecision = ContextInclusionDecision.ExtractedContent,
                    Preview = "Margo parle avec Jean apres le petit-dejeuner."
                }
            ]
        };
    }

    /// <summary>
    /// Returns one item each from the Workspace, Lesson and Sequence areas, all ExtractedContent.
    /// Only the Sequence item carries a Reason, saying a teacher pinned it.
    /// </summary>
    private static ContextBundle BuildWorkspaceLessonSequenceContext()
    {
        return new ContextBundle
        {
            Items =
            [
                new ContextBundleItem
                {
                    // The preview is 39 characters of text plus 1500 'w' characters plus the
                    // 22-character " WORKSPACE_CONTEXT_END", 1561 in all. Only this Workspace item
                    // is padded, while the Lesson and Sequence previews stay short.
                    DisplayName = "Workspace grammar reference",
                    Area = "Workspace",
                    ContentStatus = "ExtractedContent",
                    RoleHint = "Workspace grammar reference",
                    InclusionDecision = ContextInclusionDecision.ExtractedContent,
                    Preview = "Workspace reference for verbes en -er. " + new string('w', 1500) + " WORKSPACE_CONTEXT_END"
                },
                new ContextBundleItem
                {
                    DisplayName = "Lesson sentence bank",
                    Area = "Lesson",
                    ContentStatus = "ExtractedContent",
                    RoleHint = "Lesson text",
                    InclusionDecision = ContextInclusionDecision.ExtractedContent,
                    Preview = "Lesson text: Margo parle avec Jean apres le petit-dejeuner."
                },
                new ContextBundleItem
                {
                    DisplayName = "Sequence grammar explanation",
                    Area = "Sequence",
                    ContentStatus = "ExtractedContent",
                    RoleHint = "Sequence grammar",
                    Reason = "Pinned by teacher for this material.",
                    InclusionDecision = ContextInclusionDecision.ExtractedContent,
                    Preview = "Sequence note: verbes en -er use a regular present-tense pattern."
                }
            ]
        };
    }

    /// <summary>
    /// Pairs an excluded Lesson item with an included one. The first is NotIncluded with the reason
    /// "Paused by user." and the second is a Summary. Both have Processed status, so only the
    /// inclusion decision separates them.
    /// </summary>
    private static ContextBundle BuildPausedLessonContext()
    {
        return new ContextBundle
        {
            Items =
            [
                new ContextBundleItem
                {
                    // The preview wording of this item is unique in the file, so its presence in
                    // any built prompt can be found by a plain text search.
                    DisplayName = "Paused grammar exercise",
                    Area = "Lesson",
                    ContentStatus = "Processed",
                    RoleHint = "Lesson grammar exercise",
                    InclusionDecision = ContextInclusionDecision.NotIncluded,
                    Reason = "Paused by user.",
                    Preview = "This paused item must not appear."
                },
                new ContextBundleItem
                {
                    DisplayName = "Active lesson note",
                    Area = "Lesson",
                    ContentStatus = "Processed",
                    RoleHint = "Lesson note",
                    InclusionDecision = ContextInclusionDecision.Summary,
                    Preview = "Active lesson note about daily routines."
                }
            ]
        };
    }

    /// <summary>
    /// Returns two Classroom items with the same area, status and role hint. The first is a Summary
    /// and the second is NotIncluded with a reason, so the inclusion decision is the only field
    /// that sets them apart apart from their text.
    /// </summary>
    private static ContextBundle BuildClassroomContext()
    {
        return new ContextBundle
        {
            Items =
            [
                new ContextBundleItem
                {
                    // Its preview states a concrete learner need (short present-tense sentences),
                    // which is text a prompt can carry on.
                    DisplayName = "Relevant classroom profile",
                    Area = "Classroom",
                    ContentStatus = "Processed",
                    RoleHint = "Classroom support",
                    InclusionDecision = ContextInclusionDecision.Summary,
                    Preview = "Relevant classroom profile: learners need short present-tense sentences."
                },
                new ContextBundleItem
                {
                    DisplayName = "Unrelated classroom profile",
                    Area = "Classroom",
                    ContentStatus = "Processed",
                    RoleHint = "Classroom support",
                    InclusionDecision = ContextInclusionDecision.NotIncluded,
                    Reason = "Excluded by existing relevance selector.",
                    Preview = "This unrelated profile must not appear."
                }
            ]
        };
    }

    /// <summary>
    /// Returns two Sequence items, both ExtractedContent and both with "Processed"-style status.
    /// One matches the -er verb grammar and one covers an unrelated history topic. Their inclusion
    /// decisions are the same, so they differ only in name, role hint and preview.
    /// </summary>
    private static ContextBundle BuildSequenceContext()
    {
        return new ContextBundle
        {
            Items =
            [
                new ContextBundleItem
                {
                    // The preview is the same as the Sequence item in
                    // BuildWorkspaceLessonSequenceContext but without the pinned Reason.
                    DisplayName = "Sequence grammar explanation",
                    Area = "Sequence",
                    ContentStatus = "ExtractedContent",
                    RoleHint = "Sequence grammar",
                    InclusionDecision = ContextInclusionDecision.ExtractedContent,
                    Preview = "Sequence note: verbes en -er use a regular present-tense pattern."
                },
                new ContextBundleItem
                {
                    DisplayName = "Unrelated sequence overview",
                    Area = "Sequence",
                    ContentStatus = "ExtractedContent",
                    RoleHint = "Sequence history overview",
                    InclusionDecision = ContextInclusionDecision.ExtractedContent,
                    Preview = "Overview of medieval trade routes and city charters."
                }
            ]
        };
    }

    /// <summary>
    /// Returns passe simple material from three areas (Workspace, Sequence, Lesson), all
    /// ExtractedContent. Two items give grammar rules about finite past-tense forms versus
    /// infinitives, and the Lesson item gives example sentences in that tense.
    /// </summary>
    private static ContextBundle BuildPasseSimpleGrammarContext()
    {
        return new ContextBundle
        {
            Items =
            [
                new ContextBundleItem
                {
                    // The preview names "baseForm" as the place for the infinitive, so the grammar
                    // rule and a field name appear in the same context text.
                    DisplayName = "Workspace passe simple reference",
                    Area = "Workspace",
                    ContentStatus = "ExtractedContent",
                    RoleHint = "Workspace grammar reference",
                    InclusionDecision = ContextInclusionDecision.ExtractedContent,
                    Preview = "Grammar reference: passe simple uses finite historical narration forms; the infinitive belongs in baseForm."
                },
                new ContextBundleItem
                {
                    DisplayName = "Sequence passe simple grammar",
                    Area = "Sequence",
                    ContentStatus = "ExtractedContent",
                    RoleHint = "Sequence grammar",
                    InclusionDecision = ContextInclusionDecision.ExtractedContent,
                    Preview = "Sequence grammar: passe simple answers must be finite French past-tense forms, not infinitives or participles."
                },
                new ContextBundleItem
                {
                    DisplayName = "Lesson Napoleon text",
                    Area = "Lesson",
                    ContentStatus = "ExtractedContent",
                    RoleHint = "Lesson text",
                    InclusionDecision = ContextInclusionDecision.ExtractedContent,
                    Preview = "Napoleon remporta plusieurs batailles et gouverna la France."
                }
            ]
        };
    }

    /// <summary>
    /// The default argument true gives the teacher-selected variant, and false gives the
    /// existing-material variant. The flag switches only DisplayName and RoleHint. Area, status,
    /// Summary inclusion and Preview stay the same, so Preview reads "Selected material draft" in
    /// both cases.
    /// </summary>
    private static ContextBundle BuildMaterialContext(bool teacherSelected = true)
    {
        return new ContextBundle
        {
            Items =
            [
                new ContextBundleItem
                {
                    // This conditional and the RoleHint conditional below must be kept in step,
                    // since both read the same flag.
                    DisplayName = teacherSelected ? "Selected material draft" : "Existing material draft",
                    Area = "Material",
                    ContentStatus = "Processed",
                    RoleHint = teacherSelected ? "Selected material" : "Existing material",
                    InclusionDecision = ContextInclusionDecision.Summary,
                    Preview = "Selected material draft for differentiation."
                }
            ]
        };
    }
}
