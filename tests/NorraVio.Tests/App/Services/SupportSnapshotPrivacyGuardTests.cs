using NorraVio.WinUI.Services.Startup;
using Xunit;

namespace NorraVio.Tests.App.Services;

public sealed class SupportSnapshotPrivacyGuardTests
{
    [Fact]
    public void CleanSnapshot_PassesTheGuard()
    {
        const string snapshot = """{"application":{"version":"2.0.0","channel":"Stable"},"runtime":{"backend":"Cpu","models":["gemma-3-4b"]}}""";

        Assert.Empty(SupportSnapshotPrivacyGuard.ValidateJson(snapshot));
    }

    [Fact]
    public void SensitiveNamesAndValues_AreReportedWithTheirPaths()
    {
        // Key names and key=value text inside a value are both checked, and each failure carries
        // its JSON path, with array elements shown by index.
        const string snapshot = """{"runtime":{"api_key":"x"},"items":[{"note":"transferPassword=abc"}],"user":{"studentName":"Mia"}}""";

        var failures = SupportSnapshotPrivacyGuard.ValidateJson(snapshot);

        Assert.Contains("SensitiveField:$.runtime.api_key", failures);
        Assert.Contains("SensitiveValue:$.items[0].note", failures);
        Assert.Contains("SensitiveField:$.user.studentName", failures);
    }

    [Fact]
    public void OverlongValues_AreReported()
    {
        // A 4097-character value is reported only as too long and not also as a sensitive value,
        // so the result holds exactly one entry.
        var snapshot = $$"""{"log":"{{new string('a', 4097)}}"}""";

        Assert.Equal(["ValueTooLong:$.log"], SupportSnapshotPrivacyGuard.ValidateJson(snapshot));
    }
}
