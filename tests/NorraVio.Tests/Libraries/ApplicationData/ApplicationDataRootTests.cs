using NorraVio.Application.Storage;
using Xunit;

namespace NorraVio.Tests.Libraries.ApplicationData;

public sealed class ApplicationDataRootTests
{
    private const string DataRootSwitch = "NorraVio.IsolatedTestDataRoot";

    [Fact]
    public void TheIsolationSwitchReplacesTheDataRootUnderWhichSegmentsAreJoined()
    {
        var previous = AppContext.GetData(DataRootSwitch);
        AppContext.SetData(DataRootSwitch, "isolated-root");
        try
        {
            Assert.Equal("isolated-root", ApplicationDataRoot.GetPath());
            Assert.Equal("isolated-root/Entitlements/beta.key.dpapi".Replace('/', Path.DirectorySeparatorChar), ApplicationDataRoot.GetPath("Entitlements", "beta.key.dpapi"));
        }
        finally
        {
            AppContext.SetData(DataRootSwitch, previous);
        }
    }
}
