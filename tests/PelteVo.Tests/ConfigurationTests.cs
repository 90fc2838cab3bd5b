using System.Net.Http;
using System.Text.Json;
using PelteVo.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelteVo.Tests;

/// <summary>
/// These tests set the process-wide PRIVATO_SETTINGS_URL, which is why parallel runs are disabled
/// for the assembly.
/// </summary>
public class ConfigurationTests
{
    [Fact]
    public void DimensionSpecParser_ReadsPixelsPercentAndPercentMinusPixels()
    {
        Assert.Equal(new PixelsDimension(120), DimensionSpecParser.Parse(JsonDocument.Parse("120").RootElement));
        Assert.Equal(new PixelsDimension(300), DimensionSpecParser.ParseString(" 300 "));
        Assert.Equal(new PercentDimension(50), DimensionSpecParser.ParseString("50%"));
        Assert.Equal(new PercentDimension(12.5), DimensionSpecParser.ParseString("12.5 %"));
        Assert.Equal(new PercentMinusPixelsDimension(100, 15), DimensionSpecParser.ParseString("100%-15px"));
        Assert.Equal(new PercentMinusPixelsDimension(50, 8), DimensionSpecParser.ParseString("50% - 8PX"));
    }

    [Fact]
    public void DimensionSpecParser_FallsBackToFullSizeAndRefusesOtherJsonKinds()
    {
        Assert.Equal(new PercentDimension(100), DimensionSpecParser.ParseString("abc"));
        Assert.Equal(new PercentDimension(100), DimensionSpecParser.ParseString("  "));
        // Only JSON numbers and strings are dimensions and other kinds throw. An unparseable
        // string instead falls back to 100%.
        Assert.Throws<JsonException>(() => DimensionSpecParser.Parse(JsonDocument.Parse("true").RootElement));
    }

    [Fact]
    public void ViewLayoutCalculator_ScalesDesignPixelsByDpiAndResolvesPercents()
    {
        // Pixels scale by dpi/96, so 100 at 144 DPI gives 150. A DPI of 0 leaves them unscaled.
        Assert.Equal(150, ViewLayoutCalculator.ResolveWidth(new PixelsDimension(100), 1000, 144));
        Assert.Equal(100, ViewLayoutCalculator.ResolveWidth(new PixelsDimension(100), 1000, 0));
        Assert.Equal(500, ViewLayoutCalculator.ResolveWidth(new PercentDimension(50), 1000, 192));
        // The subtracted pixels scale too: 100% of 1000 minus 15px at 192 DPI (30) gives 970.
        Assert.Equal(970, ViewLayoutCalculator.ResolveWidth(new PercentMinusPixelsDimension(100, 15), 1000, 192));
        Assert.Equal(385, ViewLayoutCalculator.ResolveHeight(new PercentMinusPixelsDimension(100, 15), 400, 96));
        // The result never drops below 1: 1% of 400 is 4, and minus 15 would be negative.
        Assert.Equal(1, ViewLayoutCalculator.ResolveHeight(new PercentMinusPixelsDimension(1, 15), 400, 96));
    }

    [Fact]
    public void HttpCacheBuster_AddsNonceBeforeFragmentAndLeavesOtherSchemes()
    {
        var plain = HttpCacheBuster.AppendToHttpUrl(" http://h/s.json ");
        Assert.Matches(@"^http://h/s\.json\?_privato_nocache=[0-9a-f]{32}$", plain);
        // Each call draws a fresh nonce, so two results for the same URL differ.
        Assert.NotEqual(plain, HttpCacheBuster.AppendToHttpUrl("http://h/s.json"));
        // The nonce goes into the query before the fragment, joined with & when a query already
        // exists.
        Assert.Matches(@"^https://h/s\?a=1&_privato_nocache=[0-9a-f]{32}#top$", HttpCacheBuster.AppendToHttpUrl("https://h/s?a=1#top"));
        Assert.Equal("file:///c/s.json", HttpCacheBuster.AppendToHttpUrl(" file:///c/s.json "));
        // Non-http URLs come back trimmed, while blank input comes back untouched.
        Assert.Equal(" ", HttpCacheBuster.AppendToHttpUrl(" "));
    }

    private static readonly HttpClient Http = new();

    private static async Task<DashboardSettingsDocument> LoadWithEnvAsync(string? envUrl, string defaultUrl)
    {
        // The loader reads this variable. The finally clears it so that later tests see only the
        // default URL.
        Environment.SetEnvironmentVariable("PRIVATO_SETTINGS_URL", envUrl);
        try
        {
            return await SettingsLoader.LoadAsync(Http, defaultUrl);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PRIVATO_SETTINGS_URL", null);
        }
    }

    [Fact]
    public async Task SettingsLoader_TriesEnvironmentUrlBeforeDefaultAndFallsThrough()
    {
        using var server = new TestServer();
        server.Files["/env.json"] = """{ "apps": [ { "id": "env", "url": "http://a", "view": { "width": "50%", "x": 10 } } ] }""";
        // Property names match regardless of case, and trailing commas and comments are accepted.
        server.Files["/default.json"] = """{ "Apps": [ { "Id": "default", "Url": "http://b" }, ], /* comentário */ }""";
        server.Files["/empty.json"] = """{ "apps": [] }""";

        var fromEnv = await LoadWithEnvAsync(server.Url + "env.json", server.Url + "default.json");
        Assert.Equal("env", fromEnv.Apps.Single().Id);
        Assert.Equal(new PercentDimension(50), fromEnv.Apps[0].View.Width);
        Assert.Equal(new PixelsDimension(10), fromEnv.Apps[0].View.X);
        // Visibled defaults to true when the view omits it.
        Assert.True(fromEnv.Apps[0].View.Visibled);
        Assert.DoesNotContain(server.Requests, r => r.StartsWith("/default.json"));
        Assert.Contains(server.Requests, r => r.StartsWith("/env.json?_privato_nocache="));

        Assert.Equal("default", (await LoadWithEnvAsync(server.Url + "missing.json", server.Url + "default.json")).Apps.Single().Id);
        // An env document with no apps counts as a failure and falls through to the default.
        Assert.Equal("default", (await LoadWithEnvAsync(server.Url + "empty.json", server.Url + "default.json")).Apps.Single().Id);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => LoadWithEnvAsync(server.Url + "empty.json", server.Url + "missing.json"));
        // When both URLs fail, the error from the default URL is the inner exception.
        Assert.IsType<HttpRequestException>(refused.InnerException);
        refused = await Assert.ThrowsAsync<InvalidOperationException>(() => LoadWithEnvAsync(null, server.Url + "empty.json"));
        Assert.Equal("Resposta sem apps válidos.", refused.InnerException!.Message);
    }

    [Fact]
    public async Task SettingsLoader_PrimaryUrlHasNoFallbackAndExplainsItsErrors()
    {
        using var server = new TestServer();
        server.Files["/ok.json"] = """{ "apps": [ { "id": "ok", "url": "http://a" } ] }""";
        server.Files["/empty.json"] = """{ "apps": [] }""";
        server.Files["/broken.json"] = "{ apps";

        Assert.Equal("ok", (await SettingsLoader.LoadFromPrimaryUrlAsync(Http, server.Url + "ok.json")).Apps.Single().Id);
        // A blank URL is an argument error, not a load failure.
        await Assert.ThrowsAsync<ArgumentException>(() => SettingsLoader.LoadFromPrimaryUrlAsync(Http, " "));

        Environment.SetEnvironmentVariable("PRIVATO_SETTINGS_URL", server.Url + "ok.json");
        try
        {
            // The primary URL has no fallback: a 404 fails even while a working env URL is set.
            var missing = await Assert.ThrowsAsync<InvalidOperationException>(
                () => SettingsLoader.LoadFromPrimaryUrlAsync(Http, server.Url + "missing.json"));
            Assert.IsType<HttpRequestException>(missing.InnerException);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PRIVATO_SETTINGS_URL", null);
        }

        var broken = await Assert.ThrowsAsync<InvalidOperationException>(
            () => SettingsLoader.LoadFromPrimaryUrlAsync(Http, server.Url + "broken.json"));
        Assert.IsAssignableFrom<JsonException>(broken.InnerException);
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(
            () => SettingsLoader.LoadFromPrimaryUrlAsync(Http, server.Url + "empty.json"));
        Assert.Contains("não contém entradas válidas", empty.Message);
    }
}
