using NorraVio.Security.Entitlements;
using Xunit;

namespace NorraVio.Tests.Libraries.Entitlements;

public sealed class ActivationCodeClassifierTests
{
    [Theory]
    [InlineData(" prof-abcd-efgh-jkmn ", ActivationCodeFamily.OfflineProfessional, "PROF-ABCD-EFGH-JKMN")]
    [InlineData("BETA-0123 4567 89ab", ActivationCodeFamily.OfflineBeta, "BETA-0123-4567-89AB")]
    [InlineData("DEVP-ILO0-2345-6789", ActivationCodeFamily.OfflineDeveloper, "DEVP-1100-2345-6789")]
    [InlineData("SUBJ-ABCDEFGHJKMN", ActivationCodeFamily.OfflineSubjectModule, "SUBJ-ABCD-EFGH-JKMN")]
    [InlineData("1234-5678-9abc-defg", ActivationCodeFamily.OnlineCommercial, "1234-5678-9ABC-DEFG")]
    public void Classify_ValidFamilies(string code, ActivationCodeFamily family, string display)
    {
        var result = ActivationCodeClassifier.Classify(code);

        Assert.Equal((family, display, EntitlementFailureCategory.None), (result.Family, result.CanonicalDisplayCode, result.FailureCategory));
        Assert.True(result.IsValid);
        Assert.Equal(family != ActivationCodeFamily.OnlineCommercial, result.IsOffline);
        Assert.Equal(result.IsOffline ? display[..4] : null, result.Prefix);
    }

    [Theory]
    [InlineData(null, EntitlementFailureCategory.InvalidCodeFormat)]
    [InlineData("   ", EntitlementFailureCategory.InvalidCodeFormat)]
    [InlineData("XXXX-ABCD-EFGH-JKMN", EntitlementFailureCategory.UnknownPrefix)]
    [InlineData("ABCD-EFGH-JKMN-PQRS", EntitlementFailureCategory.UnknownPrefix)]
    [InlineData("PROF-ABCD-EFGH-JKM", EntitlementFailureCategory.InvalidCodeFormat)]
    [InlineData("PROF-ABCD-EFGH-JKMU", EntitlementFailureCategory.InvalidCodeFormat)]
    [InlineData("PROF-ABCD-EFGH-JKMNP", EntitlementFailureCategory.InvalidCodeFormat)]
    [InlineData("PROF-ABCD-EFGH-JKМN", EntitlementFailureCategory.InvalidCodeFormat)]
    [InlineData("1234567890ABCDEFG", EntitlementFailureCategory.InvalidCodeFormat)]
    public void Classify_MalformedCodes(string? code, EntitlementFailureCategory failure)
    {
        var result = ActivationCodeClassifier.Classify(code);

        Assert.Equal((ActivationCodeFamily.Invalid, failure), (result.Family, result.FailureCategory));
        Assert.False(result.IsValid || result.IsOffline);
    }
}
