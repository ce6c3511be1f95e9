/*
 * Drafts student reports for a report project with a local AI provider, one student entry at a
 * time, and stores each draft, warning or failure on that entry. GenerateAsync checks the project
 * setup and picks the entries. For each entry it checks the roster, records an evidence snapshot
 * and runs privacy authorization. It then builds a prompt and calls the provider through the
 * capability broker, allowing at most one extra rewrite or length-expansion call. Last, it
 * resolves student references and validates the result. The project is saved and a progress event
 * is raised as each entry changes state, and Cancel reaches a running call through the shared
 * active token source and workload id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai;
using EldeNorCapability = NorraVio.Application.Ai.EldeNorCapability;
using EldeNorCapabilityRequestContext = NorraVio.Application.Ai.EldeNorCapabilityRequestContext;

namespace NorraVio.WinUI.Services.Reports;

/// <summary>
/// Stateful per instance: the active token source and workload id describe a single run in
/// progress, and each new GenerateAsync call replaces them.
/// </summary>
public sealed class ReportGenerationService : IReportGenerationService
{
    private readonly IReportTypeRegistry _registry;
    private readonly IReportEvidenceService _evidence;
    private readonly IReportPrivacyService _privacy;
    private readonly IReportPromptBuilder _promptBuilder;
    private readonly IReportOutputValidator _validator;
    private readonly ReportProjectRepository _projects;
    private readonly IAiProvider _provider;
    private readonly AiProviderOptionsFactory _optionsFactory;
    private readonly NorraVio.Application.Ai.IEldeNorCapabilityBroker _broker;
    /// <summary>
    /// The three repositories are optional; without students the roster check is skipped, and
    /// without classrooms or subjects the output language is resolved from null settings.
    /// </summary>
    private readonly ClassroomRepository? _classrooms;
    private readonly SubjectRepository? _subjects;
    private readonly StudentProfileRepository? _students;
    private readonly IStudentReferenceRenderer _studentReferenceRenderer;
    private readonly IReportLengthPolicy _lengthPolicy;
    /// <summary>
    /// Linked token source of the run in progress, kept so Cancel can reach it; cleared and
    /// disposed when GenerateAsync returns.
    /// </summary>
    private CancellationTokenSource? _activeCancellation;
    /// <summary>
    /// Broker workload id of the provider call in flight. It is replaced before each rewrite or
    /// expansion call and nulled in the per-entry finally, so Cancel only targets a live workload.
    /// </summary>
    private string? _activeWorkloadId;

    /// <summary>
    /// Raised after each entry state change; the counts it carries cover every entry in the
    /// project, not just the ones in this run.
    /// </summary>
    public event EventHandler<ReportGenerationProgress>? ProgressChanged;

    /// <summary>
    /// The first nine dependencies are required; the reference renderer and length policy fall back
    /// to default implementations when not supplied.
    /// </summary>
    public ReportGenerationService(IReportTypeRegistry registry, IReportEvidenceService evidence, IReportPrivacyService privacy,
        IReportPromptBuilder promptBuilder, IReportOutputValidator validator, ReportProjectRepository projects,
        IAiProvider provider, AiProviderOptionsFactory optionsFactory, NorraVio.Application.Ai.IEldeNorCapabilityBroker broker,
        ClassroomRepository? classrooms = null,
        SubjectRepository? subjects = null,
        StudentProfileRepository? students = null,
        IStudentReferenceRenderer? studentReferenceRenderer = null,
        IReportLengthPolicy? lengthPolicy = null)
    {
        _registry = registry; _evidence = evidence; _privacy = privacy; _promptBuilder = promptBuilder;
        _validator = validator; _projects = projects; _provider = provider; _optionsFactory = optionsFactory;
        _broker = broker; _classrooms = classrooms; _subjects = subjects; _students = students;
        _studentReferenceRenderer = studentReferenceRenderer ?? new StudentReferenceRenderer();
        _lengthPolicy = lengthPolicy ?? new ReportLengthPolicy();
    }

    /// <summary>
    /// Passes only the ids of Failed entries; when none have failed the id set is empty, so
    /// GenerateAsync returns the "select at least one student" message without running.
    /// </summary>
    public Task<ReportGenerationRunResult> RetryFailedAsync(ReportProject project, CancellationToken cancellationToken = default)
        => GenerateAsync(project, project.StudentEntries.Where(entry => entry.GenerationStatus == ReportGenerationStatus.Failed).Select(entry => entry.StudentId), cancellationToken);

    /// <summary>
    /// Explicit ids replace the IsSelected flags for choosing entries.
    /// </summary>
    public Task<ReportGenerationRunResult> RegenerateAsync(ReportProject project, IEnumerable<string> studentIds, CancellationToken cancellationToken = default)
        => GenerateAsync(project, studentIds, cancellationToken);

    /// <summary>
    /// Cancels both the local token and the broker workload; with no run active both steps do
    /// nothing.
    /// </summary>
    public void Cancel()
    {
        _activeCancellation?.Cancel();
        if (!string.IsNullOrWhiteSpace(_activeWorkloadId)) _broker.Cancel(_activeWorkloadId);
    }

    /// <summary>
    /// Returns early with a message and no save when setup is incomplete or nothing is selected;
    /// otherwise every processed entry is saved before the run result is returned.
    /// </summary>
    public async Task<ReportGenerationRunResult> GenerateAsync(ReportProject project, IEnumerable<string>? studentIds = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        var descriptor = _registry.GetRequired(project.ReportType);
        if (!descriptor.IsLaunchable || string.IsNullOrWhiteSpace(project.Title) || string.IsNullOrWhiteSpace(project.ClassroomId))
            return new ReportGenerationRunResult { Project = project, SafeMessage = "Complete the required report setup before generation." };
        // Null means "use IsSelected"; an explicit list is deduplicated with ordinal comparison,
        // and ids with no matching entry are ignored.
        var explicitIds = studentIds?.ToHashSet(StringComparer.Ordinal);
        // Entries are processed in project order, not in the order of the supplied ids.
        var selected = (explicitIds is null ? project.StudentEntries.Where(entry => entry.IsSelected) : project.StudentEntries.Where(entry => explicitIds.Contains(entry.StudentId))).ToList();
        if (selected.Count == 0)
            return new ReportGenerationRunResult { Project = project, SafeMessage = "Select at least one student before generation." };
        // Linking lets either the caller's token or Cancel stop the run.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _activeCancellation = linked;
        // Counts entries finished, including preserved, failed and canceled ones; it rises in the
        // per-entry finally and on the edited-skip path.
        int completed = 0;
        // The run id ties together the trace lines of one run; traces carry ids, sizes and status
        // only, never report text.
        var runId=Guid.NewGuid().ToString("N");
        Trace.TraceInformation($"ReportGeneration runId={runId}; projectId={project.Id}; type={project.ReportType}; selected={selected.Count}; stage=Started; contentLogged=false");
        try
        {
            foreach (var entry in selected)
            {
                // Checked only between entries; an entry already in flight ends through its own
                // cancel checks.
                if (linked.IsCancellationRequested) break;
                // Teacher-edited entries keep Edited status and their text, are counted as
                // completed and are skipped without any provider call.
                if (entry.GenerationStatus == ReportGenerationStatus.Edited && !string.IsNullOrWhiteSpace(entry.TeacherEditedContent))
                {
                    entry.SafeErrorMessage = "Teacher-edited content was preserved and was not regenerated.";
                    _projects.Save(project); Publish(project, ++completed, selected.Count, entry.StudentId, false); continue;
                }
                // Marking Generating, saving and publishing before the slow work lets listeners
                // show the current student; completed is not increased yet.
                entry.GenerationStatus = ReportGenerationStatus.Generating;
                entry.SafeErrorMessage = null;
                entry.ErrorCategory = null;
                _projects.Save(project);
                Publish(project, completed, selected.Count, entry.StudentId, false);
                try
                {
                    // The roster check runs only when a student repository exists. It fails the
                    // entry if the student is gone or now belongs to a different classroom,
                    // compared ordinally.
                    var student = _students?.GetById(entry.StudentId);
                    if (_students is not null && (student is null || !string.Equals(student.ClassroomId, project.ClassroomId, StringComparison.Ordinal)))
                    { entry.GenerationStatus = ReportGenerationStatus.Failed; entry.ErrorCategory="RosterChanged"; entry.SafeErrorMessage="This student no longer belongs to the report classroom. Refresh the roster."; continue; }
                    // The snapshot is added and saved before privacy runs, so it is kept even if
                    // later steps fail. Reference mode defaults to NameOnly when no student is
                    // known, and a pronoun set is stored only in PronounSet mode.
                    var snapshot = _evidence.CreateSnapshot(project, entry);
                    snapshot.ReferenceModeSnapshot=student?.ReferenceMode??NorraVio.Models.StudentReferenceMode.NameOnly; snapshot.PronounSetSnapshot=student?.ReferenceMode==NorraVio.Models.StudentReferenceMode.PronounSet?student.PronounSet:NorraVio.Models.StudentPronounSet.Unspecified; snapshot.StudentNameTokenVersion="1"; snapshot.PromptContractVersion="5"; snapshot.LengthContractVersion="1"; entry.EvidenceSnapshots.Add(snapshot); _projects.Save(project);
                    // A denied authorization fails the entry with the privacy service's message
                    // and skips the provider entirely.
                    var privacy = await _privacy.AuthorizeAsync(project, entry, snapshot, linked.Token);
                    if (!privacy.Allowed)
                    { entry.GenerationStatus = ReportGenerationStatus.Failed; entry.ErrorCategory = "PrivacyBlocked"; entry.SafeErrorMessage = privacy.SafeMessage; continue; }
                    // From here on only privacy-filtered text reaches the prompt; the output
                    // language comes from classroom settings combined with the global
                    // instructions.
                    var context = new ReportGenerationContext { Project = project, Entry = entry, Snapshot = snapshot, SafeEvidenceText = privacy.SafeEvidenceText, SafeGlobalInstructions = privacy.SafeGlobalInstructions, SafeIndividualInstructions = privacy.SafeIndividualInstructions, OutputLanguage = ResolveOutputLanguage(project, privacy.SafeGlobalInstructions) };
                    var prompt = _promptBuilder.Build(descriptor, context);
                    // Logs only the summed length of the three prompt parts.
                    Trace.TraceInformation($"ReportGeneration runId={runId}; projectId={project.Id}; studentId={entry.StudentId}; type={project.ReportType}; stage=PromptCreated; promptChars={prompt.UserPrompt.Length+prompt.SystemPrompt.Length+prompt.DeveloperPrompt.Length}; evidence={snapshot.EvidenceAvailability}; contract=v5; contentLogged=false");
                    var options = _optionsFactory.CreateForTask(AiTaskKind.ReportGeneration);
                    // The broker, not the provider, holds the workload lease for these calls.
                    options.WorkloadLeaseOwnedByCapabilityBroker = true;
                    // A fresh GUID per call keeps workload ids unique even when the same student
                    // is generated again.
                    _activeWorkloadId = $"report-{project.Id}-{entry.StudentId}-{Guid.NewGuid():N}";
                    Trace.TraceInformation("ReportGeneration runId={0}; projectId={1}; studentId={2}; task={3}; stage=ProviderInvocation; provider={4}; contentLogged=false", runId, project.Id, entry.StudentId, options.TaskKind, _provider.ProviderName);
                    // The provider call is passed as a deferred lambda, so the broker decides
                    // whether it runs. LocalOnly is required, and whether the configured endpoint
                    // is local is derived from its base URL.
                    var capabilityResult = await _broker.ExecuteAsync(EldeNorCapability.DraftGeneration, new EldeNorCapabilityRequestContext { WorkloadId = _activeWorkloadId, Purpose = "Student-scoped report generation", LocalOnly = true, ConfiguredProviderIsLocal = IsLocal(options.BaseUrl), ContainsStudentData=true, PrivacyPassCompleted=true, EstimatedInputTokens=prompt.EstimatedInputTokens, ExecuteOperationAsync = async t => await _provider.GenerateAsync(prompt, options, t) }, linked.Token);
                    // A canceled broker call leaves the entry NotGenerated and ends the loop; the
                    // finally below still saves and publishes.
                    if (capabilityResult.Canceled) { entry.GenerationStatus = ReportGenerationStatus.NotGenerated; entry.SafeErrorMessage = "Generation was canceled before this report completed."; break; }
                    // A broker refusal keeps the broker's code as the category, with a fixed
                    // fallback message when the broker gives none.
                    if (!capabilityResult.Success) { entry.GenerationStatus=ReportGenerationStatus.Failed; entry.ErrorCategory=capabilityResult.Code; entry.SafeErrorMessage=string.IsNullOrWhiteSpace(capabilityResult.Message)?"The eldeNor runtime is unavailable. Check AI settings and model installation.":capabilityResult.Message; continue; }
                    // Any payload other than an AiTaskResult is treated as an invalid provider
                    // response.
                    if (capabilityResult.Payload is not AiTaskResult result)
                    { entry.GenerationStatus = ReportGenerationStatus.Failed; entry.ErrorCategory = "InvalidProviderResponse"; entry.SafeErrorMessage = "The eldeNor provider returned an invalid response."; continue; }
                    // A provider-level failure is turned into a category and message by its error
                    // kind.
                    if (!result.Success)
                    {
                        entry.GenerationStatus = ReportGenerationStatus.Failed; entry.ErrorCategory = MapErrorCategory(result.ErrorKind);
                        entry.SafeErrorMessage = MapSafeProviderMessage(result.ErrorKind);
                        Trace.TraceWarning("ReportGeneration runId={0}; projectId={1}; studentId={2}; stage=ProviderResponse; result=Failed; errorKind={3}; contentLogged=false", runId, project.Id, entry.StudentId, result.ErrorKind);
                        continue;
                    }
                    Trace.TraceInformation("ReportGeneration runId={0}; projectId={1}; studentId={2}; stage=ProviderResponse; result=Success; responseChars={3}; durationMs={4}; contentLogged=false",runId,project.Id,entry.StudentId,result.OutputText?.Length??0,result.RequestDurationMs);
                    // A null output becomes an empty string, which the validator then judges.
                    var output = result.OutputText?.Trim() ?? "";
                    // When a style rewrite was attempted, the length expansion below is skipped,
                    // so each entry gets at most one extra model call.
                    bool styleRetried=false;
                    // Verbal assessments that fail the writing contract get one rewrite. The
                    // rewrite replaces the output only if the broker and provider succeed, the
                    // text is non-blank and no longer needs rewriting, it renders with no
                    // unresolved tokens, and the validator calls it usable. Otherwise the first
                    // draft is kept. The stored output stays unrendered because rendering is
                    // repeated below.
                    if(project.ReportType==ReportType.VerbalAssessment && VerbalAssessmentWritingContract.NeedsRewrite(output,context.SafeEvidenceText))
                    { styleRetried=true; var repair=VerbalAssessmentWritingContract.BuildRepairPrompt(prompt,output); _activeWorkloadId=$"report-style-{project.Id}-{entry.StudentId}-{Guid.NewGuid():N}"; var repairResult=await _broker.ExecuteAsync(EldeNorCapability.DraftGeneration,new EldeNorCapabilityRequestContext{WorkloadId=_activeWorkloadId,Purpose="Student-scoped professional report rewrite",LocalOnly=true,ConfiguredProviderIsLocal=IsLocal(options.BaseUrl),ContainsStudentData=true,PrivacyPassCompleted=true,EstimatedInputTokens=repair.EstimatedInputTokens,ExecuteOperationAsync=async t=>await _provider.GenerateAsync(repair,options,t)},linked.Token); if(repairResult.Canceled){entry.GenerationStatus=ReportGenerationStatus.NotGenerated; break;} if(repairResult.Success&&repairResult.Payload is AiTaskResult repaired&&repaired.Success&&!string.IsNullOrWhiteSpace(repaired.OutputText)&&!VerbalAssessmentWritingContract.NeedsRewrite(repaired.OutputText,context.SafeEvidenceText)){ var renderedRetry=_studentReferenceRenderer.Render(repaired.OutputText,student); if(!renderedRetry.HasUnresolvedStableToken&&!renderedRetry.HasUnresolvedLegacyPlaceholder&&_validator.Validate(descriptor,context,renderedRetry.Text).IsUsable) output=repaired.OutputText.Trim();} }
                    // Rendering resolves name tokens against the student, who may be null when no
                    // repository is configured.
                    StudentReferenceRenderResult rendered=_studentReferenceRenderer.Render(output,student);
                    var validation = _validator.Validate(descriptor, context, rendered.Text);
                    var lengthDecision=_lengthPolicy.Measure(rendered.Text,snapshot.LengthConstraintSnapshot);
                    // Length fields are reset so values from an earlier run of this entry do not
                    // remain.
                    entry.InitialMeasuredLength=lengthDecision.Actual; entry.FinalMeasuredLength=lengthDecision.Actual; entry.LengthExpansionAttempted=false; entry.LengthExpansionAccepted=false;
                    bool expansionFailed=false;
                    // Expansion runs only for a usable, fully resolved draft that is below the
                    // length minimum. It is accepted only if the new draft is usable, resolved and
                    // measures strictly longer. For example, with an initial length of 80 and a
                    // minimum of 120, a result of 110 is accepted even though it is still short,
                    // while 70 is rejected and sets expansionFailed.
                    if(!styleRetried&&validation.IsUsable&&!rendered.HasUnresolvedStableToken&&!rendered.HasUnresolvedLegacyPlaceholder&&lengthDecision.RequiresExpansion)
                    { entry.LengthExpansionAttempted=true; var expansionPrompt=_lengthPolicy.BuildExpansionPrompt(prompt,context,output,lengthDecision); _activeWorkloadId=$"report-length-expansion-{project.Id}-{entry.StudentId}-{Guid.NewGuid():N}"; Trace.TraceInformation("ReportGeneration runId={0}; projectId={1}; studentId={2}; stage=LengthExpansion; attempt=1; initialLength={3}; minimum={4}; unit={5}; contentLogged=false",runId,project.Id,entry.StudentId,lengthDecision.Actual,lengthDecision.MinimumAcceptable,lengthDecision.Unit); var expansionResult=await _broker.ExecuteAsync(EldeNorCapability.DraftGeneration,new EldeNorCapabilityRequestContext{WorkloadId=_activeWorkloadId,Purpose="Student-scoped grounded report length expansion",LocalOnly=true,ConfiguredProviderIsLocal=IsLocal(options.BaseUrl),ContainsStudentData=true,PrivacyPassCompleted=true,EstimatedInputTokens=expansionPrompt.EstimatedInputTokens,ExecuteOperationAsync=async t=>await _provider.GenerateAsync(expansionPrompt,options,t)},linked.Token); if(expansionResult.Canceled){entry.GenerationStatus=ReportGenerationStatus.NotGenerated;entry.SafeErrorMessage="Generation was canceled during report expansion.";break;} if(expansionResult.Success&&expansionResult.Payload is AiTaskResult expanded&&expanded.Success){ var expandedText=expanded.OutputText?.Trim()??""; var expandedRendered=_studentReferenceRenderer.Render(expandedText,student); var expandedValidation=_validator.Validate(descriptor,context,expandedRendered.Text); var expandedLength=_lengthPolicy.Measure(expandedRendered.Text,snapshot.LengthConstraintSnapshot); if(expandedValidation.IsUsable&&!expandedRendered.HasUnresolvedStableToken&&!expandedRendered.HasUnresolvedLegacyPlaceholder&&expandedLength.Actual>lengthDecision.Actual){output=expandedText;rendered=expandedRendered;entry.FinalMeasuredLength=expandedLength.Actual;entry.LengthExpansionAccepted=true;} else expansionFailed=true; } else expansionFailed=true; }
                    // Validation and measuring are repeated on the final rendered text, since it
                    // may now be the expansion. A failed expansion and a draft with no resolved
                    // name token both add warnings but do not block the draft.
                    validation=_validator.Validate(descriptor,context,rendered.Text); var finalLength=_lengthPolicy.Measure(rendered.Text,snapshot.LengthConstraintSnapshot); entry.FinalMeasuredLength=finalLength.Actual; var warnings=validation.Warnings.ToList(); if(expansionFailed) warnings.Add(IsGermanLanguage(context.OutputLanguage)?"Der einmalige beleggebundene Erweiterungsversuch konnte den Entwurf nicht sicher verbessern.":"The single grounded expansion attempt could not safely improve the draft."); if(!rendered.StableTokenResolved&&!rendered.LegacyPlaceholderResolved) warnings.Add(IsGermanLanguage(context.OutputLanguage)?"Der Entwurf enthielt keinen auflösbaren Schülernamens-Token.":"The draft did not contain a resolvable student-name token.");
                    // Unresolved references are checked first, so they fail the entry even when
                    // the text would otherwise validate.
                    if(rendered.HasUnresolvedStableToken||rendered.HasUnresolvedLegacyPlaceholder)
                    { entry.GenerationStatus=ReportGenerationStatus.Failed; entry.ErrorCategory="UnresolvedStudentReference"; entry.SafeErrorMessage=IsGermanLanguage(context.OutputLanguage)?"Die lokale Schülerreferenz konnte nicht sicher aufgelöst werden.":"The local student reference could not be resolved safely."; }
                    else if (!validation.IsUsable)
                    { entry.GenerationStatus = ReportGenerationStatus.Failed; entry.ErrorCategory = "EmptyOutput"; entry.SafeErrorMessage = warnings.FirstOrDefault(); }
                    else
                    {
                        // A fresh draft replaces any earlier one and clears teacher edits for this
                        // entry.
                        entry.GeneratedContent = rendered.Text; entry.TeacherEditedContent = null;
                        // Any warning at all, duplicates included, makes the status Warning
                        // instead of Generated.
                        entry.ValidationWarnings = warnings.Distinct(StringComparer.Ordinal).ToList();
                        entry.GenerationStatus = warnings.Count == 0 ? ReportGenerationStatus.Generated : ReportGenerationStatus.Warning;
                        entry.LastGenerationAtUtc = DateTime.UtcNow;
                        Trace.TraceInformation("ReportGeneration projectId={0}; studentId={1}; referenceMode={2}; pronounSet={3}; tokenResolved={4}; lengthInitial={5}; lengthFinal={6}; expansionAttempted={7}; expansionAccepted={8}; contentLogged=false",project.Id,entry.StudentId,snapshot.ReferenceModeSnapshot,snapshot.PronounSetSnapshot,rendered.StableTokenResolved||rendered.LegacyPlaceholderResolved,entry.InitialMeasuredLength,entry.FinalMeasuredLength,entry.LengthExpansionAttempted,entry.LengthExpansionAccepted);
                    }
                }
                catch (OperationCanceledException) when (linked.IsCancellationRequested)
                { entry.GenerationStatus = ReportGenerationStatus.NotGenerated; entry.SafeErrorMessage = "Generation was canceled before this report completed."; break; }
                catch (Exception exception)
                { entry.GenerationStatus = ReportGenerationStatus.Failed; entry.ErrorCategory = exception.GetType().Name; entry.SafeErrorMessage = "The eldeNor request could not complete for this student."; Trace.TraceWarning("ReportGeneration studentId={0}; status=Failed; error={1}; contentLogged=false", entry.StudentId, exception.GetType().Name); }
                finally { _activeWorkloadId=null; _projects.Save(project); Publish(project, ++completed, selected.Count, entry.StudentId, linked.IsCancellationRequested); }
            }
            // Success is false only on cancellation; failed entries still count as a completed
            // run, with details on each entry.
            return new ReportGenerationRunResult
            {
                Success = !linked.IsCancellationRequested,
                IsCanceled = linked.IsCancellationRequested,
                SafeMessage = linked.IsCancellationRequested ? "Generation was canceled. Completed drafts were saved." : "Generation completed.",
                Project = project
            };
        }
        finally { _activeCancellation = null; linked.Dispose(); }
    }

    /// <summary>
    /// The classroom is null without a classroom repository, and the subject is null when the
    /// classroom or subject repository is missing; the requested language is then adjusted by the
    /// global instructions.
    /// </summary>
    private string ResolveOutputLanguage(ReportProject project, string safeGlobalInstructions)
    {
        var classroom=_classrooms?.GetById(project.ClassroomId); var subject=classroom is null||_subjects is null?null:_subjects.GetById(classroom.SubjectId); var requested=NorraVio.WinUI.Services.Ai.ClassroomLanguageSettingsResolver.ResolveClassroom(classroom,subject?.DisplayName).YourLanguage; return ReportOutputLanguageResolver.Resolve(requested,safeGlobalInstructions);
    }
    /// <summary>
    /// Matches "German" or "Deutsch" in any case, or any value starting with "de", such as "de-DE";
    /// everything else gets the English messages.
    /// </summary>
    private static bool IsGermanLanguage(string language) => !string.IsNullOrWhiteSpace(language) && (language.Equals("German",StringComparison.OrdinalIgnoreCase)||language.Equals("Deutsch",StringComparison.OrdinalIgnoreCase)||language.StartsWith("de",StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Several error kinds collapse to one category; for example ProviderNotConfigured and
    /// ServerNotReachable both become RuntimeUnavailable, and unlisted kinds become
    /// GenerationFailed.
    /// </summary>
    private static string MapErrorCategory(AiErrorKind errorKind) => errorKind switch { AiErrorKind.ProviderNotConfigured => "RuntimeUnavailable", AiErrorKind.ServerNotReachable => "RuntimeUnavailable", AiErrorKind.ModelNotAvailable => "ModelUnavailable", AiErrorKind.Timeout => "GenerationTimeout", AiErrorKind.Canceled => "Cancelled", AiErrorKind.SafetyBlocked => "SafetyBlocked", AiErrorKind.InvalidResponse => "InvalidProviderResponse", _ => "GenerationFailed" };
    /// <summary>
    /// Uses the same error kinds as MapErrorCategory, so a category and its message always come
    /// from the same kind.
    /// </summary>
    private static string MapSafeProviderMessage(AiErrorKind errorKind) => errorKind switch { AiErrorKind.ProviderNotConfigured => "AI runtime is not configured. Open AI settings to complete configuration.", AiErrorKind.ServerNotReachable => "The configured eldeNor runtime is unavailable. Check that the local model runtime can start.", AiErrorKind.ModelNotAvailable => "No compatible eldeNor model is available. Check AI settings and model installation.", AiErrorKind.Timeout => "The eldeNor request timed out. The configured model may still be starting.", AiErrorKind.Canceled => "Generation was canceled.", AiErrorKind.SafetyBlocked => "The eldeNor request was blocked by the configured safety policy.", AiErrorKind.InvalidResponse => "The eldeNor model returned an unusable response.", _ => "The eldeNor request could not complete for this student." };

    /// <summary>
    /// Edited entries count as done together with Generated ones, and the totals cover the whole
    /// project.
    /// </summary>
    private void Publish(ReportProject project, int completed, int total, string studentId, bool canceled) =>
        ProgressChanged?.Invoke(this, new ReportGenerationProgress(completed, total, studentId,
            project.StudentEntries.Count(entry => entry.GenerationStatus is ReportGenerationStatus.Generated or ReportGenerationStatus.Edited),
            project.StudentEntries.Count(entry => entry.GenerationStatus == ReportGenerationStatus.Warning),
            project.StudentEntries.Count(entry => entry.GenerationStatus == ReportGenerationStatus.Failed), canceled));

    private static bool IsLocal(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) || uri.Host.Equals("[::1]", StringComparison.OrdinalIgnoreCase));
}
