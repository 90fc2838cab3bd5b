// Stand-in for the WebView2 runtime (Edge), which exists only on Windows. A page is fetched with an HTTP GET and its
// inline scripts, like every script given to ExecuteScriptAsync, run in a Jint engine that has only the browser globals
// that PelteVo's scripts call. Nothing is rendered.
using System.Net.Http;
using System.Text.RegularExpressions;
using Jint;
using Jint.Native;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        if (!string.IsNullOrEmpty(userDataFolder))
        {
            Directory.CreateDirectory(userDataFolder);
        }

        return Task.FromResult(new CoreWebView2Environment());
    }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
    {
        IsSuccess = isSuccess;
    }

    public bool IsSuccess { get; }
}

public sealed class CoreWebView2
{
    private const string BrowserGlobals = """
        var window = this;
        var chrome = { webview: { hostObjects: { sync: {} } } };
        var __listeners = {};
        function addEventListener(type, listener) { (__listeners[type] = __listeners[type] || []).push(listener); }
        function dispatchEvent(event) {
          (__listeners[event.type] || []).slice().forEach(function (listener) { listener.call(window, event); });
          return true;
        }
        function CustomEvent(type, init) { this.type = type; this.detail = init && init.detail !== undefined ? init.detail : null; }
        """;

    private static readonly HttpClient Http = new();
    private static readonly Regex InlineScript = new(@"<script\b[^>]*>([\s\S]*?)</script>", RegexOptions.IgnoreCase);

    private readonly System.Windows.Forms.Control _view;
    private readonly Dictionary<string, object> _hostObjects = new();
    private Engine _engine;

    internal CoreWebView2(System.Windows.Forms.Control view)
    {
        _view = view;
        _engine = CreateEngine();
    }

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public string Source { get; private set; } = "about:blank";

    public void AddHostObjectToScript(string name, object rawObject)
    {
        _hostObjects[name] = rawObject;
        _engine.Evaluate("chrome.webview.hostObjects.sync").AsObject().Set(name, JsValue.FromObject(_engine, rawObject));
    }

    /// <summary>GET da página; o evento NavigationCompleted volta na thread que chamou (a da UI).</summary>
    public async void Navigate(string uri)
    {
        Source = uri;
        _view.Invalidate();
        string? html = null;
        try
        {
            using var response = await Http.GetAsync(uri);
            if (response.IsSuccessStatusCode)
            {
                html = await response.Content.ReadAsStringAsync();
            }
        }
        catch (Exception)
        {
            // Inalcançável: navegação sem sucesso.
        }

        if (_view.IsDisposed)
        {
            return;
        }

        _engine = CreateEngine();
        foreach (Match script in InlineScript.Matches(html ?? ""))
        {
            try
            {
                _engine.Execute(script.Groups[1].Value);
            }
            catch (Exception)
            {
                // Como num navegador, um erro de script não impede a página.
            }
        }

        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(html is not null));
    }

    /// <summary>Executa o script e devolve o resultado como JSON; um erro de script é uma Task com falha.</summary>
    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        try
        {
            var result = _engine.Evaluate(javaScript);
            var json = _engine.Invoke(_engine.Evaluate("JSON.stringify"), result);
            return Task.FromResult(json.IsString() ? json.AsString() : "null");
        }
        catch (Exception ex)
        {
            return Task.FromException<string>(ex);
        }
    }

    private Engine CreateEngine()
    {
        var engine = new Engine();
        engine.Execute(BrowserGlobals);
        engine.SetValue("btoa", new Func<string, string>(binary => Convert.ToBase64String(binary.Select(c => (byte)c).ToArray())));
        var sync = engine.Evaluate("chrome.webview.hostObjects.sync").AsObject();
        foreach (var hostObject in _hostObjects)
        {
            sync.Set(hostObject.Key, JsValue.FromObject(engine, hostObject.Value));
        }

        return engine;
    }
}
