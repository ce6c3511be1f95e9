using Microsoft.Extensions.DependencyInjection;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.Tests.Support;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.Reports;
using NorraVio.WinUI.ViewModels;
using Xunit;

namespace NorraVio.Tests.App.Ai;

/// <summary>
/// Report generation and the help bot through the app's registrations, with the llama-server stand-in as the machine's
/// text AI; every request body sent to it is kept.
/// </summary>
public sealed class TextAiJobsTests : IDisposable
{
    /// <summary>
    /// Recorder fills this list while the tests read it. Each Add is made under a lock on the list.
    /// </summary>
    private readonly List<string> _sent = [];
    private readonly AppServices _app;

    /// <summary>The user's "Verify" in Settings makes the stand-in the machine's ready text AI.</summary>
    public TextAiJobsTests()
    {
        _app = new AppServices(withLlamaServer: true, configure: services => services.AddSingleton(new HttpClient(new Recorder(_sent))));
        var model = _app.Get<IMachineAiConfigurationService>().Current.LlamaCppSettings.DefaultModelPath;
        // A constructor cannot await, so verification blocks until it finishes and has to complete
        // before any test runs.
        var verified = _app.Get<TextAiSetupService>().VerifyAndUseLocalAsync(
            LlamaServerStandInProcess.ExecutablePath, [new TextAiModelAssignment("Standard", model)], MachineAiRuntimeMode.Manual).GetAwaiter().GetResult();
        Assert.True(verified.Success, verified.Message);
    }

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task ReportProjectWithTwoStudents_StoresAGeneratedReportForEach()
    {
        var classroomId = AddClassroomWithStudents("Mia", "Leon");
        var setup = _app.Get<NewReportViewModel>();
        // Initialize fills StudentEntries from the classroom's students, and every entry gets
        // teacher notes before saving.
        setup.Initialize(new NewReportNavigationParameter { ReportType = ReportType.Coaching, ClassroomId = classroomId });
        foreach (var row in setup.StudentEntries) row.TeacherNotes = "Reads fluently and explains the reasoning in group work.";
        // TrySave gives back the project id and sets LastSavedProject, and both are used below.
        Assert.True(setup.TrySave(out var projectId), setup.ValidationMessage);

        var run = await _app.Get<IReportGenerationService>().GenerateAsync(setup.LastSavedProject!);

        Assert.True(run.Success, run.SafeMessage);
        // The project is reloaded from the repository, so the check covers stored results and not
        // in-memory ones.
        var entries = _app.Get<ReportProjectRepository>().GetById(projectId)!.StudentEntries;
        Assert.Equal(2, entries.Count);
        Assert.All(entries, entry =>
        {
            // Both Generated and Warning count as a generated report here.
            Assert.Contains(entry.GenerationStatus, new[] { ReportGenerationStatus.Generated, ReportGenerationStatus.Warning });
            Assert.False(string.IsNullOrWhiteSpace(entry.GeneratedContent));
        });
    }

    [Fact]
    public async Task TiaAnswersAQuestionFromTheModel()
    {
        var help = _app.Get<IHelpBotService>();
        var session = help.OpenTiaSession("home");

        var answer = await help.AskAsync(session, "How do I start a new lesson?", CancellationToken.None);

        Assert.Null(answer.FailureCode);
        Assert.False(string.IsNullOrWhiteSpace(answer.Text));
        Assert.Contains(_sent, body => body.Contains("How do I start a new lesson?", StringComparison.Ordinal));
        Assert.Equal(EldeNorWorkloadKind.TextGeneration, _app.Get<IEldeNorWorkloadStatusService>().CurrentStatus.LastRelevantWorkloadKind);
    }

    [Fact]
    public async Task PageHelpFindsThePagesArticleAndSendsItToTheModel()
    {
        var help = _app.Get<IHelpBotService>();
        var session = help.OpenSession("report");

        var answer = await help.AskAsync(session, "How do I combine feedback files?", CancellationToken.None);

        Assert.Null(answer.FailureCode);
        // The answer comes from the page's own article and not from a fallback. The article text
        // itself appears in a request body.
        Assert.False(answer.UsedDocumentationFallback);
        Assert.Contains("page-report", answer.ArticleIds);
        Assert.Contains(_sent, body => body.Contains("Combine Feedback", StringComparison.Ordinal));
    }

    private string AddClassroomWithStudents(params string[] names)
    {
        // This assumes a user profile already exists in the app's data.
        var user = _app.Get<UserProfileRepository>().GetFirst()!.Id;
        // The subject id is fixed, and the method is called once per test instance.
        _app.Get<SubjectRepository>().Insert(new Subject { Id = "math", Code = "math", DisplayName = "Math", LocalizedName = "Math", SubjectGroup = "Custom", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
        var classroom = new Classroom { Id = Guid.NewGuid().ToString("N"), UserProfileId = user, Name = "7b", SubjectId = "math", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        _app.Get<ClassroomRepository>().Insert(classroom);
        foreach (var name in names)
            _app.Get<StudentProfileRepository>().Insert(new StudentProfile { Id = Guid.NewGuid().ToString("N"), ClassroomId = classroom.Id, DisplayName = name, PreferredFirstName = name, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
        return classroom.Id;
    }

    private sealed class Recorder(List<string> sent) : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read before forwarding. A request with no content is recorded as an
            // empty string.
            var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
            lock (sent) sent.Add(body);
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
