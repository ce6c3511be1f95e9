using System.Net;
using System.Net.Sockets;
using NorraVio.WinUI.Services.Import;
using Xunit;

namespace NorraVio.Tests.App.Services.Import;

public sealed class WebSourceImportTests
{
    private const string Page = """
        <html lang="de"><head><title>Photosynthese – Lernseite</title>
        <link rel="canonical" href="/artikel/photosynthese"><script>var tracking = 1;</script></head>
        <body><nav><a href="/">Start</a><a href="/impressum">Impressum</a></nav>
        <article><h1>Photosynthese</h1>
        <p>Pflanzen wandeln Lichtenergie in chemische Energie um.</p>
        <ul><li>Wasser und Kohlendioxid werden aufgenommen.</li><li>Sauerstoff wird abgegeben.</li></ul></article>
        <footer>Alle Rechte vorbehalten</footer></body></html>
        """;

    [Fact]
    public void Extract_TakesTheArticleTextWithoutPageChrome()
    {
        var fetch = new WebFetchResult { Html = Page, FinalUri = new Uri("https://schule.example/artikel?id=7"), ContentType = "text/html" };

        var result = new WebContentExtractor().Extract(fetch, "https://schule.example/artikel?id=7");

        Assert.True(result.Succeeded, result.Message);
        var resource = result.Resource!;
        Assert.Equal("Photosynthese – Lernseite", resource.Title);
        Assert.Equal("Photosynthese\nPflanzen wandeln Lichtenergie in chemische Energie um.\nWasser und Kohlendioxid werden aufgenommen.\nSauerstoff wird abgegeben.", resource.ExtractedText);
        Assert.Equal("https://schule.example/artikel/photosynthese", resource.WebPage!.CanonicalUri);
        Assert.Equal(WebContentExtractor.ComputeHash(resource.ExtractedText!), resource.WebPage.ContentHash);
        Assert.Equal("de", resource.WebPage.Language);
    }

    [Fact]
    public void Extract_RefusesAPageWithoutReadableText()
    {
        var fetch = new WebFetchResult { Html = "<html><body><nav>Menu</nav><script>x()</script></body></html>", ContentType = "text/html" };

        var result = new WebContentExtractor().Extract(fetch, "https://schule.example/");

        Assert.False(result.Succeeded);
        Assert.Equal(WebImportErrorCategory.NoReadableContent, result.Error);
    }

    [Fact]
    public async Task Fetcher_RefusesLoopbackAddresses_BeforeAnyRequest()
    {
        var port = FreePort();
        var fetcher = new WebPageFetcher(new WebFetchSecurityPolicy());

        var byAddress = await fetcher.FetchAsync($"http://127.0.0.1:{port}/");
        var byName = await fetcher.FetchAsync($"http://localhost:{port}/");

        Assert.Equal(WebImportErrorCategory.BlockedAddress, byAddress.Error);
        Assert.Equal(WebImportErrorCategory.BlockedAddress, byName.Error);
    }

    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("10.0.0.8", true)]
    [InlineData("172.20.1.1", true)]
    [InlineData("192.168.1.20", true)]
    [InlineData("169.254.10.1", true)]
    [InlineData("100.64.0.1", true)]
    [InlineData("::1", true)]
    [InlineData("fd00::1", true)]
    [InlineData("::ffff:192.168.0.1", true)]
    [InlineData("93.184.216.34", false)]
    [InlineData("172.32.0.1", false)]
    [InlineData("2606:4700::1111", false)]
    public void SecurityPolicy_BlocksLocalAndPrivateRanges(string address, bool blocked)
        => Assert.Equal(blocked, WebFetchSecurityPolicy.IsBlocked(IPAddress.Parse(address)));

    [Theory]
    [InlineData("ftp://schule.example/file", WebImportErrorCategory.UnsupportedScheme)]
    [InlineData("https://user:secret@schule.example/", WebImportErrorCategory.InvalidUrl)]
    [InlineData("https://schule.example/", WebImportErrorCategory.None)]
    public void SecurityPolicy_ChecksSchemeAndCredentials(string address, WebImportErrorCategory expected)
        => Assert.Equal(expected, new WebFetchSecurityPolicy().Validate(new Uri(address)).Error);

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
