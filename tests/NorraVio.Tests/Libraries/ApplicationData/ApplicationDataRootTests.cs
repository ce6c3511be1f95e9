using NorraVio.Application.Storage;
using Xunit;

namespace NorraVio.Tests.Libraries.ApplicationData;

public sealed class ApplicationDataRootTests
{
    [Fact]
    public void GetPath_JoinsSegmentsUnderTheDataRoot()
    {
        var expectedRoot = AppContext.GetData("NorraVio.IsolatedTestDataRoot") as string
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorraVio");

        Assert.Equal(expectedRoot, ApplicationDataRoot.GetPath());
        Assert.Equal(Path.Combine(expectedRoot, "Entitlements", "beta.key.dpapi"), ApplicationDataRoot.GetPath("Entitlements", "beta.key.dpapi"));
    }
}
