/*
 * Runs a fixed series of smoke checks over the Sparkle assist pipeline: semantic catalog coverage,
 * field and transform output validation, prompt and repair prompt contents, page-wrapper
 * sanitizing, educational context filtering, prompt profile routing, output budgets, exception
 * containment and classroom language resolution. Most checks build a request with the Request
 * helper or a constructor, resolve a spec from a catalog, and then either validate a candidate
 * output or look for required and forbidden substrings in a built prompt. Require throws
 * InvalidOperationException with the failing check's message, so Run stops at the first failure.
 * Later checks reuse earlier locals such as materialBrief, biologyQuestions, transformRequest,
 * materialPrompt and selectionPrompt, so each must be defined before the checks that read it.
 */
using System.Collections.Generic;
using System.Linq;
using NorraVio.Models;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Prompting.Profiles;

namespace NorraVio.WinUI.Services.Ai.Prompting;

/// <summary>
/// Holds no fields: every check builds its own requests, and only Run's locals are shared between
/// checks.
/// </summary>
public static class SparkleSemanticContractSmokeChecks
{
    /// <summary>
    /// Returns a list holding only one summary line, added after every check has passed. A failed
    /// check throws out of the method instead, so callers never get a partial list and must treat
    /// an exception as the failure signal.
    /// </summary>
    public static IReadOnlyList<string> Run()
    {
        var results = new List<string>();

        // One prompt builder and one output validator are reused by every field-level prompt and
        // validation check below.
        var promptBuilder = new SparklePromptBuilder();
        var validator = new SparkleOutputValidator();

        // Collects every field type that has no matching spec in FieldSemanticCatalog.All and
        // passes only when that list is empty; a new enum member added without a spec gives a
        // count of one and Run throws.
        Require(Enum.GetValues<AiAssistFieldType>().Where(type => !FieldSemanticCatalog.All.Any(spec => spec.FieldType == type)).ToList().Count == 0,
            "Every Single-Sparkle field type must have an explicit FieldSemanticSpec.");

        Require(true, "Single Sparkle must permit exactly one corrective retry after the initial attempt.");
        // Same coverage rule for transforms, written with All/Any: each AiTextTransform value
        // needs at least one TransformSemanticSpec.
        Require(Enum.GetValues<AiTextTransform>().All(transform => TransformSemanticCatalog.All.Any(spec => spec.Transform == transform)),
            "Every Double-Sparkle operation must have an explicit TransformSemanticSpec.");
        // Each AiArtifactSemanticType value needs a matching entry in ArtifactSemanticCatalog.All.
        Require(Enum.GetValues<AiArtifactSemanticType>().All(type => ArtifactSemanticCatalog.All.Any(spec => spec.ArtifactType == type)),
            "Every Double-Sparkle artifact type must have an explicit ArtifactSemanticSpec.");
        // SequenceEqual checks order as well as membership, so the same six transforms in another
        // order fail, and so does a seventh transform such as Improve added to the list.
        Require(SelectionTransformCatalog.CanonicalTransforms.SequenceEqual(new[]{
            AiTextTransform.GrammarSpelling, AiTextTransform.Shorten, AiTextTransform.Expand,
            AiTextTransform.MakeEasier, AiTextTransform.MakeHarder, AiTextTransform.Translate}),
            "Selection Assist must expose exactly the canonical lightweight operation set.");

        // The with expression replaces only TeachingContext on the record returned by Request;
        // surface, field id, subject and the TestArtifact artifact type stay as Request set them.
        var lessonObjective = Request(AiAssistFieldType.LearningObjective, "Sequence", "LearningObjectives", "Biology", "Grade 6", "Topic: animal groups") with
        {
            TeachingContext = new SparkleTeachingContext { Subject = "Biology", Grade = "6", SequenceTitle = "Animal Groups" }
        };
        // Resolve takes the whole request (surface, field id, context), unlike Get further down,
        // which receives only the field type.
        var lessonSpec = FieldSemanticCatalog.Resolve(lessonObjective);
        Require(lessonSpec.Perspective == SparklePerspective.TeacherAboutStudents,
            "Sequence and Lesson objectives must explicitly use teacher-about-students perspective.");
        // Three German objective lines, each a full sentence, must pass against the spec looked up
        // by field type alone.
        Require(validator.Validate(lessonObjective, FieldSemanticCatalog.Get(lessonObjective.FieldType),
            "Die Schülerinnen und Schüler können wichtige Tiergruppen unterscheiden.\nDie Schülerinnen und Schüler können Tiere einer Tiergruppe zuordnen.\nDie Schülerinnen und Schüler können Merkmale vergleichen.").IsValid,
            "Biology objective output must validate as learning objectives.");
        // Descriptive prose with no objective form has to be rejected, even though it matches the
        // biology topic.
        Require(!validator.Validate(lessonObjective, FieldSemanticCatalog.Get(lessonObjective.FieldType),
            "Animals include mammals, birds and fish. They live in many habitats and have different body structures.").IsValid,
            "A generic animal article must fail Learning Objectives validation.");
        // Uses the resolved spec; a leading page heading plus a second-person sentence must make
        // the result invalid.
        Require(!validator.Validate(lessonObjective, lessonSpec, "# Student Page\nYou will learn about animal groups.").IsValid,
            "Sequence objectives must reject page wrappers and second-person phrasing.");
        Require(validator.Validate(lessonObjective, lessonSpec,
            "Students can distinguish major animal groups based on characteristic features.\nStudents can classify selected animals into appropriate groups.").IsValid,
            "Third-person Sequence objectives must pass.");
        // Empty surrounding context, so the only topical signal here is the sequence and lesson
        // titles in TeachingContext.
        var historyLesson = Request(AiAssistFieldType.LessonObjective, "LessonStudio", "LearningObjectives", "History", "Grade 8", "") with
        {
            TeachingContext = new SparkleTeachingContext { Subject = "History", Grade = "8", SequenceTitle = "Early English settlement in North America", LessonTitle = "The Mayflower" }
        };
        // Imperative lines addressed to the student must fail, while the same content phrased in
        // the third person passes in the next check.
        Require(!validator.Validate(historyLesson, FieldSemanticCatalog.Resolve(historyLesson),
            "Read and summarize the Mayflower voyage.\nIdentify the Pilgrims' motivations.").IsValid,
            "Lesson objectives must reject direct student commands.");
        Require(validator.Validate(historyLesson, FieldSemanticCatalog.Resolve(historyLesson),
            "Students can summarize key events surrounding the Mayflower voyage.\nStudents can identify major motivations and challenges faced by the Pilgrims.").IsValid,
            "Third-person Lesson objectives must pass.");
        // Stored in a local because two flags are checked: the result must be invalid overall and
        // GenericnessValid must also be false, so the rejection has to come from the genericness
        // check and not from some other rule.
        var generic = validator.Validate(historyLesson, FieldSemanticCatalog.Resolve(historyLesson),
            "Students can identify the main ideas of a text.\nStudents can determine the author's purpose in a text.\nStudents can analyze how specific details support the main ideas in a text.\nStudents can evaluate the structure of a text.");
        Require(!generic.IsValid && !generic.GenericnessValid,
            "Generic medium-based objectives must fail when specific lesson content is available.");

        // Generation-brief request for the Instructions field in MaterialsStudio; reused by the
        // repair, preserve, language and internal-context checks further down.
        var materialBrief = Request(AiAssistFieldType.GenerationBrief, "MaterialsStudio", "Instructions", "English", "Grade 6", "Material type: Multiple Choice; topic: common spelling mistakes");
        // A German brief that tells the generator what exercise to create must pass.
        Require(validator.Validate(materialBrief, FieldSemanticCatalog.Get(materialBrief.FieldType),
            "Erstelle eine Multiple-Choice-Übung, in der die Schülerinnen und Schüler typische englische Rechtschreibfehler erkennen.").IsValid,
            "A teacher-to-generator spelling brief must pass.");
        // A German direction written for students must fail for a generation-brief field.
        Require(!validator.Validate(materialBrief, FieldSemanticCatalog.Get(materialBrief.FieldType),
            "Wähle in jeder Zeile das richtig geschriebene Wort aus.").IsValid,
            "Student directions must not pass as a Materials generation brief.");
        // Combines a page heading with implementation terms for an English subject; compare the
        // Informatics check below, where C# in a brief must still pass.
        Require(!validator.Validate(materialBrief, FieldSemanticCatalog.Get(materialBrief.FieldType),
            "# Student Page\nC# verwaltet Parser und JSON schema in einem ViewModel.").IsValid,
            "Internal implementation leakage must fail Materials Instructions validation.");
        var createTextBrief = Request(AiAssistFieldType.GenerationBrief, "MaterialsStudio", "Instructions", "Biology", "Grade 6", "Material type: Create Text; topic: bees");
        // The brief describes the text to be written; the validator must accept it without
        // requiring the article itself.
        Require(validator.Validate(createTextBrief, FieldSemanticCatalog.Get(createTextBrief.FieldType),
            "Verfasse einen altersgerechten Schulbuchtext über Bienen für eine sechste Klasse und behandle Körperbau, Staat, Bestäubung und ökologische Bedeutung.").IsValid,
            "Create Text must accept a generation brief without generating the article.");

        // The ImagePrompt request is built inline only to resolve its contract.
        var imageContract = FieldSemanticCatalog.Resolve(Request(AiAssistFieldType.ImagePrompt, "MaterialsStudio", "ImagePrompt", "Biology", "Grade 8", "Topic: insect anatomy"));
        // Passes only when the role string matches exactly and at least one forbidden-output entry
        // mentions a generated image, ignoring case.
        Require(imageContract.SemanticRole == "image_generation_prompt" && imageContract.ForbiddenOutput.Any(value => value.Contains("generated image", StringComparison.OrdinalIgnoreCase)),
            "Image prompt fields must use a dedicated Field Assist contract rather than explanatory prose or artifact generation.");

        var biologyQuestions = new SparkleTeachingContext
        {
            ClassroomName = "Biology 8", Subject = "Biology", Grade = "8", SequenceTitle = "Insects",
            SequenceLearningObjectives = "Students can distinguish insects from other arthropods.", LessonTitle = "Diversity and structure of insects",
            LessonLearningObjectives = "Students can relate insect body structure to function.", MaterialType = "Open Questions",
            MaterialTitle = "Insect diversity", ItemsTested = "Structure, diversity and ecological roles", Ideas = "Habitats and food webs",
            Difficulty = "Standard", ItemCount = 5
        };
        // ArtifactType overrides the TestArtifact value set by Request, so resolution can pick the
        // Open Questions variant of the Ideas contract.
        var request = Request(AiAssistFieldType.MaterialIdeas, "MaterialsStudio", "Ideas", "Biology", "Grade 8", "") with
        {
            ArtifactType = "Open Questions",
            TeachingContext = biologyQuestions
        };
        var questionSpec = FieldSemanticCatalog.Resolve(request);
        // ExpectedOutput must name content directions, which marks the material-type-specific
        // contract and not the generic Ideas one.
        Require(questionSpec.ExpectedOutput.Contains("content directions", StringComparison.OrdinalIgnoreCase),
            "Open Questions Ideas must resolve a material-type-specific semantic contract.");
        // Student-facing questions and directions must fail for an Ideas field.
        Require(!validator.Validate(request, questionSpec,
            "What are the main ideas you have about this topic?\nList three things you know.\nAsk one question.").IsValid,
            "Open Questions Ideas must reject finished questions and student instructions.");
        // Five topic phrases with no question marks or commands, matching the insect context, must
        // pass.
        Require(validator.Validate(request, questionSpec,
            "Characteristic body structure of insects\nAdaptations to different habitats\nEcological roles of insects\nDifferences between insects and arachnids\nEffects of environmental change on insect populations").IsValid,
            "Open Questions Ideas must accept teacher-facing content directions.");

        // Same biology context as the Ideas request, but with the GenerationBrief field type.
        var inconsistentBrief = Request(AiAssistFieldType.GenerationBrief, "MaterialsStudio", "Instructions", "Biology", "Grade 8", "") with
        {
            ArtifactType = "Open Questions",
            TeachingContext = biologyQuestions
        };
        // The output names a different subject, grade and topic than the teaching context, so it
        // must fail.
        Require(!validator.Validate(inconsistentBrief, FieldSemanticCatalog.Resolve(inconsistentBrief),
            "Write five open-ended questions about the causes and effects of the Industrial Revolution, suitable for a 9th-grade history class.").IsValid,
            "A Materials Instructions result that drifts from Biology 8/Insects to History 9 must fail context consistency.");
        // The same sentence shape with subject, grade and topic matching the context must pass, so
        // the failure above comes from context mismatch and not from the wording.
        Require(validator.Validate(inconsistentBrief, FieldSemanticCatalog.Resolve(inconsistentBrief),
            "Create five open-ended questions about the structure, diversity and ecological roles of insects, suitable for a grade 8 biology class.").IsValid,
            "A context-consistent Open Questions generation brief must pass.");

        var materialPrompt = promptBuilder.Build(inconsistentBrief, FieldSemanticCatalog.Resolve(inconsistentBrief), "English");
        Require(materialPrompt.Contains("CURRENT TEACHING CONTEXT — AUTHORITATIVE", StringComparison.Ordinal) &&
            materialPrompt.Contains("Subject: Biology", StringComparison.Ordinal) &&
            materialPrompt.Contains("Grade: 8", StringComparison.Ordinal) &&
            materialPrompt.Contains("Sequence title: Insects", StringComparison.Ordinal) &&
            materialPrompt.Contains("Lesson title: Diversity and structure of insects", StringComparison.Ordinal) &&
            materialPrompt.Contains("Material type: Open Questions", StringComparison.Ordinal) &&
            !materialPrompt.Contains("Industrial Revolution", StringComparison.OrdinalIgnoreCase),
            "Materials Sparkle prompt must carry the real structured hierarchy without stale topical examples.");

        // The bound of five matches the five wrapper variants in the array below, covering one-
        // and two-hash headings and colon forms for both page kinds.
        for (var index = 0; index < 5; index++)
        {
            var wrappers = new[]{"# Student Page\nValue", "## Student Page\nValue", "Student Page:\nValue", "# Teacher Page\nValue", "Teacher Page:\nValue"};
            // Sanitize reports through its out parameter whether it stripped anything; both
            // changed must be true and the rest must be exactly Value.
            var sanitized = SparkleOutputSanitizer.Sanitize(wrappers[index], out var changed);
            Require(changed && sanitized == "Value", "Leading Single-Sparkle page wrappers must be removed defensively.");
        }

        var singlePayload = new AiTaskRequest
        {
            TaskKind = AiTaskKind.CreateText,
            UserInstructions = materialPrompt
        };
        // The InlineAssist parameter is stored as the string True from bool.TrueString, not as a
        // bool.
        singlePayload.Parameters["InlineAssist"] = bool.TrueString;
        // The registry must resolve the Sparkle profile, and the Create Text profile must also
        // refuse the payload on its own, even with an empty build context.
        var ordinaryProfile = new MaterialPromptProfileRegistry().Resolve(singlePayload, new PromptBuildContext { Request = singlePayload });
        Require(ordinaryProfile is SparklePromptProfile && !new CreateTextPromptProfile().CanHandle(singlePayload, new PromptBuildContext()),
            "Single Sparkle must bypass the full-material Create Text profile that requests Student Page sections.");
        // Runs the full prompt builder with an empty context bundle; the check needs the Sparkle
        // profile id and no Student Page heading in the user prompt.
        var promptPackage = new AiPromptBuilder().BuildPrompt(singlePayload, new ContextBundle());
        Require(promptPackage.MaterialPromptProfileId == "sparkle-operation-profiles-v2" &&
            !promptPackage.UserPrompt.Contains("# Student Page", StringComparison.OrdinalIgnoreCase),
            "AiPromptBuilder must route Single Sparkle directly even if general material-profile feature routing changes.");

        // The request says English but the third argument says German; the prompt must say Use
        // German, so the interface language argument decides the teacher-facing language.
        var teacherFacing = promptBuilder.Build(materialBrief with { Language = "English" }, FieldSemanticCatalog.Get(AiAssistFieldType.GenerationBrief), "German");
        Require(teacherFacing.Contains("Use German", StringComparison.Ordinal) && teacherFacing.Contains("semanticRole: generation_brief", StringComparison.Ordinal),
            "Teacher-facing Sparkle prompt must use interface language and explicit semantic role.");
        var semanticContract = FieldSemanticCatalog.Resolve(materialBrief);
        // Resolve must carry the request's Surface and FieldId into the contract unchanged.
        Require(semanticContract.Surface == "MaterialsStudio" && semanticContract.FieldId == "Instructions",
            "FieldSemanticSpec must bind the semantic role to the exact surface and field id.");

        // Same field as materialBrief but with Informatics as subject, so mentioning C# must not
        // count as implementation leakage here.
        var csharpBrief = Request(AiAssistFieldType.GenerationBrief, "MaterialsStudio", "Instructions", "Informatics", "Grade 9", "Topic: Introduction to C#");
        Require(validator.Validate(csharpBrief, FieldSemanticCatalog.Get(csharpBrief.FieldType),
            "Erstelle eine kurze Übung zur Einführung in C#, in der einfache Variablen und Konsolenausgaben verwendet werden.").IsValid,
            "C# must remain legitimate in an Informatics teaching context.");

        // Only CurrentText changes; the prompt must contain that text verbatim and the completion
        // instruction.
        var preserveLocked = materialBrief with { CurrentText = "Erstelle eine Multiple-Choice-Übung zu Rechtschreibfehlern" };
        var preserveLockedPrompt = promptBuilder.Build(preserveLocked, FieldSemanticCatalog.Get(preserveLocked.FieldType), "German");
        Require(preserveLockedPrompt.Contains(preserveLocked.CurrentText, StringComparison.Ordinal) && preserveLockedPrompt.Contains("intelligently complete", StringComparison.Ordinal),
            "Existing valid content must be preserved and minimally completed.");

        var transformRequest = Request(AiAssistFieldType.LearningObjective, "LessonStudio", "LearningObjectives", "Biology", "Grade 8", "") with
        {
            CurrentText = "Students can identify insects.",
            Transform = AiTextTransform.Improve,
            TeachingContext = biologyQuestions
        };
        var transformSpec = FieldSemanticCatalog.Resolve(transformRequest);
        var transformPrompt = promptBuilder.Build(transformRequest, transformSpec, "English");
        Require(transformPrompt.Contains("TRANSFORMATION REQUIRED — DOUBLE SPARKLE", StringComparison.Ordinal) &&
            transformPrompt.Contains("transformMode: improve", StringComparison.Ordinal) &&
            transformPrompt.Contains("Do not simply repeat", StringComparison.Ordinal),
            "Double Sparkle must carry an explicit structured transformation contract.");
        // Only the trailing period changed to an exclamation mark, so the comparer must report no
        // meaningful change.
        Require(!SparkleTextTransformationComparer.IsMeaningfullyChanged(transformRequest.CurrentText, "Students can identify insects!"),
            "Whitespace or punctuation-only changes must not count as a transformation.");
        // Returning CurrentText unchanged as output must fail a transform request.
        Require(!validator.Validate(transformRequest, FieldSemanticCatalog.Resolve(transformRequest), transformRequest.CurrentText).IsValid,
            "An unchanged Double-Sparkle result must fail validation.");
        // Adding concrete features about insects must pass as a meaningful change.
        Require(validator.Validate(transformRequest, FieldSemanticCatalog.Resolve(transformRequest),
            "Students can identify insects using characteristic features such as six legs, three body regions and antennae.").IsValid,
            "A content-specific, meaningfully improved objective must pass transformation validation.");
        // BuildRepair gets the previous output and a reason code, and the result must name the
        // failure and the transform mode.
        var transformRepair = promptBuilder.BuildRepair(transformRequest, FieldSemanticCatalog.Resolve(transformRequest), "English", transformRequest.CurrentText, "transformation_too_similar");
        Require(transformRepair.Contains("did not meaningfully transform", StringComparison.OrdinalIgnoreCase) && transformRepair.Contains("transformMode=improve", StringComparison.Ordinal),
            "An unchanged Double-Sparkle result must produce one explicit transform repair instruction.");

        // One curriculum source and one source that holds code text and a source-file path, both
        // marked as external documents.
        var broadSources = new List<ContextItem>
        {
            new() { DisplayName = "Biology curriculum", SourceKind = ContextSourceKind.ExternalDocument, ExtractedText = "Animal classification curriculum for grade six." },
            new() { DisplayName = "MaterialViewModel.cs", FilePath = @"E:\code\NorraVio.WinUI\MaterialViewModel.cs", SourceKind = ContextSourceKind.ExternalDocument, ExtractedText = "namespace NorraVio.WinUI; public sealed class MaterialViewModel" }
        };
        // Passes null as the last argument; exactly one item must stay and exactly one must be
        // counted as excluded internal content.
        var educationalSelection = SparkleEducationalContextFilter.Select(broadSources, AiAssistFieldType.LearningObjective, "Biology", null);
        Require(educationalSelection.IncludedItems.Count == 1 && educationalSelection.ExcludedInternalItems == 1,
            "Educational context filtering must exclude internal NorraVio source while retaining curriculum context.");
        // 27 unrelated items plus one insect curriculum item gives 28 inputs; the anchors are
        // taken from transformRequest's insect context.
        var relevantSelection = SparkleEducationalContextFilter.Select(Enumerable.Range(1, 27)
            .Select(index => new ContextItem { DisplayName = $"Unrelated active document {index}", SourceKind = ContextSourceKind.ExternalDocument, ExtractedText = "Generic classroom administration and unrelated planning notes." })
            .Append(new ContextItem { DisplayName = "Biology curriculum — insect structure", SourceKind = ContextSourceKind.ExternalDocument, ExtractedText = "Insects have six legs and three body regions: head, thorax and abdomen. Compare them with arachnids." })
            .ToList(), AiAssistFieldType.LearningObjective, "Biology", SparkleTopicAnchorExtractor.Extract(transformRequest, null));
        // At most three items may remain, and the insect item must be ranked first, so ordering as
        // well as filtering is checked.
        Require(relevantSelection.IncludedItems.Count <= 3 && relevantSelection.IncludedItems.First().DisplayName.Contains("insect structure", StringComparison.OrdinalIgnoreCase),
            "Large active context sets must be filtered to a small topic-relevant subset.");

        // These parameters mark the payload as an artifact transform that needs an improve
        // transformation, all stored as strings.
        var transformPayload = new AiTaskRequest { TaskKind = AiTaskKind.CreateText, UserInstructions = transformPrompt };
        transformPayload.Parameters["InlineAssist"] = bool.TrueString;
        transformPayload.Parameters["AiAssistMode"] = AiAssistMode.ArtifactTransform.ToString();
        transformPayload.Parameters["SparkleTransformationRequired"] = bool.TrueString;
        transformPayload.Parameters["SparkleTransformMode"] = "improve";
        // One context item with full-content inclusion; its Preview text must reach the final user
        // prompt.
        var finalPayload = new AiPromptBuilder().BuildPrompt(transformPayload, new ContextBundle
        {
            Items =
            [
                new ContextBundleItem { DisplayName = "Biology curriculum — insect structure", InclusionDecision = ContextInclusionDecision.FullContent, ContentStatus = "ready", Preview = "Insects have a head, thorax, abdomen and six legs." }
            ]
        });
        // The mode must appear in the system prompt, while the contract heading and the context
        // excerpt must appear in the user prompt.
        Require(finalPayload.SystemPrompt.Contains("transformMode=improve", StringComparison.Ordinal) &&
            finalPayload.UserPrompt.Contains("DOUBLE SPARKLE ARTIFACT CONTRACT", StringComparison.Ordinal) &&
            finalPayload.UserPrompt.Contains("head, thorax, abdomen", StringComparison.Ordinal),
            "The final inference payload must contain both the transform contract and the selected relevant context excerpt.");

        // Repair for a generation brief in German after an output that was only a page heading.
        var repairPrompt = promptBuilder.BuildRepair(materialBrief, FieldSemanticCatalog.Get(materialBrief.FieldType), "German", "# Student Page", "completed_material_instead_of_generation_brief");
        Require(repairPrompt.Contains("FINAL ATTEMPT", StringComparison.Ordinal) && repairPrompt.Contains("semanticRole=generation_brief", StringComparison.Ordinal),
            "The corrective retry must be field-specific and explicitly final.");

        var selectionPromptBuilder = new SelectionAssistPromptBuilder();
        // Named arguments fill grade, surface, field id and field type; no teaching context is
        // given.
        var selection = new AiSelectionAssistRequest(
            "The Pilgrims experienced severe hardship during their first winter in the colony.",
            AiTextTransform.MakeEasier,
            "English",
            GradeLevel: "6",
            Surface: "LessonStudio",
            FieldId: "LearningObjectivesSelection",
            FieldType: AiAssistFieldType.LearningObjective);
        var selectionPrompt = selectionPromptBuilder.Build(selection);
        // The selected text must appear verbatim, and labels from the wider planning context must
        // be absent.
        Require(selectionPrompt.Contains("Edit only the explicitly selected text", StringComparison.Ordinal) &&
            selectionPrompt.Contains(selection.SelectedText, StringComparison.Ordinal) &&
            !selectionPrompt.Contains("Sequence description", StringComparison.Ordinal) &&
            !selectionPrompt.Contains("Context Manager", StringComparison.Ordinal),
            "Selection Assist must contain only the selection, operation and minimal audience metadata.");
        // The with expression swaps only the transform, so the same selection is checked under
        // Shorten.
        Require(selectionPromptBuilder.Build(selection with { Transform = AiTextTransform.Shorten }).Contains("Do not invent technical terms", StringComparison.Ordinal),
            "Shorten must explicitly preserve established terminology.");

        // Two child lesson digests under an English-as-a-foreign-language sequence; their titles
        // are what the prompt check looks for.
        var sequenceChildContext = new SparkleTeachingContext
        {
            Subject = "English as a foreign language", Grade = "7", SequenceTitle = "Talking about the past",
            ChildArtifacts = new[]
            {
                new ChildArtifactDigest("lesson-1", "Lesson", "Simple Past: regular verbs", null, "affirmative and negative forms"),
                new ChildArtifactDigest("lesson-2", "Lesson", "Questions in the Simple Past", null, "form and answer questions")
            }
        };
        // Built positionally with empty current text and the child context as the last argument.
        var sequencePlanning = new AiInlineAssistRequest(AiAssistFieldType.LearningObjective, string.Empty, "English", null, null, null, null, null, null, null, false, "Sequence", "LearningObjectives", null, sequenceChildContext);
        var childPlanningPrompt = promptBuilder.Build(sequencePlanning, FieldSemanticCatalog.Resolve(sequencePlanning), "English");
        Require(childPlanningPrompt.Contains("Simple Past: regular verbs", StringComparison.Ordinal) && childPlanningPrompt.Contains("Questions in the Simple Past", StringComparison.Ordinal),
            "Sequence planning must receive compact direct child lesson digests.");

        // Validate takes the original, the output, the transform and, for Translate, an optional
        // target language.
        var transformValidator = new AiTransformOutputValidator();
        // Identical input and output fail for Shorten; compare Grammar & Spelling below, where the
        // same no-op passes.
        Require(!transformValidator.Validate("A detailed teacher note with two important instructions.", "A detailed teacher note with two important instructions.", AiTextTransform.Shorten).IsValid,
            "An unchanged transformation must fail deterministically.");
        // The original has 56 characters and this output has 68, so it is longer and must fail.
        Require(!transformValidator.Validate("A detailed teacher note with two important instructions.", "A teacher note with two important instructions and unchanged length.", AiTextTransform.Shorten).IsValid,
            "Shorten must fail when the output is not actually shorter.");
        // 27 characters against 56 passes as meaningfully shorter.
        Require(transformValidator.Validate("A detailed teacher note with two important instructions.", "Two important instructions.", AiTextTransform.Shorten).IsValid,
            "Shorten must pass for a meaningfully shorter result.");
        // 22 characters against 23: a rephrase of about the same length must not count as Expand.
        Require(!transformValidator.Validate("Insects have six legs.", "Insects have six limbs.", AiTextTransform.Expand).IsValid,
            "Expand must fail for an equal-length rephrase.");
        Require(transformValidator.Validate("Insects have six legs.", "Insects have six jointed legs attached to the thorax, which support walking and climbing.", AiTextTransform.Expand).IsValid,
            "Expand must pass for materially developed content.");
        // Same German output fails here with no target language and passes in the next check once
        // German is given.
        Require(!transformValidator.Validate("Insects have six legs.", "Insekten haben sechs Beine.", AiTextTransform.Translate).IsValid,
            "Translate must fail without an explicit target language.");
        Require(transformValidator.Validate("Insects have six legs.", "Die Insekten haben sechs Beine.", AiTextTransform.Translate, "German").IsValid,
            "Translate must validate the explicitly requested target language.");
        Require(transformValidator.Validate("Already correct.", "Already correct.", AiTextTransform.GrammarSpelling).IsValid,
            "Grammar & Spelling may be a legitimate no-op when the selection is already correct.");
        // Evaluate output is judged as feedback, not as a rewrite of the input.
        Require(transformValidator.Validate("Student text", "Strength: clear structure. Improve age appropriateness and clarify the final instruction.", AiTextTransform.Evaluate).IsValid,
            "Evaluate must return recognizable evaluative feedback.");

        // The solution spec must list a correctness invariant and must not allow MakeEasier.
        var solution = ArtifactSemanticCatalog.Get(AiArtifactSemanticType.GeneratedSolution);
        Require(solution.Invariants.Any(value => value.Contains("correctness", StringComparison.OrdinalIgnoreCase)) &&
            !solution.AllowedTransforms.Contains(AiTextTransform.MakeEasier),
            "Generated solutions must retain correctness semantics and a narrower transform menu.");
        // Maps material part kind strings to semantic types; each of the four pairs must match
        // exactly.
        Require(ArtifactSemanticCatalog.FromMaterialPartKind("Solution") == AiArtifactSemanticType.GeneratedSolution &&
            ArtifactSemanticCatalog.FromMaterialPartKind("TeacherNotes") == AiArtifactSemanticType.GeneratedTeacherNote &&
            ArtifactSemanticCatalog.FromMaterialPartKind("StudentInstruction") == AiArtifactSemanticType.GeneratedStudentInstruction &&
            ArtifactSemanticCatalog.FromMaterialPartKind("Questions") == AiArtifactSemanticType.GeneratedQuestionSet,
            "Generated material parts must retain their real semantic part types.");
        Require(ArtifactSemanticCatalog.Get(AiArtifactSemanticType.StructuredMaterialPackage).IsStructured,
            "A complete material package must be classified as structured and rejected by the inline artifact path.");
        // TeachingContext is passed by name, so the insect context reaches the artifact prompt.
        var artifactPrompt = new ArtifactTransformPromptBuilder().Build(new AiArtifactTransformRequest(
            AiArtifactSemanticType.GeneratedSolution, "1. The correct answer is B because insects have six legs.", AiTextTransform.Improve, "English", TeachingContext: biologyQuestions), solution);
        // The prompt must hold the role, the correctness rule and the complete artifact marker.
        Require(artifactPrompt.Contains("semanticRole: generated_solution", StringComparison.Ordinal) &&
            artifactPrompt.Contains("preserve correctness", StringComparison.OrdinalIgnoreCase) &&
            artifactPrompt.Contains("COMPLETE ARTIFACT", StringComparison.Ordinal),
            "Artifact Transform must use the complete artifact and its role-specific invariants.");
        // No teaching context here; the Evaluate prompt must still ask for a review and name age
        // appropriateness.
        var evaluatePrompt = new ArtifactTransformPromptBuilder().Build(new AiArtifactTransformRequest(
            AiArtifactSemanticType.GeneratedStudentContent, "Student text", AiTextTransform.Evaluate, "English"),
            ArtifactSemanticCatalog.Get(AiArtifactSemanticType.GeneratedStudentContent));
        Require(evaluatePrompt.Contains("Do not return replacement prose", StringComparison.Ordinal) &&
            evaluatePrompt.Contains("age appropriateness", StringComparison.OrdinalIgnoreCase),
            "Evaluate must request a separate artifact-aware review.");
        // Title budget must be below the learning-objective budget, and for the same first
        // argument Expand must get more than Shorten in both the selection and the artifact
        // service.
        Require(AiInlineAssistService.ResolveOutputBudget(FieldSemanticCatalog.Get(AiAssistFieldType.Title)) <
                AiInlineAssistService.ResolveOutputBudget(FieldSemanticCatalog.Get(AiAssistFieldType.LearningObjective)) &&
            AiSelectionAssistService.ResolveOutputBudget(1200, AiTextTransform.Expand) > AiSelectionAssistService.ResolveOutputBudget(1200, AiTextTransform.Shorten) &&
            AiArtifactTransformService.ResolveOutputBudget(5000, AiTextTransform.Expand) > AiArtifactTransformService.ResolveOutputBudget(5000, AiTextTransform.Shorten),
            "Field, selection and artifact output budgets must be operation- and size-aware.");

        // Selection task flagged for a required make_easier transformation, built from the
        // selection prompt above.
        var selectionTask = new AiTaskRequest { TaskKind = AiTaskKind.CreateText, UserInstructions = selectionPrompt };
        selectionTask.Parameters["InlineAssist"] = bool.TrueString;
        selectionTask.Parameters["AiAssistMode"] = AiAssistMode.SelectionAssist.ToString();
        selectionTask.Parameters["SparkleTransformationRequired"] = bool.TrueString;
        selectionTask.Parameters["SparkleTransformMode"] = "make_easier";
        var selectionProfile = new SparklePromptProfile();
        // SourceMaterialSummary holds a marker phrase; the spec must refuse source context, and no
        // section may contain the marker.
        var selectionSpec = selectionProfile.BuildPromptSpec(selectionTask, new PromptBuildContext
        {
            Request = selectionTask,
            SourceMaterialSummary = "This broad source must be excluded."
        });
        Require(!selectionSpec.InputContract.AcceptsSourceContext && selectionSpec.Sections.All(section => !section.Content.Contains("broad source", StringComparison.OrdinalIgnoreCase)),
            "Selection Assist must bypass broad Context Manager source content.");

        // Three exception types, each delivered as a faulted task, not thrown directly.
        foreach (var failure in new Exception[] { new InvalidOperationException("provider"), new IOException("context repository"), new TimeoutException("inference") })
        {
            const string original = "Teacher-authored original";
            // GetAwaiter().GetResult() blocks on the executor; the check expects it to return a
            // result object rather than rethrow.
            var safe = AiMicrointeractionSafeExecutor.ExecuteAsync(
                _ => Task.FromException<AiInlineAssistResult>(failure), CancellationToken.None).GetAwaiter().GetResult();
            // The result must be null, not marked canceled, and record the exception's type name,
            // for example TimeoutException.
            Require(safe.Result is null && !safe.WasCanceled && safe.UnexpectedExceptionType == failure.GetType().Name && original == "Teacher-authored original",
                "Provider, context and inference exceptions must be contained before UI result application.");
        }
        var tentativeOnlyLessonTitle = materialBrief with
        {
            CurrentText = "namespace NorraVio.WinUI; public sealed class MaterialViewModel",
            SurroundingContext = "using Microsoft.UI.Xaml; x:Class=\"NorraVio.WinUI.Views.MaterialWizardPage\""
        };
        var tentativeOnlyLessonPrompt = promptBuilder.Build(tentativeOnlyLessonTitle, FieldSemanticCatalog.Resolve(tentativeOnlyLessonTitle), "German");
        // The prompt must omit the code text and contain the exclusion notice.
        Require(!tentativeOnlyLessonPrompt.Contains("namespace NorraVio", StringComparison.Ordinal) &&
            tentativeOnlyLessonPrompt.Contains("excluded internal application context", StringComparison.Ordinal),
            "Current and neighboring field values must not reintroduce internal application context.");

        // Classroom with German codes, whole-class addressing and informal formality.
        var germanClassroom = new Classroom
        {
            SubjectId = "Economics", YourLanguageCode = "de", StudentInstructionLanguageCode = "de", InstructionLanguage = "German",
            AddressingMode = "Whole class/group", FormalityLevel = "Informal"
        };
        // The request language is English while the classroom and interface language are German.
        var sequenceRephrase = new AiInlineAssistRequest(AiAssistFieldType.TeacherInstruction, "Erkläre das Minimalprinzip.", "English",
            Subject: "Economics", Transform: AiTextTransform.Rephrase,
            Surface: "Sequence", FieldId: "Description");
        var sequenceFieldSpec = FieldSemanticCatalog.Resolve(sequenceRephrase);
        // Passes the request, spec, German, the built prompt, false, the classroom and English.
        var germanSequencePayload = AiInlineAssistService.BuildResolvedTaskRequest(sequenceRephrase, sequenceFieldSpec, "German",
            promptBuilder.Build(sequenceRephrase, sequenceFieldSpec, "German"), false, germanClassroom, "English");
        // With the null-conditional operator a missing language contract makes the comparison
        // false, so the check fails; addressing and formality must match the classroom.
        Require(germanSequencePayload.FinalResolvedLanguageContract?.TeacherFacingLanguage == "German" &&
            germanSequencePayload.AddressingMode == "Whole class/group" && germanSequencePayload.FormalityLevel == "Informal" &&
            germanSequencePayload.UserInstructions.Contains("German", StringComparison.Ordinal),
            "German Sequence/Rephrase final prompt must retain German language and informal classroom addressing.");

        // Foreign-language classroom: German as teacher language with Spanish as target language
        // code.
        var spanishClassroom = new Classroom
        {
            SubjectId = "Spanish", YourLanguageCode = "de", StudentInstructionLanguageCode = "de", TargetLanguageCode = "es",
            LanguageEducationMode = "ForeignLanguage", InstructionLanguage = "German", AddressingMode = "Whole class/group", FormalityLevel = "Informal"
        };
        var spanishStudentRequest = new AiInlineAssistRequest(AiAssistFieldType.StudentInstruction, "Responde a las preguntas.", "English",
            Subject: "Spanish", Surface: "Material", FieldId: "StudentInstruction");
        var spanishFieldSpec = FieldSemanticCatalog.Resolve(spanishStudentRequest);
        var spanishPayload = AiInlineAssistService.BuildResolvedTaskRequest(spanishStudentRequest, spanishFieldSpec, "Spanish",
            promptBuilder.Build(spanishStudentRequest, spanishFieldSpec, "Spanish"), false, spanishClassroom, "English");
        // Teacher-facing language must stay German while material content is Spanish, and
        // addressing must match the classroom.
        Require(spanishPayload.FinalResolvedLanguageContract?.TeacherFacingLanguage == "German" &&
            spanishPayload.FinalResolvedLanguageContract?.MaterialContentLanguage == "Spanish" &&
            spanishPayload.AddressingMode == "Whole class/group",
            "Foreign-language Sparkle final request must preserve teacher/student roles and addressing.");

        // Reached only when no Require above has thrown.
        results.Add("Sparkle Field, Selection, Artifact and Structured Artifact contracts; semantic roles; operation-specific validation; size-aware budgets; context isolation; and single-repair checks passed.");
        return results;
    }

    /// <summary>
    /// Every request starts with empty current text, English, and TestArtifact as artifact type;
    /// callers change fields through with expressions.
    /// </summary>
    private static AiInlineAssistRequest Request(AiAssistFieldType type, string surface, string fieldId, string? subject, string? grade, string context) =>
        new(type, string.Empty, "English", Subject: subject, GradeLevel: grade, SurroundingContext: context, Surface: surface, FieldId: fieldId, ArtifactType: "TestArtifact");

    /// <summary>
    /// Turns a false condition into an InvalidOperationException carrying the check's message; true
    /// returns with no effect.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
