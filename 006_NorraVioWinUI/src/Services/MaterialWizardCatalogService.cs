/*
 * Supplies the material wizard definitions that the application lists and looks up. A fixed
 * in-memory table holds each wizard's id, texts, labels, item-count options, solution and remark
 * flags, and sort position; it can be listed in Position order or searched by exact id. The public
 * catalog service does not read that table. It asks an injected capability registry for wizard
 * definitions, drops disabled ones and sorts the rest by Position. It resolves a single wizard
 * through a parsed route id, returning null when the id does not parse, the registry has no such
 * route, or the wizard is disabled.
 */
using System.Collections.Generic;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

/// <summary>
/// Fixed wizard table. Both methods read the same array; the class never replaces it, and each call
/// to GetWizards re-sorts it rather than caching an order. Nothing here sets IsEnabled, so these
/// entries carry that property's default until a copy sets it.
/// </summary>
internal sealed class MaterialWizardCompatibilityProjectionData
{
    /// <summary>
    /// Display order comes from Position, not from array order, and positions are not unique.
    /// listening-comprehension and multiple-choice both use 5, and creative-task and image-prompt
    /// both use 13. creative-task and image-prompt are declared after visual-arts-interpretation
    /// (14) and theatrical-interpretation (15). Because OrderBy is stable, sorting gives ...
    /// board-note 12, creative-task 13, image-prompt 13, visual-arts-interpretation 14,
    /// theatrical-interpretation 15, with ties kept in array order. IconText also repeats:
    /// create-text and creative-task both show "CT".
    /// </summary>
    private readonly IReadOnlyList<MaterialWizardDefinition> _wizards = new[]
    {
        new MaterialWizardDefinition
        {
            // Ids are the lookup keys. GetWizardById below matches them with ==, which is ordinal
            // and case-sensitive, while the projection matches them case-insensitively against
            // capability route ids. All seventeen ids are distinct. Six entries set
            // UsesNumberOfItems to false: alter-text, create-text, create-solution,
            // differentiation-builder, board-note and image-prompt. They still carry a
            // NumberOfItemsLabel. Only multiple-choice sets the secondary item count and its
            // label. SupportsSolutions is false for seven entries, and SupportsDidacticRemarks is
            // false only for crossword-maker.
            Id = "alter-text",
            Title = "Alter Text",
            Description = "Adapt an existing text for a class, level or teaching goal.",
            Skill = "Reading",
            Stage = "Adaptation",
            Focus = "Reading / Differentiation",
            ExampleText = "Adapt an existing text to fit the active class, learning objective and support level.",
            PrimaryItemLabel = "Adaptation focus",
            PrimaryItemHelpText = "Optional: Enter text features, vocabulary or support needs to prioritize.",
            UsesNumberOfItems = false,
            NumberOfItemsLabel = "Number of sections",
            SupportsSolutions = false,
            SupportsDidacticRemarks = true,
            IconText = "AT",
            Position = 1
        },
        new MaterialWizardDefinition
        {
            Id = "create-text",
            Title = "Create Text",
            Description = "Create a teaching text from ideas and active context.",
            Skill = "Writing",
            Stage = "Exposure",
            Focus = "Reading / Writing",
            ExampleText = "Create a short reading text about the topic using the active context.",
            PrimaryItemLabel = "Required ideas / terms",
            PrimaryItemHelpText = "Optional: Enter terms, examples or facts that should appear in the text.",
            UsesNumberOfItems = false,
            NumberOfItemsLabel = "Number of sections",
            SupportsSolutions = false,
            SupportsDidacticRemarks = true,
            IconText = "CT",
            Position = 2
        },
        new MaterialWizardDefinition
        {
            Id = "questions-to-text",
            Title = "Questions to the Text",
            Description = "Create comprehension and discussion questions for a text.",
            Skill = "Reading",
            Stage = "Exercise",
            Focus = "Comprehension",
            ExampleText = "Create questions that check understanding and prompt discussion.",
            PrimaryItemLabel = "Question focus / text details",
            PrimaryItemHelpText = "Optional: Enter details, themes or evidence students should work with.",
            UsesNumberOfItems = true,
            NumberOfItemsLabel = "Number of questions",
            SupportsSolutions = true,
            SupportsDidacticRemarks = true,
            IconText = "QT",
            Position = 3
        },
        new MaterialWizardDefinition
        {
            Id = "text-comprehension",
            Title = "Text Comprehension",
            Description = "Create comprehension tasks from a source text, textbook passage, document, or excerpt.",
            Skill = "Text & Source Work",
            Stage = "Exercise",
            Focus = "Comprehension & Source Tasks",
            ExampleText = "Create source-based comprehension tasks for any subject using the active text context.",
            PrimaryItemLabel = "Task type / focus",
            PrimaryItemHelpText = "Optional: General comprehension, questions to text, true/false, multiple choice, mixed comprehension, source analysis preparation, or a focus such as evidence, concepts, argument, perspective, inference, or vocabulary in context.",
            UsesNumberOfItems = true,
            NumberOfItemsLabel = "Number of questions/items",
            SupportsSolutions = true,
            SupportsDidacticRemarks = true,
            IconText = "TC",
            Position = 4
        },
        new MaterialWizardDefinition
        {
            Id = "listening-comprehension",
            Title = "Listening Comprehension",
            Description = "Create listening tasks from a transcript, dialogue, or listening-text script.",
            Skill = "Listening",
            Stage = "Exercise",
            Focus = "Comprehension & Source Tasks",
            ExampleText = "Create listening-comprehension tasks from an already available transcript, dialogue, or listening script.",
            PrimaryItemLabel = "Task type / focus",
            PrimaryItemHelpText = "Optional: Mixed listening comprehension, global understanding, detail understanding, true/false, multiple choice, questions to transcript, who says what, speaker matching, sequencing, or note-taking table.",
            UsesNumberOfItems = true,
            NumberOfItemsLabel = "Number of questions/items",
            SupportsSolutions = true,
            SupportsDidacticRemarks = true,
            IconText = "LC",
            Position = 5
        },
        new MaterialWizardDefinition
        {
            Id = "multiple-choice",
            Title = "Multiple-Choice",
            Description = "Create multiple-choice checks from source material or ideas.",
            Skill = "Assessment",
            Stage = "Practice",
            Focus = "Checking understanding",
            ExampleText = "Create 8 multiple-choice questions with plausible distractors.",
            PrimaryItemLabel = "Question topics / tested concepts",
            PrimaryItemHelpText = "Optional: Enter concepts, facts or misconceptions to test.",
            UsesNumberOfItems = true,
            NumberOfItemsLabel = "Number of questions",
            UsesSecondaryNumberOfItems = true,
            SecondaryNumberOfItemsLabel = "Options per question",
            SupportsSolutions = true,
            SupportsDidacticRemarks = true,
            IconText = "MC",
            Position = 5
        },
        new MaterialWizardDefinition
        {
            Id = "fill-in-the-gap",
            Title = "Fill-in-the-Gap",
            Description = "Create a gap text exercise from active sources, required items and teaching context.",
            Skill = "Grammar",
            Stage = "Exercise",
            Focus = "Vocabulary / Grammar",
            ExampleText = "Create 8 gaps for simple past verbs based on the active source text.",
            PrimaryItemLabel = "Items / tested words or forms",
            PrimaryItemHelpText = "Optional: Enter words, phrases or grammar forms that must appear as gaps.",
            UsesNumberOfItems = true,
            NumberOfItemsLabel = "Number of gaps",
            SupportsSolutions = true,
            SupportsDidacticRemarks = true,
            IconText = "FG",
            Position = 6
        },
        new MaterialWizardDefinition
        {
            Id = "matching",
            Title = "Matching",
            Description = "Create matching tasks for terms, definitions, examples or images.",
            Skill = "Vocabulary",
            Stage = "Practice",
            Focus = "Vocabulary / Concepts",
            ExampleText = "Create matching pairs for terms and definitions.",
            PrimaryItemLabel = "Terms / concepts",
            PrimaryItemHelpText = "Optional: Enter terms, definitions or examples to use.",
            UsesNumberOfItems = true,
            NumberOfItemsLabel = "Number of pairs",
            SupportsSolutions = true,
            SupportsDidacticRemarks = true,
            IconText = "MA",
            Position = 7
        },
        new MaterialWizardDefinition
        {
            Id = "crossword-maker",
            Title = "Crossword Maker",
            Description = "Create a vocabulary crossword from topic words and clues.",
            Skill = "Vocabulary",
            Stage = "Practice",
            Focus = "Vocabulary",
            ExampleText = "Create a vocabulary crossword with clear clues.",
            PrimaryItemLabel = "Words / clue ideas",
            PrimaryItemHelpText = "Optional: Enter words or clue hints to include.",
            UsesNumberOfItems = true,
            NumberOfItemsLabel = "Number of words",
            SupportsSolutions = true,
            SupportsDidacticRemarks = false,
            IconText = "CW",
            Position = 8
        },
        new MaterialWizardDefinition
        {
            Id = "create-solution",
            Title = "Create Solution",
            Description = "Create a solution key or model answer for a task.",
            Skill = "Assessment",
            Stage = "Review",
            Focus = "Solutions / Feedback",
            ExampleText = "Create a solution key or model answer for the selected task.",
            PrimaryItemLabel = "Task details / answer criteria",
            PrimaryItemHelpText = "Optional: Enter criteria, expected points or answer elements.",
            UsesNumberOfItems = false,
            NumberOfItemsLabel = "Number of answer parts",
            SupportsSolutions = true,
            SupportsDidacticRemarks = true,
            IconText = "CS",
            Position = 9
        },
        new MaterialWizardDefinition
        {
            Id = "worksheet-builder",
            Title = "Activity Builder",
            Description = "Develop one detailed lesson activity with student tasks and teacher support.",
            Skill = "Activity",
            Stage = "Creation",
            Focus = "Activity / Practice",
            ExampleText = "Develop the selected lesson phase into an activity with instructions, tasks, teacher/student roles and an answer key where useful.",
            PrimaryItemLabel = "Activity requirements",
            PrimaryItemHelpText = "Optional: Enter task requirements, examples or constraints for the selected activity.",
            UsesNumberOfItems = true,
            NumberOfItemsLabel = "Number of tasks",
            SupportsSolutions = true,
            SupportsDidacticRemarks = true,
            IconText = "WB",
            Position = 10
        },
        new MaterialWizardDefinition
        {
            Id = "differentiation-builder",
            Title = "Differentiation Builder",
            Description = "Turn one task into leveled support, standard, advanced, LRS, and DaZ/DaF versions.",
            Skill = "Differentiation",
            Stage = "Adaptation",
            Focus = "Inclusive practice",
            ExampleText = "Adapt the task into support, standard, advanced, LRS-friendly and DaZ/DaF-friendly versions.",
            PrimaryItemLabel = "Original task / differentiation needs",
            PrimaryItemHelpText = "Enter the task to adapt and any learner support needs to account for.",
            UsesNumberOfItems = false,
            NumberOfItemsLabel = "Number of versions",
            SupportsSolutions = true,
            SupportsDidacticRemarks = true,
            IconText = "DB",
            Position = 11
        },
        new MaterialWizardDefinition
        {
            Id = "board-note",
            Title = "Board Note",
            Description = "Create a concise notebook-ready or board-ready summary for students.",
            Skill = "Writing",
            Stage = "Consolidation",
            Focus = "Board note / Summary",
            ExampleText = "Create a student notebook entry with title, key points, keywords and a simple support version.",
            PrimaryItemLabel = "Key points / required terms",
            PrimaryItemHelpText = "Optional: Enter concepts, vocabulary, examples or takeaways that must appear.",
            UsesNumberOfItems = false,
            NumberOfItemsLabel = "Number of key points",
            SupportsSolutions = false,
            SupportsDidacticRemarks = true,
            IconText = "BN",
            Position = 12
        },
        new MaterialWizardDefinition
        {
            Id = "visual-arts-interpretation",
            Title = "Visual Arts Interpretation",
            Description = "Suggest source-grounded painting and visual-arts interpretation ideas for the teacher.",
            Skill = "Visual arts",
            Stage = "Interpretation",
            Focus = "Painting and visual interpretation",
            ExampleText = "Suggest 4 distinct painting or visual-arts interpretation ideas based on the active context.",
            PrimaryItemLabel = "Optional focus / selected idea",
            PrimaryItemHelpText = "Keep this short: a visual focus, constraint, or the idea to develop further. Active context supplies the source details.",
            UsesNumberOfItems = true,
            NumberOfItemsLabel = "Number of ideas",
            SupportsSolutions = false,
            SupportsDidacticRemarks = true,
            IconText = "VA",
            Position = 14
        },
        new MaterialWizardDefinition
        {
            Id = "theatrical-interpretation",
            Title = "Theatrical Interpretation",
            Description = "Suggest source-grounded dramatic and theatrical interpretation ideas for the teacher.",
            Skill = "Drama",
            Stage = "Interpretation",
            Focus = "Theatrical interpretation",
            ExampleText = "Suggest 4 distinct dramatic or theatrical interpretation ideas based on the active context.",
            PrimaryItemLabel = "Optional focus / selected idea",
            PrimaryItemHelpText = "Keep this short: a dramatic focus, constraint, or the idea to develop further. Active context supplies the source details.",
            UsesNumberOfItems = true,
            NumberOfItemsLabel = "Number of ideas",
            SupportsSolutions = false,
            SupportsDidacticRemarks = true,
            IconText = "TI",
            Position = 15
        },
        new MaterialWizardDefinition
        {
            Id = "creative-task",
            Title = "Creative Task",
            Description = "Suggest distinct creative text-based learning tasks; use the short instruction field to refine a selected idea.",
            Skill = "Creative writing",
            Stage = "Application",
            Focus = "Creative text work",
            ExampleText = "Suggest 3 distinct creative tasks. Then paste one idea into the short instruction field to develop it further.",
            PrimaryItemLabel = "Optional focus / selected idea",
            PrimaryItemHelpText = "Keep this short: a focus, constraint, or the idea to develop further. Active context supplies the source details.",
            UsesNumberOfItems = true,
            NumberOfItemsLabel = "Number of ideas",
            SupportsSolutions = false,
            SupportsDidacticRemarks = true,
            IconText = "CT",
            Position = 13
        },
        new MaterialWizardDefinition
        {
            Id = "image-prompt",
            Title = "Image Prompt",
            Description = "Create a visual prompt for worksheet or slide images.",
            Skill = "Visuals",
            Stage = "Creation",
            Focus = "Image prompt",
            ExampleText = "Create a main image prompt, negative prompt and short classroom-use note.",
            PrimaryItemLabel = "Visual requirements / style",
            PrimaryItemHelpText = "Optional: Enter scene details, style, constraints, historical/scientific accuracy notes or things to avoid.",
            UsesNumberOfItems = false,
            NumberOfItemsLabel = "Number of prompt variants",
            SupportsSolutions = false,
            SupportsDidacticRemarks = true,
            IconText = "IP",
            Position = 13
        }
    };

    /// <summary>
    /// Builds a new list on every call, sorted ascending by Position with ties kept in declaration
    /// order. Callers may reorder or trim the returned list without touching the table, but the
    /// definition objects inside it are the table's own instances.
    /// </summary>
    public IReadOnlyList<MaterialWizardDefinition> GetWizards()
        => _wizards
            .OrderBy(wizard => wizard.Position)
            .ToList();

    /// <summary>
    /// Searches the unsorted array for an exact, case-sensitive id match. An unknown or null id
    /// matches nothing and returns null, and because ids are distinct at most one entry can match.
    /// </summary>
    public MaterialWizardDefinition? GetWizardById(string wizardId)
        => _wizards.FirstOrDefault(wizard => wizard.Id == wizardId);
}

/// <summary>
/// Public access to wizard definitions, backed entirely by the injected capability registry.
/// Enabled state and ordering come from the registry's definitions, not from the fixed table above.
/// </summary>
public sealed class MaterialWizardCatalogService
{
    /// <summary>
    /// Registry that answers both the full listing and single-route lookups. Both methods call it
    /// on every request, so changes in the registry show up without any refresh here.
    /// </summary>
    private readonly IMaterialCapabilityRegistry _registry;

    public MaterialWizardCatalogService(IMaterialCapabilityRegistry registry)
    {
        // Stored exactly as passed in; the service keeps no other state.
        _registry = registry;
    }

    /// <summary>
    /// Disabled wizards are removed before sorting, so the result holds only enabled entries in
    /// ascending Position. Equal positions keep the registry's order because OrderBy is stable. A
    /// fresh list is built on each call, and an empty registry projection yields an empty list.
    /// </summary>
    public IReadOnlyList<MaterialWizardDefinition> GetWizards()
        => _registry.GetLegacyWizardProjection()
            .Where(wizard => wizard.IsEnabled)
            .OrderBy(wizard => wizard.Position)
            .ToList();

    public MaterialWizardDefinition? GetWizardById(string wizardId)
    {
        // An id that MaterialRouteId.TryCreate rejects returns null without querying the registry.
        if (!MaterialRouteId.TryCreate(wizardId, out var routeId))
            return null;

        // An unknown route and a resolved but disabled wizard both yield null, so callers cannot
        // tell the two apart. Applying the same IsEnabled rule as GetWizards keeps a single lookup
        // consistent with the listing: an id missing from the list is never returned here either.
        if (!_registry.TryResolveRoute(routeId, out var wizard) || !wizard.IsEnabled)
            return null;

        // The definition is returned as the registry supplied it, not copied.
        return wizard;
    }
}
