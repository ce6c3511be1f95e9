using NorraVio.Repositories;
using NorraVio.WinUI.Services.Privacy;
using Xunit;

namespace NorraVio.Tests.App.Services.Privacy;

public sealed class PrivacyPassServiceTests : IDisposable
{
    /// <summary>
    /// Four identifying items for the pass to find: the name, an email address, a phone number and
    /// a birth date.
    /// </summary>
    private const string StudentText = "Mia wrote this essay. Contact mia.keller@example.org or +49 170 1234567, born 03.04.2012.";
    private readonly TestDatabase _database = new();
    private readonly PrivacyPassService _service;

    public PrivacyPassServiceTests()
    {
        _service = new PrivacyPassService(new StudentDataRedactionService(), new PrivacyPassReportRepository(_database));
    }

    public void Dispose() => _database.Dispose();

    [Fact]
    public async Task RunForText_RedactsStudentData_AndTheStoredEvidenceAuthorizesTheFilteredText()
    {
        // Arguments are the raw text, item id, evaluation id and student alias. The alias Mia is
        // replaced by [STUDENT].
        var result = await _service.RunForTextAsync(StudentText, "item-1", "evaluation-1", "Mia");

        Assert.True(result.Success);
        Assert.DoesNotContain("Mia", result.FilteredText, StringComparison.Ordinal);
        Assert.DoesNotContain("example.org", result.FilteredText, StringComparison.Ordinal);
        Assert.DoesNotContain("1234567", result.FilteredText, StringComparison.Ordinal);
        Assert.DoesNotContain("03.04.2012", result.FilteredText, StringComparison.Ordinal);
        Assert.Contains("[STUDENT]", result.FilteredText, StringComparison.Ordinal);
        Assert.Equal(4, result.Report.DetectedItemCount);

        // Authorization compares against the stored report, so the same alias, item and evaluation
        // are passed again. The raw text is optional and, when given, must match too.
        var decision = _service.AuthorizeFilteredText(result.Report.Id, result.FilteredText, "Mia", "item-1", "evaluation-1", rawStudentText: StudentText);
        Assert.True(decision.Authorized, decision.Code);
    }

    [Theory]
    [InlineData("changed-filtered", "Mia", "item-1", "PrivacyPass.ContentChanged")]
    [InlineData(null, "Lena", "item-1", "PrivacyPass.RedactionContextChanged")]
    [InlineData(null, "Mia", "item-2", "PrivacyPass.RedactionContextChanged")]
    public async Task Authorize_RefusesWhenTextOrContextChangedAfterThePass(string? filteredOverride, string alias, string itemId, string expectedCode)
    {
        var result = await _service.RunForTextAsync(StudentText, "item-1", "evaluation-1", "Mia");

        // No raw text is passed here, so only the filtered text and the redaction context are
        // compared. A different alias or item id counts as a context change.
        var decision = _service.AuthorizeFilteredText(result.Report.Id, filteredOverride ?? result.FilteredText, alias, itemId, "evaluation-1");

        Assert.False(decision.Authorized);
        Assert.Equal(expectedCode, decision.Code);
    }

    [Fact]
    public async Task Authorize_RefusesWhenTheRawStudentTextChanged()
    {
        var result = await _service.RunForTextAsync(StudentText, "item-1", null, "Mia");

        var decision = _service.AuthorizeFilteredText(result.Report.Id, result.FilteredText, "Mia", "item-1", null, rawStudentText: StudentText + " edited");

        Assert.False(decision.Authorized);
        Assert.Equal("PrivacyPass.SourceChanged", decision.Code);
    }

    [Fact]
    public async Task SensitiveSupportInformation_IsFlagged_AndBlocksAuthorization()
    {
        var result = await _service.RunForTextAsync("Tom has an ADHS diagnosis and takes medication.", "item-3", null, "Tom");

        Assert.True(result.Report.ContainsSensitiveSupportData);
        // The pass still produces a report, but authorization refuses it because of the flag.
        var decision = _service.AuthorizeFilteredText(result.Report.Id, result.FilteredText, "Tom", "item-3", null);
        Assert.Equal("PrivacyPass.SensitiveSupportData", decision.Code);
    }

    [Fact]
    public async Task BlankText_FailsAndUnknownReportIsMissing()
    {
        var result = await _service.RunForTextAsync("   ", "item-4", null, null);

        Assert.False(result.Success);
        // An unknown report id gives the Missing code rather than throwing.
        Assert.Equal("PrivacyPass.Missing", _service.AuthorizeFilteredText("no-such-report", "x", null, "item-4", null).Code);
    }
}
