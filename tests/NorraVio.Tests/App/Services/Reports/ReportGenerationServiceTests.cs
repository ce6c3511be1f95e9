/*
 * Runs ReportGenerationService over a real test database and student vault, with one student in
 * one classroom and three private classes at its edges. PromptCapturingProvider records prompts
 * and returns a fixed draft, DirectBroker runs the operation at once, and UnconfiguredMachine
 * reports an uninitialized machine configuration. NewProject saves a coaching project with one
 * selected entry whose teacher notes carry the case under test. The generation tests then check
 * what reached the provider and what was stored. The last test saves through a vault wrapper whose
 * first Delete throws, then checks what the repository holds.
 */
using NorraVio.Tests.Support;
using NorraVio.Application.Ai;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.Tests.App.Data;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.Services.Reports;
using Xunit;

namespace NorraVio.Tests.App.Services.Reports;

/// <summary>A report is generated from the student's evidence, with the student's name kept out of the prompt.</summary>
public sealed class ReportGenerationServiceTests : IDisposable
{
    private readonly TeachingDatabase _db = new();
    private readonly StudentDataVault _vault;
    private readonly PromptCapturingProvider _provider = new();
    private readonly ReportProjectRepository _projects;
    private readonly ReportGenerationService _service;
    private readonly string _classroomId;

    public ReportGenerationServiceTests()
    {
        // Both repositories below share this vault and the database connections, so what one saves
        // the other can read.
        _vault = new StudentDataVault(new PassThroughStudentDataProtector(), Path.Combine(Path.GetDirectoryName(_db.DatabasePath)!, "vault.sqlite"));
        var students = new StudentProfileRepository(_db.Connections, _vault);
        _projects = new ReportProjectRepository(_db.Connections, _vault);
        _classroomId = _db.AddClassroom();
        // The student has a two-part display name and a preferred first name; the first test
        // checks that neither name part appears in the prompt.
        students.Insert(new StudentProfile { Id = "s1", ClassroomId = _classroomId, DisplayName = "Mia Keller", PreferredFirstName = "Mia", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
        // The privacy service receives the student repository along with the redaction services
        // and the privacy-pass report store.
        var privacy = new ReportPrivacyService(new PrivacyPassService(new StudentDataRedactionService(), new PrivacyPassReportRepository(_db.Connections)), students, new StudentIdentityRedactor());
        // With DirectBroker the service's operation runs with no readiness or policy check;
        // provider options come from a factory over UnconfiguredMachine.
        _service = new ReportGenerationService(new ReportTypeRegistry(), new ReportEvidenceService(new EvaluationRepository(_db.Connections), new FeedbackBundleService()),
            privacy, new ReportPromptBuilder(), new ReportOutputValidator(), _projects, _provider,
            new AiProviderOptionsFactory(new UnconfiguredMachine(), new AiProcessingPolicyService()), new DirectBroker(), students: students);
    }

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task Generate_SendsTheEvidenceWithoutTheStudentsName_AndStoresTheDraft()
    {
        var project = NewProject("Mia Keller reads fluently and explains her reasoning in group work.");

        var run = await _service.GenerateAsync(project);

        Assert.True(run.Success);
        var prompt = Assert.Single(_provider.Prompts);
        // The three prompt parts are joined so the name checks cover whichever part the service
        // used.
        var sent = prompt.SystemPrompt + prompt.DeveloperPrompt + prompt.UserPrompt;
        Assert.Contains("reads fluently", sent, StringComparison.Ordinal);
        // The notes name the student in full, so both ordinal checks passing means each name part
        // was removed before sending.
        Assert.DoesNotContain("Mia", sent, StringComparison.Ordinal);
        Assert.DoesNotContain("Keller", sent, StringComparison.Ordinal);
        // Reloaded through the repository, so the draft must have been saved, not merely set on
        // the in-memory project.
        var entry = _projects.GetById(project.Id)!.StudentEntries.Single();
        Assert.NotEqual(ReportGenerationStatus.Failed, entry.GenerationStatus);
        Assert.False(string.IsNullOrWhiteSpace(entry.GeneratedContent));
    }

    [Fact]
    public async Task Generate_BlocksEvidenceWithSensitiveSupportData_WithoutCallingTheModel()
    {
        // Notes naming a medication and a diagnosis; the privacy step must stop these before the
        // provider is called.
        var project = NewProject("Mia takes medication for her ADHD.");

        await _service.GenerateAsync(project);

        Assert.Empty(_provider.Prompts);
        // Read from the in-memory project: the entry must be marked Failed with the category
        // PrivacyBlocked.
        var entry = project.StudentEntries.Single();
        Assert.Equal(ReportGenerationStatus.Failed, entry.GenerationStatus);
        Assert.Equal("PrivacyBlocked", entry.ErrorCategory);
    }

    [Fact]
    public void SavedProject_IsKept_WhenItsPreviousVaultEntryCannotBeDeleted()
    {
        var project = NewProject("Mia reads fluently.");
        // A changed title, so the later read shows whether this save reached the database.
        project.Title = "Coaching 7b, second term";

        // Record.Exception absorbs whatever Save throws when the vault's first delete fails; only
        // the stored state is asserted afterwards.
        Record.Exception(() => new ReportProjectRepository(_db.Connections, new FirstDeleteFailingVault(_vault)).Save(project));

        // Read through the repository on the unwrapped vault: the changed title must be stored
        // even though deleting the earlier vault entry failed.
        Assert.Equal("Coaching 7b, second term", _projects.GetById(project.Id)?.Title);
    }

    private ReportProject NewProject(string teacherNotes)
    {
        var project = new ReportProject
        {
            Id = Guid.NewGuid().ToString("N"), Title = "Coaching 7b", ReportType = ReportType.Coaching, ClassroomId = _classroomId,
            ReportDate = DateTime.UtcNow, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow,
            StudentEntries = [new ReportStudentEntry { StudentId = "s1", IsSelected = true, TeacherNotes = teacherNotes }]
        };
        // Saved at once, so the project and its entry exist in the database before a test
        // generates or saves again.
        _projects.Save(project);
        return project;
    }

    private sealed class PromptCapturingProvider : IAiProvider
    {
        public List<PromptPackage> Prompts { get; } = [];
        public string ProviderName => "capture";

        public Task<AiTaskResult> GenerateAsync(PromptPackage promptPackage, AiProviderOptions options, CancellationToken cancellationToken = default)
        {
            Prompts.Add(promptPackage);
            // A fixed two-line draft; the first test expects it to be accepted and stored as the
            // entry's generated content.
            return Task.FromResult(new AiTaskResult { Success = true, OutputText = "- Strengths: reads fluently and explains reasoning.\n- Next step: summarize group results in writing." });
        }

        public Task<IReadOnlyList<string>> GetAvailableModelsAsync(AiProviderOptions options, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<string>>([]);
    }

    private sealed class DirectBroker : IEldeNorCapabilityBroker
    {
        /// <summary>
        /// Awaits the request's operation with the caller's token and returns its result as a
        /// successful Payload; every other member except Cancel throws NotSupportedException.
        /// </summary>
        public async Task<EldeNorCapabilityExecutionResult> ExecuteAsync(EldeNorCapability capability, EldeNorCapabilityRequestContext requestContext, CancellationToken cancellationToken = default) =>
            new() { Success = true, Payload = await requestContext.ExecuteOperationAsync!(cancellationToken) };

        public EldeNorCapabilityAssessment CanRun(EldeNorCapability capability, EldeNorCapabilityRequestContext requestContext) => throw new NotSupportedException();
        public EldeNorCapabilityEstimate Estimate(EldeNorCapability capability, EldeNorCapabilityRequestContext requestContext) => throw new NotSupportedException();
        public Task<EldeNorCapabilityPreparationResult> PrepareAsync(EldeNorCapability capability, EldeNorCapabilityRequestContext requestContext, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public bool Cancel(string workloadId) => false;
        public EldeNorCapabilityStatus GetStatus(EldeNorCapability capability) => throw new NotSupportedException();
    }

    private sealed class FirstDeleteFailingVault(IStudentDataVault inner) : IStudentDataVault
    {
        /// <summary>
        /// Starts false; the first Delete sets it and throws IOException, and every later Delete,
        /// like all other members, goes to the wrapped vault.
        /// </summary>
        private bool _failed;

        public bool Delete(string reference)
        {
            if (!_failed)
            {
                _failed = true;
                throw new IOException("The vault file is locked.");
            }
            return inner.Delete(reference);
        }

        public string Store(string ownerKind, string ownerId, ReadOnlySpan<byte> plaintext) => inner.Store(ownerKind, ownerId, plaintext);
        public byte[] Read(string reference) => inner.Read(reference);
        public StudentDataVaultStatus GetStatus() => inner.GetStatus();
        public IReadOnlyList<StudentDataVaultRecordMetadata> GetRecordMetadata() => inner.GetRecordMetadata();
    }

    private sealed class UnconfiguredMachine : IMachineAiConfigurationService
    {
        public bool IsInitialized => false;
        /// <summary>
        /// IsInitialized is false and Current throws InvalidOperationException, so the options
        /// factory sees a machine with no usable configuration.
        /// </summary>
        public MachineAiConfiguration Current => throw new InvalidOperationException();
        public string InitializationCode => string.Empty;
        public Task<MachineAiConfigurationInitializationResult> InitializeAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<MachineAiConfigurationSaveResult> UpdateAsync(MachineAiConfiguration configuration, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
