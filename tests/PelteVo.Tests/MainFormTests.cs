using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace PelteVo.Tests;

/// <summary>O MainForm como o programa o abre, com settings, páginas e injects servidos em 127.0.0.1.</summary>
public class MainFormTests : IDisposable
{
    private readonly TestServer _server = new();
    private MainForm? _form;

    /// <summary>
    /// The form is disposed through Ui.Run because WinForms controls must be touched from the
    /// thread that created them.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PRIVATO_SETTINGS_URL", null);
        if (_form is not null)
        {
            Ui.Run(() =>
            {
                _form.Dispose();
                return 0;
            });
        }

        _server.Dispose();
    }

    private void Open(string settingsJson)
    {
        _server.Files["/settings.json"] = settingsJson;
        // MainForm takes its settings URL from this variable, so it must be set before the form is
        // built.
        Environment.SetEnvironmentVariable("PRIVATO_SETTINGS_URL", _server.Url + "settings.json");
        _form = Ui.Run(() =>
        {
            var form = new MainForm();
            form.Show();
            return form;
        });
    }

    private Control Find(string name) => Ui.Run(() => _form!.Controls.Find(name, true).Single());

    /// <summary>
    /// This is called through Ui.WaitUntil, which already runs it on the UI thread.
    /// </summary>
    private bool SplashHidden() => _form!.Controls.Find("splashPanel", true) is [{ Visible: false }];

    private string Js(string appId, string script) =>
        Ui.Run(() => _form!.FindWebView(appId)!.CoreWebView2.ExecuteScriptAsync(script).Result);

    private void WaitLoaded(string appId) =>
        Ui.WaitUntil(() => _form!.FindWebView(appId)?.CoreWebView2.ExecuteScriptAsync("window.__privatoBridge === true").Result == "true");

    [Fact]
    public void Bootstrap_PlacesOnePanelPerAppByItsViewAndDropsSplashWhenFirstVisibleAppLoads()
    {
        _server.Files["/a.html"] = _server.Files["/b.html"] = _server.Files["/h.html"] = "<p>app</p>";
        // 'A' repeats 'a' apart from case, and the empty id and the entry with no url get no
        // panel. Only a, b and h get panels.
        Open("""
            { "apps": [
              { "id": "h", "url": "{URL}h.html", "view": { "visibled": false, "zIndex": 3 } },
              { "id": "a", "url": "{URL}a.html", "view": { "x": 10, "y": "50%", "width": "50%", "height": "100%-15px", "zIndex": 2 } },
              { "id": "A", "url": "{URL}other.html" },
              { "id": "b", "url": "{URL}b.html", "view": { "zIndex": 1 } },
              { "id": "", "url": "{URL}b.html" },
              { "id": "c" }
            ] }
            """);
        Ui.WaitUntil(SplashHidden);

        var container = Find("_hostContainerPanel");
        Assert.Equal(
            new[] { "panel_a", "panel_b", "panel_h" },
            Ui.Run(() => container.Controls.Cast<Control>().Select(c => c.Name).Where(n => n.StartsWith("panel_")).OrderBy(n => n).ToArray()));
        Assert.Equal(_server.Url + "a.html", Ui.Run(() => _form!.FindWebView("a")!.CoreWebView2.Source));

        var size = Ui.Run(() => container.ClientSize);
        var a = Find("panel_a");
        // Expected layout: x 10, y at half the height, half the width, and height 100%-15px, i.e.
        // container height minus 15.
        Assert.Equal(new Rectangle(10, size.Height / 2, size.Width / 2, size.Height - 15), Ui.Run(() => a.Bounds));
        // An app with no view fills the whole container.
        Assert.Equal(size, Ui.Run(() => Find("panel_b").Size));
        Assert.False(Ui.Run(() => Find("panel_h").Visible));
        // A higher zIndex gives a lower child index, i.e. nearer the front: h (3) is at 0 and b
        // (1) is at 2.
        Assert.Equal(
            new[] { 0, 1, 2 },
            Ui.Run(() => new[] { "panel_h", "panel_a", "panel_b" }.Select(n => container.Controls.GetChildIndex(Find(n))).ToArray()));
    }

    [Fact]
    public void Bootstrap_KeepsSplashWhileFirstVisibleAppCannotLoad()
    {
        _server.Files["/b.html"] = "<p>b</p>";
        Open("""{ "apps": [ { "id": "a", "url": "{URL}missing.html" }, { "id": "b", "url": "{URL}b.html" } ] }""");
        WaitLoaded("b");
        Ui.WaitUntil(() => _server.Requests.Contains("/missing.html"));
        // The fixed pause gives the splash time to be wrongly hidden before the assert checks that
        // it stays.
        Thread.Sleep(500);

        Assert.True(Ui.Run(() => Find("splashPanel").Visible));
    }

    [Fact]
    public void Inject_RunsBootstrapThenFetchedScriptsWithLocalFallbackThenHandleEvents()
    {
        var localInject = Path.Combine(AppContext.BaseDirectory, "inject", "local-fallback.js");
        Directory.CreateDirectory(Path.GetDirectoryName(localInject)!);
        // When its URL returns 404, local-fallback.js is read from inject/ beside the binary.
        // nowhere.js exists in neither place and is skipped.
        File.WriteAllText(localInject, "window.steps.push('local');");
        _server.Files["/a.html"] = "<p>a</p>";
        _server.Files["/inject/first.js"] =
            "window.steps = ['first:' + typeof window.sendToPrinter]; function handleEvents() { window.steps.push('handleEvents'); }";
        try
        {
            Open("""
                { "apps": [ { "id": "a", "url": "{URL}a.html",
                  "inject": [ "{URL}inject/first.js", "{URL}inject/local-fallback.js", "{URL}inject/nowhere.js" ] } ] }
                """);
            Ui.WaitUntil(SplashHidden);

            // The bridge functions already exist when first.js runs. The local fallback runs next
            // and handleEvents runs last.
            Assert.Equal("\"first:function,local,handleEvents\"", Js("a", "window.steps.join()"));
            Assert.Contains(_server.Requests, r => r.StartsWith("/inject/first.js?_privato_nocache="));
        }
        finally
        {
            File.Delete(localInject);
        }
    }

    [Fact]
    public void Bridge_PageScriptsReachOtherAppsLayoutToastAndSettings()
    {
        _server.Files["/a.html"] = "<p>a</p>";
        _server.Files["/b.html"] = "<script>window.addEventListener('ping', function (e) { window.got = e.detail; });</script>";
        _server.Files["/other.json"] = """{ "apps": [ { "id": "c", "url": "{URL}a.html" } ] }""";
        Open("""
            { "apps": [ { "id": "a", "url": "{URL}a.html", "view": { "zIndex": 2 } },
                        { "id": "b", "url": "{URL}b.html", "view": { "x": 20, "width": 300, "zIndex": 1 } } ] }
            """);
        WaitLoaded("a");
        WaitLoaded("b");

        // A message to an unknown app is dropped without breaking the script.
        Js("a", "sendMessage('b', 'ping', { n: 1 }); sendMessage('nobody', 'ping', 'x')");
        Assert.Equal("1", Js("b", "window.got.n"));
        Js("a", "sendMessage('b', 'ping', 'texto')");
        Assert.Equal("\"texto\"", Js("b", "window.got"));

        var b = Find("panel_b");
        Js("a", "setAppViewLayout('b', { x: 5, visibled: false })");
        // A partial layout changes only the given fields, so width 300 stays.
        Assert.Equal((5, 300, false), Ui.Run(() => (b.Left, b.Width, b.Visible)));
        Js("a", "showApp('b'); bringTheAppToFront('b'); hideApp('a')");
        // Bringing b to the front puts it at child index 0.
        Assert.Equal((true, 0, false), Ui.Run(() => (b.Visible, b.Parent.Controls.GetChildIndex(b), Find("panel_a").Visible)));

        Js("a", "showAppMessage('Olá', 5000)");
        Assert.Equal((true, "Olá"), Ui.Run(() => (Find("toastPanel").Visible, Find("toastPanel").Controls[0].Text)));
        // An empty message hides the toast.
        Js("a", "showAppMessage('')");
        Assert.False(Ui.Run(() => Find("toastPanel").Visible));

        Js("a", $"setEnv('{_server.Url}other.json')");
        // setEnv reloads from the new settings and replaces app a with c.
        Ui.WaitUntil(() => _form!.FindWebView("a") is null && _form.FindWebView("c") is not null);
    }

    /// <summary>
    /// Test print queues are files in this folder, one .bin per queue, growing with each job.
    /// </summary>
    private static readonly string PrinterOut = Environment.GetEnvironmentVariable("PRINTER_OUT") ?? "/tmp/peltevo-printers";

    private static long Length(string queue) => new FileInfo(Path.Combine(PrinterOut, queue + ".bin")) is { Exists: true } f ? f.Length : 0;

    private static byte[] WaitForBytes(string queue, long from, int count)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        // Polls for up to 20 s for count bytes past from. On timeout it returns what is there, so
        // the assert shows the difference.
        while (Length(queue) < from + count && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(100);
        }

        return File.ReadAllBytes(Path.Combine(PrinterOut, queue + ".bin")).Skip((int)from).ToArray();
    }

    [Fact]
    public void Printing_PageTextAndRawBytesReachTheSelectedQueue()
    {
        _server.Files["/a.html"] = "<p>a</p>";
        Open("""{ "apps": [ { "id": "a", "url": "{URL}a.html" } ] }""");
        WaitLoaded("a");
        Assert.Equal("true", Js("a", "getPrinters().indexOf('Cupom') >= 0 && getPrinters().indexOf('Balcao') >= 0"));

        Js("a", "setPrinter('Cupom')");
        Assert.Equal("\"Cupom\"", Js("a", "getSelectedPrinter()"));
        var before = Length("Cupom");
        Assert.Equal("true", Js("a", "sendToPrinter('Olá ação')"));
        // "Olá ação" is 8 characters, one byte each in code page 850.
        Assert.Equal(Encoding.GetEncoding(850).GetBytes("Olá ação"), WaitForBytes("Cupom", before, 8));

        Js("a", "setPrinter('Inexistente')");
        // An unknown queue name makes the send return false.
        Assert.Equal("false", Js("a", "sendToPrinter('x')"));

        Js("a", "setPrinter('Balcao')");
        var printerJson = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelteVo", "printer.json");
        Assert.Equal("{\"Printer\":\"Balcao\"}", File.ReadAllText(printerJson));
        before = Length("Balcao");
        // The bytes of a Uint8Array arrive unchanged, 200 included.
        Assert.Equal("true", Js("a", "sendRawToPrinter(new Uint8Array([27, 64, 200, 10]))"));
        Assert.Equal(new byte[] { 27, 64, 200, 10 }, WaitForBytes("Balcao", before, 4));
        Assert.Equal("true", Js("a", "sendRawToPrinter('data:application/octet-stream;base64,G0AK')"));
        // The base64 part of the data URL is decoded, and its bytes are appended after the
        // previous four.
        Assert.Equal(new byte[] { 27, 64, 200, 10, 27, 64, 10 }, WaitForBytes("Balcao", before, 7));
        Assert.Equal("false", Js("a", "sendRawToPrinter('@@@')"));
        // Empty text produces no bytes and returns false.
        Assert.Equal("false", Js("a", "sendToPrinter('')"));
    }
}
