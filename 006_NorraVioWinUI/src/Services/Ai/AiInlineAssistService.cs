/*
 * Produces a field-specific AI text suggestion for an inline assist request. It resolves the
 * field's semantic spec and an output language from the stored profile, the optional classroom and
 * the request, then builds a prompt. The prompt runs through the task service with a token cap
 * derived from the field type, and the cleaned output is validated. If validation fails, one
 * repair prompt built from the rejected text and the failure reason is run and validated, and a
 * second failure yields a generic error result. Validation outcomes are written back as string
 * parameters on each task request.
 */
using System;
using System.Collections.Generic;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiInlineAssistService
{
    /// <summary>
    /// RunAsync makes at most two task executions: the first generation and a single repair.
    /// </summary>
    public const int MaximumGenerationAttempts = 2;
    private readonly AiTaskService _tasks;
    private readonly AiProviderOptionsFactory _options;
    private readonly UserProfileRepository _profiles;
    private readonly ClassroomRepository _classrooms;
    private readonly SparklePromptBuilder _promptBuilder;
    private readonly SparkleOutputValidator _validator;
    public AiInlineAssistService(AiTaskService tasks, AiProviderOptionsFactory options, UserProfileRepository profiles, ClassroomRepository classrooms, SparklePromptBuilder promptBuilder, SparkleOutputValidator validator) { _tasks=tasks; _options=options; _profiles=profiles; _classrooms=classrooms; _promptBuilder=promptBuilder; _validator=validator; }
    /// <summary>
    /// Any failed execution is returned as-is without a repair. Only a successful but invalid first
    /// output triggers the repair pass.
    /// </summary>
    public async System.Threading.Tasks.Task<AiInlineAssistResult> RunAsync(AiInlineAssistRequest assist, System.Threading.CancellationToken cancellationToken = default)
    {
        // A transform rewrites existing text, so blank input is rejected before any prompt is
        // built or provider is called.
        if(assist.Transform.HasValue && string.IsNullOrWhiteSpace(assist.CurrentText)) return new AiInlineAssistResult(false,string.Empty,"Enter content before applying an AI transformation.",true,AiAssistMode.FieldAssist);
        // Uses the first stored profile's UI language. With no profile, the null falls through to
        // the current UI culture fallback in ResolveInterfaceLanguage.
        var spec=FieldSemanticCatalog.Resolve(assist); var interfaceLanguage=ResolveInterfaceLanguage(_profiles.GetFirst()?.UiLanguage);
        var classroom=string.IsNullOrWhiteSpace(assist.ClassroomId)?null:_classrooms.GetById(assist.ClassroomId);
        // The throwaway request here only serves to obtain the classroom's language contract. The
        // real task request is resolved against the classroom again in BuildResolvedTaskRequest.
        var contract=AuthoritativeLanguageContractResolver.ResolveAndApply(new AiTaskRequest{Subject=assist.TeachingContext?.Subject ?? assist.Subject},classroom,assist.TeachingContext?.Subject ?? assist.Subject,interfaceLanguage,null,null,null,null);
        // Without a classroom, a student-facing field uses the trimmed request language or falls
        // back to the interface language, and other audiences use the interface language. With a
        // classroom, the contract decides: material content language for students, teacher-facing
        // language otherwise.
        var outputLanguage=classroom is null ? (spec.Audience==SparkleAudience.Student?NormalizeLanguage(assist.Language,interfaceLanguage):interfaceLanguage) : (spec.Audience==SparkleAudience.Student ? contract.MaterialContentLanguage : contract.TeacherFacingLanguage);
        var prompt=_promptBuilder.Build(assist,spec,outputLanguage);
        var request=BuildResolvedTaskRequest(assist,spec,outputLanguage,prompt,repairAttempt:false,classroom,interfaceLanguage);
        WriteRequestDiagnostic(assist,spec,outputLanguage,false);
        (var result,bool outputWrapperDetected)=await ExecuteAsync(request,spec,cancellationToken); if(!result.Success)return result;
        // Topic anchors are read back from the request parameters; GetParameter yields null when
        // the joined list is empty.
        var validation=_validator.Validate(assist,spec,result.Text,GetParameter(request,"SparkleTopicAnchors"));
        WriteValidationDiagnostic(assist,spec,validation,outputWrapperDetected,repairAttempt:false,request);
        if(validation.IsValid)return result;

        // The repair prompt carries the rejected text and the validator's reason, and the same
        // output language is kept.
        var repairPrompt=_promptBuilder.BuildRepair(assist,spec,outputLanguage,result.Text,validation.Reason);
        var repairRequest=BuildResolvedTaskRequest(assist,spec,outputLanguage,repairPrompt,repairAttempt:true,classroom,interfaceLanguage);
        WriteRequestDiagnostic(assist,spec,outputLanguage,true);
        (var repaired,bool repairOutputWrapper)=await ExecuteAsync(repairRequest,spec,cancellationToken); if(!repaired.Success)return repaired;
        var repairValidation=_validator.Validate(assist,spec,repaired.Text,GetParameter(repairRequest,"SparkleTopicAnchors"));
        WriteValidationDiagnostic(assist,spec,repairValidation,repairOutputWrapper,repairAttempt:true,repairRequest);
        // Failure here discards the repaired text entirely rather than returning a partially valid
        // suggestion.
        return repairValidation.IsValid ? repaired : new AiInlineAssistResult(false,string.Empty,"AI Assist could not produce content appropriate to this field.",true,AiAssistMode.FieldAssist);
    }
    /// <summary>
    /// Field types not listed get the general Improve, Rephrase, Shorten and Expand set.
    /// </summary>
    public static IReadOnlyList<AiTextTransform> GetAllowedTransforms(AiAssistFieldType fieldType) => fieldType switch
    {
        AiAssistFieldType.Title => new[] { AiTextTransform.Rephrase, AiTextTransform.Shorten, AiTextTransform.Vary },
        AiAssistFieldType.LearningObjective or AiAssistFieldType.LessonObjective => new[] { AiTextTransform.Rephrase, AiTextTransform.Simplify, AiTextTransform.AdaptToLearningLevel },
        AiAssistFieldType.GenerationBrief or AiAssistFieldType.StudentInstruction or AiAssistFieldType.TeacherInstruction or AiAssistFieldType.TaskInstruction => new[] { AiTextTransform.Improve, AiTextTransform.Simplify, AiTextTransform.Rephrase, AiTextTransform.AdaptToLearningLevel },
        AiAssistFieldType.MaterialIdeas or AiAssistFieldType.Method or AiAssistFieldType.ActivityDescription => new[] { AiTextTransform.Vary, AiTextTransform.Differentiate, AiTextTransform.Simplify, AiTextTransform.AdaptToLearningLevel },
        _ => new[] { AiTextTransform.Improve, AiTextTransform.Rephrase, AiTextTransform.Shorten, AiTextTransform.Expand }
    };

    /// <summary>
    /// Input is trimmed and lower-cased first, so " FR-fr " maps to French. Null or unknown values
    /// like "pt" become German only when the current UI culture is German, otherwise English.
    /// </summary>
    public static string ResolveInterfaceLanguage(string? uiLanguage)
    {
        var normalized=(uiLanguage ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch { "de" or "de-de" or "german" or "deutsch"=>"German","fr" or "fr-fr" or "french" or "francais" or "français"=>"French","es" or "es-es" or "spanish" or "espanol" or "español"=>"Spanish","it" or "it-it" or "italian" or "italiano"=>"Italian","en" or "en-us" or "en-gb" or "english"=>"English",_=>System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("de",StringComparison.OrdinalIgnoreCase)?"German":"English" };
    }
    /// <summary>Field-specific generation budgets. These are output ceilings, not word targets.</summary>
    public static int ResolveOutputBudget(FieldSemanticSpec spec) => spec.FieldType switch
    {
        AiAssistFieldType.Title => 64,
        AiAssistFieldType.LearningObjective or AiAssistFieldType.LessonObjective or AiAssistFieldType.SuccessCriteria or AiAssistFieldType.EvaluationObjective => 128,
        AiAssistFieldType.AssessmentCriterion => 192,
        AiAssistFieldType.Method => 192,
        AiAssistFieldType.MaterialIdeas => 256,
        AiAssistFieldType.GenerationBrief or AiAssistFieldType.ImagePrompt => 384,
        AiAssistFieldType.GenerationPrompt => 384,
        AiAssistFieldType.PlanningNote or AiAssistFieldType.PlanningCell or AiAssistFieldType.TeacherEvaluationComment or AiAssistFieldType.TeacherReportComment => 448,
        _ => Math.Clamp((int)Math.Ceiling(spec.MaxLength/3.5)+64,160,448)
    };
    /// <summary>
    /// The budget from ResolveOutputBudget can only lower the provider's MaxTokens, never raise it.
    /// For an unlisted field with MaxLength 1000 it is ceil(1000/3.5)+64 = 286+64 = 350; with
    /// MaxLength 200 it gives 58+64 = 122, clamped up to 160. A provider success whose cleaned text
    /// is blank still counts as failure. The wrapper flag is returned in both cases.
    /// </summary>
    private async System.Threading.Tasks.Task<(AiInlineAssistResult Result, bool OutputWrapperDetected)> ExecuteAsync(AiTaskRequest request,FieldSemanticSpec spec,System.Threading.CancellationToken cancellationToken)
    { var options=_options.CreateForTask(AiTaskKind.CreateText); int outputBudget=ResolveOutputBudget(spec); options.MaxTokens=Math.Min(options.MaxTokens,outputBudget); request.Parameters["SparkleOutputBudget"]=outputBudget.ToString(System.Globalization.CultureInfo.InvariantCulture); var r=await _tasks.RunAsync(request,options,cancellationToken); string text=Clean(r.OutputText,out var outputWrapperDetected);
        return (r.Success && !string.IsNullOrWhiteSpace(text) ? new(true,text,null,true,AiAssistMode.FieldAssist):new(false,string.Empty,r.ErrorMessage ?? "AI Assist could not produce a suggestion.",true,AiAssistMode.FieldAssist), outputWrapperDetected); }
    /// <summary>
    /// A lesson editor snapshot marks the context source as ArtifactContext. Addressing and
    /// formality come from the classroom and are null without one. With a classroom, the language
    /// override set from outputLanguage is cleared before the classroom contract is applied to the
    /// request.
    /// </summary>
    internal static AiTaskRequest BuildResolvedTaskRequest(AiInlineAssistRequest assist, FieldSemanticSpec spec, string outputLanguage, string prompt, bool repairAttempt, Classroom? classroom, string interfaceLanguage)
    { var request=BuildTaskRequest(assist,spec,outputLanguage,prompt,repairAttempt); if(assist.LessonEditorSnapshot is not null)request.Parameters["GenerationContextSource"]="ArtifactContext"; request.AddressingMode=classroom?.AddressingMode; request.FormalityLevel=classroom?.FormalityLevel; if(classroom is not null){request.YourLanguageCodeOverride=null;AuthoritativeLanguageContractResolver.ResolveAndApply(request,classroom,request.Subject,interfaceLanguage,null,null,null,null);} return request; }

    /// <summary>
    /// Builds a lean CreateText request that forbids external providers and context mutation and
    /// excludes didactic remarks, solutions and teacher notes.
    /// </summary>
    private static AiTaskRequest BuildTaskRequest(AiInlineAssistRequest assist, FieldSemanticSpec spec, string outputLanguage, string prompt, bool repairAttempt)
    {
        // Teaching context values take precedence over the flat subject and grade fields on the
        // assist request.
        var context = assist.TeachingContext;
        // InlineAssistOperation is "Generate" when no transform is set. SparkleTopicAnchors joins
        // the non-blank, trimmed subject, sequence title and lesson title with commas, so subject
        // "Biology ", no sequence title and lesson "Cells" give "Biology,Cells".
        return new AiTaskRequest
        {
            TaskKind = AiTaskKind.CreateText,
            PromptVerbosity = AiPromptVerbosity.Lean,
            ClassroomId = assist.ClassroomId,
            SequenceId = assist.SequenceId,
            LessonId = assist.LessonId,
            LessonEditorSnapshot = assist.LessonEditorSnapshot,
            Subject = context?.Subject ?? assist.Subject,
            GradeLevel = context?.Grade ?? assist.GradeLevel,
            ClassroomName = context?.ClassroomName,
            SequenceTitle = context?.SequenceTitle,
            LessonTitle = context?.LessonTitle,
            InstructionLanguage = outputLanguage,
            YourLanguageCodeOverride = outputLanguage,
            TargetLanguageCodeOverride = assist.TargetLanguage,
            AllowExternalProvider = false,
            ContextStateMutationAllowed = false,
            ProduceDidacticRemarks = false,
            IncludeDidacticRemarks = false,
            IncludeSolutions = false,
            IncludeTeacherNotes = false,
            UserInstructions = prompt,
            Parameters = new Dictionary<string, string>
            {
                ["InlineAssist"] = bool.TrueString,
                ["AiAssistMode"] = assist.Mode.ToString(),
                ["SparkleTransformationRequired"] = assist.Transform.HasValue.ToString(),
                ["SparkleSurface"] = assist.Surface,
                ["SparkleFieldId"] = assist.FieldId,
                ["SparkleAudience"] = spec.Audience.ToString(),
                ["InlineAssistFieldType"] = spec.FieldType.ToString(),
                ["InlineAssistOperation"] = assist.Transform?.ToString() ?? "Generate",
                ["SparkleRepairAttempt"] = repairAttempt.ToString(),
                ["SparkleTopicAnchors"] = string.Join(",", new[] { context?.Subject ?? assist.Subject, context?.SequenceTitle, context?.LessonTitle }
                    .Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!.Trim()))
            }
        };
    }
    private static void WriteRequestDiagnostic(AiInlineAssistRequest assist, FieldSemanticSpec spec, string language, bool repairAttempt) { var context=assist.TeachingContext; if(assist.Transform.HasValue){ _=TransformSemanticCatalog.Get(assist.Transform.Value).Mode; } }
    /// <summary>
    /// Outcomes are stored as "pass" or "fail" strings and the anchor hit count is written in
    /// invariant culture. Existing keys are overwritten, which is why the repair pass uses its own
    /// request object.
    /// </summary>
    private static void WriteValidationDiagnostic(AiInlineAssistRequest assist, FieldSemanticSpec spec, SparkleValidationResult validation, bool outputWrapperDetected, bool repairAttempt, AiTaskRequest request) { request.Parameters.TryGetValue("SparkleEducationalContextChars",out var educationalDiagnostic); request.Parameters["SparkleOutputWrapperDetected"]=outputWrapperDetected.ToString(); request.Parameters["SparklePerspectiveValidation"]=validation.PerspectiveValid?"pass":"fail"; request.Parameters["SparkleContextConsistency"]=validation.ContextConsistencyValid?"pass":"fail"; request.Parameters["SparkleSemanticValidation"]=validation.SemanticValid?"pass":"fail"; request.Parameters["SparkleTransformValidation"]=validation.TransformValid?"pass":"fail"; request.Parameters["SparkleGenericnessValidation"]=validation.GenericnessValid?"pass":"fail"; request.Parameters["SparkleOutputTopicAnchorHits"]=validation.TopicAnchorHits.ToString(System.Globalization.CultureInfo.InvariantCulture); var retrievedNames=GetParameter(request,"SparkleRelevantContextDocuments"); var retrievedChunks=GetParameter(request,"SparkleRetrievedContextExcerpts"); var terms=GetParameter(request,"SparkleTopicAnchors"); }
    /// <summary>
    /// Missing keys and whitespace-only values both come back as null, so callers need only one
    /// check.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request,string key)=>request.Parameters.TryGetValue(key,out var value)&&!string.IsNullOrWhiteSpace(value)?value:null;
    /// <summary>
    /// A blank language falls back; anything else is only trimmed, not mapped like
    /// ResolveInterfaceLanguage does.
    /// </summary>
    private static string NormalizeLanguage(string? language,string fallback)=>string.IsNullOrWhiteSpace(language)?fallback:language.Trim();
    /// <summary>
    /// Whitespace is trimmed before quotes, so spaces inside quotes survive: "\" Hi \"" becomes "
    /// Hi " before the sanitizer runs and reports whether an output wrapper was stripped.
    /// </summary>
    private static string Clean(string? value, out bool outputWrapperDetected) => SparkleOutputSanitizer.Sanitize((value ?? string.Empty).Trim().Trim('"','\'', '“', '”'), out outputWrapperDetected);
}
