/*
 * Hosts several web apps in one window, each in its own WebView2 inside a panel of a shared
 * container, all driven by a remote settings document. On load the settings are fetched. A failure
 * shows an orange panel with a retry button. A success puts a splash over the container, then
 * creates one hosted app per unique id in z-index order. Each app gets the shared host object,
 * navigates, and after every successful navigation receives the bootstrap script, its inject
 * scripts and a handleEvents call. The public methods match the functions the bootstrap script
 * gives pages, and they use BeginInvoke to reach the UI thread. _hostedApps, keyed by id without
 * case, is the state that layout, stacking and those calls all read.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using PelteVo.Configuration;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Svg;

namespace PelteVo;

/// <summary>
/// Every control it creates lives under _hostContainerPanel: the splash, the init failure panel,
/// one panel per hosted app and the toast.
/// </summary>
[SupportedOSPlatform("windows")]
internal class MainForm : Form
{
    /// <summary>
    /// Used by the first load and by the retry button; SetEnv instead resolves its URL through
    /// RemoteSettingsUrlsByEnv and loads it with a different loader method.
    /// </summary>
    private const string DefaultRemoteSettingsUrl = "https://settings-host.example/app-dashboard/settings/settings.json";

    /// <summary>
    /// Keys match without case, so "PROD" and "prod" resolve alike; any other token must be an
    /// http(s) URL, as checked in ResolveSettingsUrl.
    /// </summary>
    private static readonly Dictionary<string, string> RemoteSettingsUrlsByEnv = new(StringComparer.OrdinalIgnoreCase)
    {
        ["prod"] = "https://settings-host.example/app-dashboard/settings/settings.json",
        ["dev"] = "https://settings-host.example/app-dashboard/settings/settings-dev.json",
        ["local"] = "https://settings-host.example/app-dashboard/settings/settings-local.json",
    };

    /// <summary>
    /// One static client serves settings loads and inject fetches; the 30-second timeout bounds
    /// each request, and a timed-out inject fetch falls back to a local file.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Case-insensitive like the dedupe in BuildUniqueAppEntries, so ids differing only in case are
    /// one entry and a bootstrap never inserts the same key twice.
    /// </summary>
    private readonly Dictionary<string, HostedWebApp> _hostedApps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One-slot gate for SetEnv: WaitAsync(0) returns false at once when a reload is running, so a
    /// second request is dropped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _settingsReloadGate = new(1, 1);
    /// <summary>
    /// Tray callbacks run by the Notify methods; both are null with the parameterless constructor,
    /// and those methods then do nothing.
    /// </summary>
    private readonly Action? _onUpdatePrinterMenu;
    private readonly Action? _onUpdateAutoStartMenu;
    /// <summary>
    /// Created on the first bootstrap and reused across SetEnv reloads, so every WebView gets the
    /// same host object.
    /// </summary>
    private DotNetCommunication? _hostBridge;
    private Panel? _splashPanel;
    /// <summary>
    /// Id of the app whose first successful navigation hides the splash.
    /// </summary>
    private string? _splashAppId;
    private Panel? _initFailurePanel;
    private Label? _initFailureLabel;
    private Button? _initFailureRetryButton;

    // Brand orange #FF6900 — fundo uniforme da splash.
    private static readonly Color SplashBrandOrange = Color.FromArgb(0xFF, 0x69, 0x00);

    /// <summary>Mensagem fixa ao utilizador quando download/JSON/etc. falham na primeira abertura.</summary>
    private const string InitFailureUserMessage =
        "Não foi possível inicializar.\nVerifique sua conexão com a internet.";

    /// <summary>
    /// Runs in every page after each successful navigation; the __privatoBridge flag makes a second
    /// run in the same document do nothing. It wraps the synchronous host object in plain window
    /// functions, sending structured data as JSON strings and bytes as base64. Byte arrays are
    /// converted in 0x8000-element chunks because fromCharCode.apply passes each byte as an
    /// argument. A string whose text before the first comma contains "base64" keeps only what
    /// follows the comma. showAppMessage uses 4000 ms when the duration is not numeric.
    /// </summary>
    private const string BootstrapScript = """
        (function(){
          if (window.__privatoBridge) return;
          window.__privatoBridge = true;
          const h = chrome.webview.hostObjects.sync.DotNetCommunication;
          window.sendMessage = function(appId, eventName, data) {
            var payload = typeof data === 'string' ? data : JSON.stringify(data);
            h.SendMessage(appId, eventName, payload);
          };
          window.bringTheAppToFront = function(id) { h.BringTheAppToFront(id); };
          window.hideApp = function(id) { h.HideApp(id); };
          window.showApp = function(id) { h.ShowApp(id); };
          window.setAppViewLayout = function(id, layout) {
            h.SetAppViewLayout(id, typeof layout === 'string' ? layout : JSON.stringify(layout));
          };
          window.getPrinters = function() { return JSON.parse(h.GetPrintersJson()); };
          window.getSelectedPrinter = function() { return h.GetSelectedPrinter(); };
          window.setPrinter = function(name) { h.SetPrinter(name); };
          window.sendToPrinter = function(data) { return h.SendToPrinter(data == null ? '' : String(data)); };
          window.sendRawToPrinter = function(bytes) {
            if (bytes == null) return false;
            var b64;
            if (typeof bytes === 'string') {
              var s = bytes.trim();
              var comma = s.indexOf(',');
              b64 = (comma >= 0 && s.slice(0, comma).indexOf('base64') >= 0) ? s.slice(comma + 1) : s;
            } else if (bytes instanceof Uint8Array) {
              var u8 = bytes;
              var chunk = 0x8000;
              var parts = [];
              for (var i = 0; i < u8.length; i += chunk) {
                parts.push(String.fromCharCode.apply(null, u8.subarray(i, i + chunk)));
              }
              b64 = btoa(parts.join(''));
            } else if (Array.isArray(bytes)) {
              var arr = bytes;
              var chunk2 = 0x8000;
              var parts2 = [];
              for (var j = 0; j < arr.length; j += chunk2) {
                parts2.push(String.fromCharCode.apply(null, arr.slice(j, j + chunk2)));
              }
              b64 = btoa(parts2.join(''));
            } else {
              return false;
            }
            return h.SendRawToPrinter(b64);
          };
          window.getStartWithWindows = function() { return h.GetStartWithWindows(); };
          window.setStartWithWindows = function(enabled) { return h.SetStartWithWindows(!!enabled); };
          window.getMachineIdentity = function() { return JSON.parse(h.GetMachineIdentityJson()); };
          window.setEnv = function(envOrUrl) { h.SetEnv(envOrUrl); };
          window.showAppMessage = function(msg, durationMs) {
            var text = msg == null ? '' : String(msg);
            var ms = (durationMs == null || durationMs === undefined || isNaN(Number(durationMs))) ? 4000 : Math.floor(Number(durationMs));
            h.ShowAppMessage(text, ms);
          };
        })();
        """;

    /// <summary>
    /// Toast controls, created on first use by ShowAppMessageCore and reused after that.
    /// </summary>
    private Panel? _toastPanel;
    private Label? _toastLabel;
    private System.Windows.Forms.Timer? _toastTimer;

    private System.ComponentModel.IContainer? components = null;
    /// <summary>
    /// Parent of every panel; assigned at the start of InitializeComponent in the constructor.
    /// </summary>
    private Panel _hostContainerPanel = null!;

    /// <summary>
    /// Builds the form without tray callbacks.
    /// </summary>
    public MainForm() : this(null, null) { }

    public MainForm(Action? onUpdatePrinterMenu, Action? onUpdateAutoStartMenu)
    {
        _onUpdatePrinterMenu = onUpdatePrinterMenu;
        _onUpdateAutoStartMenu = onUpdateAutoStartMenu;
        InitializeComponent();
        // Load is handled asynchronously, so the form can show before settings arrive; resizes and
        // DPI changes re-run the hosted panel layout.
        Load += MainForm_Load;
        Resize += (_, _) => LayoutHostedApps();
        // DpiChanged is hooked only when Control has a DeviceDpi property, found by reflection in
        // HasDeviceDpi.
        if (HasDeviceDpi)
        {
            HookDpiChanged();
        }

        // Releases the toast timer when the form closes.
        FormClosed += (_, _) => DisposeToastTimer();
    }

    // O Windows Forms do Mono não tem DpiChanged nem DeviceDpi: cada uso fica num método próprio, chamado só onde existem.
    private static readonly bool HasDeviceDpi = typeof(Control).GetProperty("DeviceDpi") is not null;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void HookDpiChanged() => DpiChanged += (_, _) => LayoutHostedApps();

    /// <summary>
    /// Only called when HasDeviceDpi is true; the value feeds the dimension resolution in
    /// LayoutHostedApps.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private int ReadDeviceDpi() => _hostContainerPanel.DeviceDpi;

    public void NotifyTrayUpdatePrinterMenu()
    {
        _onUpdatePrinterMenu?.Invoke();
    }

    public void NotifyTrayUpdateAutoStartMenu()
    {
        _onUpdateAutoStartMenu?.Invoke();
    }

    /// <summary>
    /// Returns null for an unknown id; the lookup ignores case.
    /// </summary>
    internal WebView2? FindWebView(string appId)
    {
        return _hostedApps.TryGetValue(appId, out HostedWebApp? h) ? h.WebView : null;
    }

    /// <summary>
    /// async void because it is an event handler; TryBootstrapFromRemoteSettingsAsync catches
    /// everything, and ConfigureAwait(true) keeps the control work after the await on the UI
    /// thread.
    /// </summary>
    private async void MainForm_Load(object? sender, EventArgs e)
    {
        await TryBootstrapFromRemoteSettingsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Any exception, whether from loading or from building the shell, ends in the failure panel.
    /// The panel is removed before the build so it does not cover the new shell.
    /// </summary>
    private async Task TryBootstrapFromRemoteSettingsAsync()
    {
        try
        {
            DashboardSettingsDocument document =
                await SettingsLoader.LoadAsync(SharedHttp, DefaultRemoteSettingsUrl, CancellationToken.None).ConfigureAwait(true);
            RemoveInitFailurePanel();
            await BootstrapShellFromDocumentAsync(document).ConfigureAwait(true);
        }
        catch
        {
            ShowInitFailurePanel();
        }
    }

    /// <summary>
    /// Returns at once when there is no panel. The three fields are cleared even if removal or
    /// disposal throws, so the next ShowInitFailurePanel builds fresh controls.
    /// </summary>
    private void RemoveInitFailurePanel()
    {
        if (_initFailurePanel is null)
        {
            return;
        }

        try
        {
            if (_hostContainerPanel.Controls.Contains(_initFailurePanel))
            {
                _hostContainerPanel.Controls.Remove(_initFailurePanel);
            }

            _initFailurePanel.Dispose();
        }
        catch
        {
            // ignore
        }

        _initFailurePanel = null;
        _initFailureLabel = null;
        _initFailureRetryButton = null;
    }

    /// <summary>
    /// Falha no settings remoto inicial: mostra a mesma UI laranja da splash com mensagem reduzida e botão,
    /// sem WebViews nem erro Load failed.
    /// </summary>
    private void ShowInitFailurePanel()
    {
        // The panel is built once and kept; on every call below, the message and button state are
        // reset and the panel is raised again.
        if (_initFailurePanel is null)
        {
            Panel panel = new()
            {
                Dock = DockStyle.Fill,
                BackColor = SplashBrandOrange,
                Name = "initFailurePanel",
            };
            Label label = new()
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12f, FontStyle.Regular),
                UseMnemonic = false,
            };
            Button retry = new()
            {
                Text = "Tentar novamente",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(16, 8, 16, 8),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = SplashBrandOrange,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 10f, FontStyle.Regular),
            };
            retry.FlatAppearance.BorderColor = Color.White;
            panel.Controls.Add(label);
            panel.Controls.Add(retry);
            // Adds the logo when it can be rendered and centres logo, label and button; label and
            // button are then raised above the logo PictureBox.
            AttachSplashLayout(panel, label, actionButton: retry);
            label.BringToFront();
            retry.BringToFront();
            // The button is disabled during the load so clicks cannot start parallel loads. On
            // success the panel holding this button is disposed before the shell is built. On
            // failure the fixed message returns and the button is re-enabled; each text change
            // re-runs the layout through TextChanged.
            retry.Click += async (_, _) =>
            {
                retry.Enabled = false;
                label.Text = "Conectando...";
                try
                {
                    DashboardSettingsDocument document =
                        await SettingsLoader.LoadAsync(SharedHttp, DefaultRemoteSettingsUrl, CancellationToken.None)
                            .ConfigureAwait(true);
                    RemoveInitFailurePanel();
                    await BootstrapShellFromDocumentAsync(document).ConfigureAwait(true);
                }
                catch
                {
                    label.Text = InitFailureUserMessage;
                    retry.Enabled = true;
                }
            };
            _initFailurePanel = panel;
            _initFailureLabel = label;
            _initFailureRetryButton = retry;
            // Added last and raised so it covers anything already in the container.
            _hostContainerPanel.Controls.Add(panel);
            panel.BringToFront();
        }

        _initFailureLabel!.Text = InitFailureUserMessage;
        if (_initFailureRetryButton is not null)
        {
            _initFailureRetryButton.Enabled = true;
        }

        _initFailurePanel.BringToFront();
    }

    /// <summary>
    /// Accepts "prod", "dev", "local" in any case, or an http(s) URL; null becomes an empty string,
    /// which ResolveSettingsUrl rejects with a warning. The async work is started without awaiting,
    /// through BeginInvoke when the caller is off the UI thread.
    /// </summary>
    public void SetEnv(string envOrUrl)
    {
        string token = envOrUrl ?? "";
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() =>
            {
                _ = SetEnvironmentCoreAsync(token);
            }));
            return;
        }

        _ = SetEnvironmentCoreAsync(token);
    }

    /// <summary>
    /// The early return at the gate comes before the try, so only an acquired gate is released; the
    /// finally also releases it on the warning returns inside.
    /// </summary>
    private async Task SetEnvironmentCoreAsync(string envOrUrl)
    {
        if (!await _settingsReloadGate.WaitAsync(0).ConfigureAwait(true))
        {
            return;
        }

        try
        {
            string? primaryUrl = ResolveSettingsUrl(envOrUrl.Trim());
            if (string.IsNullOrEmpty(primaryUrl))
            {
                MessageBox.Show(
                    "Ambiente ou URL inválida. Use prod, dev, local ou uma URL http(s) do settings.json.",
                    "PrivaTo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            DashboardSettingsDocument document;
            try
            {
                document = await SettingsLoader.LoadFromPrimaryUrlAsync(SharedHttp, primaryUrl, CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Não foi possível carregar o settings deste ambiente:\n{ex.Message}",
                    "PrivaTo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The current shell is torn down only after the new document has loaded, so a bad URL
            // or a failed load leaves the running apps in place.
            TearDownShell();
            await BootstrapShellFromDocumentAsync(document).ConfigureAwait(true);
        }
        finally
        {
            _settingsReloadGate.Release();
        }
    }

    private static string? ResolveSettingsUrl(string envOrUrl)
    {
        if (string.IsNullOrWhiteSpace(envOrUrl))
        {
            return null;
        }

        envOrUrl = envOrUrl.Trim();
        if (RemoteSettingsUrlsByEnv.TryGetValue(envOrUrl, out string? mapped))
        {
            return mapped;
        }

        if (envOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            envOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return envOrUrl;
        }

        return null;
    }

    /// <summary>
    /// Drops entries with a blank id or url, then keeps the first entry per id, ignoring case, in
    /// document order. Example: ids [a, A, b] give [a, b], keeping the first "a" entry.
    /// </summary>
    private static List<DashboardAppEntry> BuildUniqueAppEntries(DashboardSettingsDocument document)
    {
        List<DashboardAppEntry> allApps = document.Apps
            .Where(a => !string.IsNullOrWhiteSpace(a.Id) && !string.IsNullOrWhiteSpace(a.Url))
            .ToList();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<DashboardAppEntry> unique = new();
        foreach (DashboardAppEntry entry in allApps)
        {
            if (seen.Add(entry.Id))
            {
                unique.Add(entry);
            }
        }

        return unique;
    }

    /// <summary>
    /// Needs at least one valid entry; with none, only an error box appears and nothing is built.
    /// </summary>
    private async Task BootstrapShellFromDocumentAsync(DashboardSettingsDocument document)
    {
        List<DashboardAppEntry> ordered = BuildUniqueAppEntries(document);
        if (ordered.Count == 0)
        {
            MessageBox.Show(
                "settings.json não contém apps válidos (id e url obrigatórios).",
                "PrivaTo",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return;
        }

        // The splash waits for the first visible entry in document order, else for the first
        // entry.
        _splashAppId = ordered.FirstOrDefault(a => a.View.Visibled)?.Id ?? ordered[0].Id;

        _splashPanel = CreateSplashPanel();
        _hostContainerPanel.Controls.Add(_splashPanel);
        _splashPanel.BringToFront();

        // ??= keeps one host object for the life of the form.
        _hostBridge ??= new DotNetCommunication(this);

        // Created in ascending ZIndex (OrderBy is stable, so ties keep document order), and each
        // creation is awaited, so apps start one at a time. Afterwards panels are stacked by
        // ZIndex, the splash is raised over them and the layout runs once over the final set.
        foreach (DashboardAppEntry entry in ordered.OrderBy(a => a.View.ZIndex))
        {
            await CreateHostedAppAsync(entry).ConfigureAwait(true);
        }

        ReorderHostedPanelsByZIndex();
        _splashPanel?.BringToFront();
        LayoutHostedApps();
    }

    /// <summary>
    /// Removes every hosted app and then the splash; the toast and the init failure panel are left
    /// as they are.
    /// </summary>
    private void TearDownShell()
    {
        TearDownHostedApps();
        if (_splashPanel is not null)
        {
            try
            {
                if (_hostContainerPanel.Controls.Contains(_splashPanel))
                {
                    _hostContainerPanel.Controls.Remove(_splashPanel);
                }

                _splashPanel.Dispose();
            }
            catch
            {
                // ignore
            }

            _splashPanel = null;
        }
    }

    /// <summary>
    /// Iterates a copy of the values. The WebView and the panel each sit in their own try, so one
    /// failure does not stop the rest, and the dictionary is cleared last.
    /// </summary>
    private void TearDownHostedApps()
    {
        foreach (HostedWebApp h in _hostedApps.Values.ToList())
        {
            try
            {
                h.WebView.Dispose();
            }
            catch
            {
                // ignore
            }

            try
            {
                if (_hostContainerPanel.Controls.Contains(h.HostPanel))
                {
                    _hostContainerPanel.Controls.Remove(h.HostPanel);
                }

                h.HostPanel.Dispose();
            }
            catch
            {
                // ignore
            }
        }

        _hostedApps.Clear();
    }

    /// <summary>
    /// Panel and WebView enter the container and _hostedApps before the async WebView start, so
    /// layout and id lookups already see the app while it loads.
    /// </summary>
    private async Task CreateHostedAppAsync(DashboardAppEntry entry)
    {
        Panel hostPanel = new()
        {
            Name = $"panel_{entry.Id}",
            Visible = entry.View.Visibled,
        };
        WebView2 webView = new()
        {
            Name = $"webview_{entry.Id}",
            Dock = DockStyle.Fill,
        };
        hostPanel.Controls.Add(webView);
        _hostContainerPanel.Controls.Add(hostPanel);

        HostedWebApp hosted = new()
        {
            Id = entry.Id,
            Config = entry,
            HostPanel = hostPanel,
            WebView = webView,
        };
        // The indexer overwrites rather than throwing; BuildUniqueAppEntries already leaves one
        // entry per id.
        _hostedApps[entry.Id] = hosted;

        // Each id gets its own user data folder under local application data, so browser data such
        // as cookies and storage is kept apart per app.
        string userData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelteVo",
            UserDataFolderNameForApp(entry.Id));
        CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userData);
        await webView.EnsureCoreWebView2Async(env);

        // Added before Navigate so the first page already has the host object the bootstrap script
        // reads.
        webView.CoreWebView2.AddHostObjectToScript("DotNetCommunication", _hostBridge!);

        webView.CoreWebView2.NavigationCompleted += async (_, args) =>
        {
            if (!args.IsSuccess)
            {
                return;
            }

            await OnNavigationCompletedInjectAsync(hosted, entry);
            // Runs on every successful navigation, including later page loads, so scripts are
            // injected again each time. Only the splash app hides the splash, after its injection,
            // while a failed navigation skips both steps.
            if (string.Equals(entry.Id, _splashAppId, StringComparison.Ordinal))
            {
                BeginInvoke(new Action(HideSplash));
            }
        };

        webView.CoreWebView2.Navigate(entry.Url);
    }

    /// <summary>
    /// Two ids, matched without case, map to fixed folder names. Other ids keep only letters,
    /// digits, '-' and '_'. Example: "my app!" gives "WebView_myapp" and "!!!" gives "WebView_app".
    /// </summary>
    private static string UserDataFolderNameForApp(string id)
    {
        if (string.Equals(id, "privato", StringComparison.OrdinalIgnoreCase))
        {
            return "DashboardWebView";
        }

        if (string.Equals(id, "WhatsApp", StringComparison.OrdinalIgnoreCase))
        {
            return "WhatsAppWebView";
        }

        string safe = new([.. id.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_')]);
        return string.IsNullOrEmpty(safe) ? "WebView_app" : $"WebView_{safe}";
    }

    /// <summary>
    /// Order matters: the bootstrap functions are defined first, then each inject script runs in
    /// list order, then handleEvents is called if a script defined it. A failure in any step is
    /// logged to the console and does not stop the steps after it.
    /// </summary>
    private async Task OnNavigationCompletedInjectAsync(HostedWebApp hosted, DashboardAppEntry entry)
    {
        try
        {
            await hosted.WebView.CoreWebView2.ExecuteScriptAsync(BootstrapScript);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Bootstrap inject failed: " + ex.Message);
        }

        foreach (string injectUrl in entry.Inject)
        {
            if (string.IsNullOrWhiteSpace(injectUrl))
            {
                continue;
            }

            try
            {
                string? js = await FetchInjectScriptAsync(injectUrl.Trim());
                if (string.IsNullOrEmpty(js))
                {
                    Console.WriteLine("Inject vazio ou falhou: " + injectUrl);
                    continue;
                }

                await hosted.WebView.CoreWebView2.ExecuteScriptAsync(js);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Inject erro {injectUrl}: " + ex.Message);
            }
        }

        try
        {
            await hosted.WebView.CoreWebView2.ExecuteScriptAsync("if (typeof handleEvents==='function'){ handleEvents(); }");
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Tries the network first, using the URL as rewritten by HttpCacheBuster.AppendToHttpUrl. Any
    /// failure there, such as a non-success status or a timeout, leads to a file of the same name
    /// in the inject folder beside the executable. Example: a URL whose path ends in
    /// /scripts/app.js falls back to BaseDirectory/inject/app.js. Returns null when both fail.
    /// </summary>
    private static async Task<string?> FetchInjectScriptAsync(string absoluteUrl)
    {
        try
        {
            string withBust = HttpCacheBuster.AppendToHttpUrl(absoluteUrl);
            using HttpResponseMessage response = await SharedHttp.GetAsync(withBust);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
        catch
        {
            try
            {
                Uri uri = new(absoluteUrl, UriKind.Absolute);
                string fileName = uri.AbsolutePath.Split('/').LastOrDefault() ?? "";
                fileName = fileName.Split('?')[0];
                // A path ending in '/' yields an empty name and therefore no local fallback.
                if (string.IsNullOrEmpty(fileName))
                {
                    return null;
                }

                string localPath = Path.Combine(AppContext.BaseDirectory, "inject", fileName);
                if (File.Exists(localPath))
                {
                    return await File.ReadAllTextAsync(localPath);
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }
    }

    /// <summary>
    /// Skips work when no app exists or the container has no area. The x and width of each panel
    /// are resolved against the container's client width, and the y and height against its client
    /// height.
    /// </summary>
    private void LayoutHostedApps()
    {
        if (_hostedApps.Count == 0)
        {
            return;
        }

        Size client = _hostContainerPanel.ClientSize;
        if (client.Width < 1 || client.Height < 1)
        {
            return;
        }

        // dpi is 0 where DeviceDpi does not exist; the reflection check keeps ReadDeviceDpi from
        // being called there.
        int dpi = HasDeviceDpi ? ReadDeviceDpi() : 0;
        foreach (HostedWebApp h in _hostedApps.Values)
        {
            DashboardViewConfig v = h.Config.View;
            int pw = ViewLayoutCalculator.ResolveWidth(v.Width, client.Width, dpi);
            int ph = ViewLayoutCalculator.ResolveHeight(v.Height, client.Height, dpi);
            int px = ViewLayoutCalculator.ResolveWidth(v.X, client.Width, dpi);
            int py = ViewLayoutCalculator.ResolveHeight(v.Y, client.Height, dpi);
            h.HostPanel.SetBounds(px, py, pw, ph);
        }
    }

    /// <summary>
    /// Brings panels to front in ascending ZIndex, so the highest ends on top; equal values keep
    /// the order in which the values are enumerated. This also lifts the panels over the splash and
    /// toast, which is why callers raise the splash again afterwards.
    /// </summary>
    private void ReorderHostedPanelsByZIndex()
    {
        foreach (HostedWebApp h in _hostedApps.Values.OrderBy(a => a.Config.View.ZIndex))
        {
            h.HostPanel.BringToFront();
        }
    }

    /// <summary>
    /// Returns the first property whose name matches without case; the callers first check that
    /// root is an object.
    /// </summary>
    private static bool TryGetJsonPropertyInsensitive(JsonElement root, string name, out JsonElement value)
    {
        value = default;
        foreach (JsonProperty prop in root.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only numbers and strings reach DimensionSpecParser; other kinds leave the field unchanged.
    /// </summary>
    private static bool IsJsonDimensionValue(JsonElement el) =>
        el.ValueKind is JsonValueKind.Number or JsonValueKind.String;

    /// <summary>Atualiza x, y, width, height, zIndex e visibled do app, sem trocar URL/inject.</summary>
    public void SetAppViewLayout(string appId, string layoutJson)
    {
        // Changes the app's DashboardViewConfig in place, so later resize and DPI layouts keep the
        // new values. An unknown id, blank JSON, JSON that fails to parse or a root that is not an
        // object change nothing.
        if (!_hostedApps.TryGetValue(appId, out HostedWebApp? hosted))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(layoutJson))
        {
            return;
        }

        bool layoutSpecifiesVisibled = false;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(layoutJson);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            DashboardViewConfig v = hosted.Config.View;
            // Each dimension is parsed on its own; a JsonException from one leaves that field as
            // it was while the others still apply.
            if (TryGetJsonPropertyInsensitive(root, "x", out JsonElement x) && IsJsonDimensionValue(x))
            {
                try
                {
                    v.X = DimensionSpecParser.Parse(x);
                }
                catch (JsonException)
                {
                }
            }

            if (TryGetJsonPropertyInsensitive(root, "y", out JsonElement y) && IsJsonDimensionValue(y))
            {
                try
                {
                    v.Y = DimensionSpecParser.Parse(y);
                }
                catch (JsonException)
                {
                }
            }

            if (TryGetJsonPropertyInsensitive(root, "width", out JsonElement wj) && IsJsonDimensionValue(wj))
            {
                try
                {
                    v.Width = DimensionSpecParser.Parse(wj);
                }
                catch (JsonException)
                {
                }
            }

            if (TryGetJsonPropertyInsensitive(root, "height", out JsonElement hj) && IsJsonDimensionValue(hj))
            {
                try
                {
                    v.Height = DimensionSpecParser.Parse(hj);
                }
                catch (JsonException)
                {
                }
            }

            // Takes a number that fits in int or an integer string in invariant culture, e.g. 3 or
            // "3"; 2.5 or "abc" are ignored.
            if (TryGetJsonPropertyInsensitive(root, "zIndex", out JsonElement zi) && zi.ValueKind != JsonValueKind.Null)
            {
                if (zi.ValueKind == JsonValueKind.Number && zi.TryGetInt32(out int zn))
                {
                    v.ZIndex = zn;
                }
                else if (zi.ValueKind == JsonValueKind.String &&
                         int.TryParse(zi.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int zp))
                {
                    v.ZIndex = zp;
                }
            }

            // Strings go through bool.TryParse, so "true" and "False" work and other text keeps
            // the current value. The flag is set whenever the property is present and not null,
            // even when the value was kept.
            if (TryGetJsonPropertyInsensitive(root, "visibled", out JsonElement vis) && vis.ValueKind != JsonValueKind.Null)
            {
                v.Visibled = vis.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.String => bool.TryParse(vis.GetString(), out bool vb) ? vb : v.Visibled,
                    _ => v.Visibled,
                };
                layoutSpecifiesVisibled = true;
            }
        }
        catch (JsonException)
        {
            return;
        }

        // Parsing and the config change run on the caller's thread; only the control updates are
        // marshalled.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(ApplyLayout));
        }
        else
        {
            ApplyLayout();
        }

        // Visibility is applied only when the JSON named it, so an update that only changes size
        // does not show a hidden panel. A splash still showing is raised above the reordered
        // panels.
        void ApplyLayout()
        {
            if (layoutSpecifiesVisibled)
            {
                hosted.HostPanel.Visible = hosted.Config.View.Visibled;
            }

            LayoutHostedApps();
            ReorderHostedPanelsByZIndex();
            if (_splashPanel is { Visible: true })
            {
                _splashPanel.BringToFront();
            }
        }
    }

    /// <summary>
    /// Hides the splash instead of disposing it, so TearDownShell can still remove and dispose it;
    /// it returns early once the splash is disposed.
    /// </summary>
    private void HideSplash()
    {
        if (_splashPanel is null || _splashPanel.IsDisposed)
        {
            return;
        }

        _splashPanel.Visible = false;
        _splashPanel.SendToBack();
    }

    /// <summary>
    /// Builds only the orange panel and its "Carregando..." label; AttachSplashLayout adds the logo
    /// when one renders and centres the controls.
    /// </summary>
    private static Panel CreateSplashPanel()
    {
        Panel panel = new()
        {
            Dock = DockStyle.Fill,
            BackColor = SplashBrandOrange,
            Name = "splashPanel",
        };
        Label label = new()
        {
            Text = "Carregando...",
            AutoSize = true,
            Font = new Font("Segoe UI", 12f, FontStyle.Regular),
            ForeColor = Color.White,
            Anchor = AnchorStyles.None,
        };
        panel.Controls.Add(label);
        AttachSplashLayout(panel, label);
        label.BringToFront();
        return panel;
    }

    /// <summary>
    /// Returns null when the SVG cannot be opened or drawn, and the splash then shows no logo. The
    /// 32-bit ARGB bitmap is cleared to transparent so the orange panel shows around the drawing;
    /// the caller keeps the bitmap.
    /// </summary>
    private static Bitmap? TryRenderSvgLogoTransparent(string logoPath, int width, int height)
    {
        try
        {
            SvgDocument document = SvgDocument.Open<SvgDocument>(logoPath, new SvgOptions());
            Bitmap bmp = new(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            bmp.SetResolution(96f, 96f);
            using Graphics g = Graphics.FromImage(bmp);
            g.Clear(Color.Transparent);
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            document.Draw(g, new SizeF(width, height));
            return bmp;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Adds an optional logo and positions logo, label and optional button, with four cases: logo
    /// and button, logo only, button only, label only. The layout re-runs on resize, text change
    /// and handle creation.
    /// </summary>
    private static void AttachSplashLayout(Panel panel, Label messageLabel, Button? actionButton = null)
    {
        PictureBox? pictureBox = null;
        string logoPath = Path.Combine(AppContext.BaseDirectory, "resources", "logo.svg");
        if (File.Exists(logoPath))
        {
            const int LogoWidthPx = 260;
            const double LogoHeight = 79.71314239501953;

            // Rounded to whole pixels for the bitmap and the PictureBox height, giving 80.
            int logoHPx = (int)Math.Round(LogoHeight);
            Bitmap? bitmap = TryRenderSvgLogoTransparent(logoPath, LogoWidthPx, logoHPx);
            if (bitmap is not null)
            {
                pictureBox = new PictureBox
                {
                    Image = bitmap,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Size = new Size(LogoWidthPx, logoHPx),
                    BackColor = Color.Transparent,
                    Anchor = AnchorStyles.None,
                };
                panel.Controls.Add(pictureBox);
            }
        }

        void LayoutInPanel()
        {
            int pw = panel.ClientSize.Width;
            int ph = panel.ClientSize.Height;
            if (pictureBox is not null && actionButton is not null)
            {
                // The label is as wide as the panel minus 48, at least the logo width and at most
                // 480. Example with a 260-px logo: pw 1000 gives min(480, max(260, 952)) = 480; pw
                // 200 gives 260.
                int maxLabelW = Math.Min(480, Math.Max(pictureBox.Width, pw - 48));
                messageLabel.AutoSize = false;
                messageLabel.TextAlign = ContentAlignment.MiddleCenter;
                messageLabel.Width = maxLabelW;
                int textH = TextRenderer.MeasureText(
                        messageLabel.Text,
                        messageLabel.Font,
                        new Size(maxLabelW, int.MaxValue),
                        TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl)
                    .Height;
                // Fits the wrapped text plus 8 px, but never less than one line of the font.
                messageLabel.Height = Math.Max(textH + 8, messageLabel.Font.Height + 4);
                int totalH = pictureBox.Height + 16 + messageLabel.Height + 20 + actionButton.Height;
                // Logo, a 16-px gap, label, a 20-px gap and button are centred as one block that
                // starts at least 24 px from the top. Example: ph 600, logo 80, label 50, button
                // 40 give totalH 206 and startY 197.
                int startY = Math.Max(24, (ph - totalH) / 2);
                pictureBox.Left = (pw - pictureBox.Width) / 2;
                pictureBox.Top = startY;
                messageLabel.Left = (pw - messageLabel.Width) / 2;
                messageLabel.Top = pictureBox.Bottom + 16;
                actionButton.Left = (pw - actionButton.Width) / 2;
                actionButton.Top = messageLabel.Bottom + 20;
            }
            else if (pictureBox is not null)
            {
                pictureBox.Left = (pw - pictureBox.Width) / 2;
                // The logo sits 30 px above centre, with the label 16 px under it.
                pictureBox.Top = (ph - pictureBox.Height) / 2 - 30;
                messageLabel.Left = (pw - messageLabel.Width) / 2;
                messageLabel.Top = pictureBox.Bottom + 16;
            }
            else if (actionButton is not null)
            {
                // Without a logo the label width is held between 260 and 480 px.
                int maxLabelW = Math.Min(480, Math.Max(260, pw - 48));
                messageLabel.AutoSize = false;
                messageLabel.TextAlign = ContentAlignment.MiddleCenter;
                messageLabel.Width = maxLabelW;
                int textH = TextRenderer.MeasureText(
                        messageLabel.Text,
                        messageLabel.Font,
                        new Size(maxLabelW, int.MaxValue),
                        TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl)
                    .Height;
                messageLabel.Height = Math.Max(textH + 8, messageLabel.Font.Height + 4);
                int totalH = messageLabel.Height + 20 + actionButton.Height;
                int startY = Math.Max(24, (ph - totalH) / 2);
                messageLabel.Left = (pw - messageLabel.Width) / 2;
                messageLabel.Top = startY;
                actionButton.Left = (pw - actionButton.Width) / 2;
                actionButton.Top = messageLabel.Bottom + 20;
            }
            else
            {
                // Clamped at 0, so a label larger than the panel stays at the top-left instead of
                // moving to negative positions.
                messageLabel.Left = Math.Max(0, (pw - messageLabel.Width) / 2);
                messageLabel.Top = Math.Max(0, (ph - messageLabel.Height) / 2);
            }
        }

        // HandleCreated gives the first layout, and TextChanged re-measures when the retry handler
        // swaps messages.
        panel.Resize += (_, _) => LayoutInPanel();
        messageLabel.TextChanged += (_, _) => LayoutInPanel();
        panel.HandleCreated += (_, _) => LayoutInPanel();
    }

    /// <summary>
    /// Shows the panel, restores ZIndex order, then raises this panel above all others whatever its
    /// ZIndex; a splash still showing stays on top, and Activate brings the form forward. The id
    /// lookup runs on the caller's thread, and the control work is marshalled when needed.
    /// </summary>
    public void BringTheAppToFront(string appId)
    {
        if (!_hostedApps.TryGetValue(appId, out HostedWebApp? h))
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(new Action(() =>
            {
                h.HostPanel.Visible = true;
                ReorderHostedPanelsByZIndex();
                h.HostPanel.BringToFront();
                if (_splashPanel is { Visible: true })
                {
                    _splashPanel.BringToFront();
                }

                Activate();
            }));
            return;
        }

        h.HostPanel.Visible = true;
        ReorderHostedPanelsByZIndex();
        h.HostPanel.BringToFront();
        if (_splashPanel is { Visible: true })
        {
            _splashPanel.BringToFront();
        }

        Activate();
    }

    /// <summary>
    /// Leaves the stored Visibled value unchanged, so a later SetAppViewLayout without "visibled"
    /// keeps the panel hidden.
    /// </summary>
    public void HideApp(string appId)
    {
        if (!_hostedApps.TryGetValue(appId, out HostedWebApp? h))
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => h.HostPanel.Visible = false));
            return;
        }

        h.HostPanel.Visible = false;
    }

    /// <summary>
    /// Like HideApp, this changes only the panel, not the stored Visibled value.
    /// </summary>
    public void ShowApp(string appId)
    {
        if (!_hostedApps.TryGetValue(appId, out HostedWebApp? h))
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => h.HostPanel.Visible = true));
            return;
        }

        h.HostPanel.Visible = true;
    }

    /// <summary>Toast no rodapé do shell (global). <paramref name="durationMs"/> é limitado entre 800 ms e 120 s.</summary>
    public void ShowAppMessage(string message, int durationMs = 4000)
    {
        // The 4000 ms default matches the default used by the bootstrap script's showAppMessage.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => ShowAppMessageCore(message, durationMs)));
            return;
        }

        ShowAppMessageCore(message, durationMs);
    }

    private void OnToastTimerTick(object? sender, EventArgs e)
    {
        HideAppMessage();
    }

    /// <summary>
    /// Stops the timer and detaches its handler, so each message fires once; the panel is hidden
    /// rather than removed, so it can be reused.
    /// </summary>
    private void HideAppMessage()
    {
        if (_toastTimer is not null)
        {
            _toastTimer.Stop();
            _toastTimer.Tick -= OnToastTimerTick;
        }

        if (_toastPanel is { IsDisposed: false })
        {
            _toastPanel.Visible = false;
        }
    }

    /// <summary>
    /// A blank message hides the current toast. The panel docks to the bottom of the container on
    /// first use, and a splash still showing stays above it.
    /// </summary>
    private void ShowAppMessageCore(string message, int durationMs)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            HideAppMessage();
            return;
        }

        // Example: 100 becomes 800 and 500000 becomes 120000.
        durationMs = Math.Clamp(durationMs, 800, 120000);

        if (_toastPanel is null || _toastPanel.IsDisposed)
        {
            _toastPanel = new Panel
            {
                Name = "toastPanel",
                Height = 52,
                Dock = DockStyle.Bottom,
                BackColor = Color.FromArgb(45, 45, 48),
                Padding = new Padding(16, 0, 16, 0),
                Visible = false,
            };
            _toastLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                ForeColor = Color.WhiteSmoke,
                Font = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                UseMnemonic = false,
            };
            _toastPanel.Controls.Add(_toastLabel);
            _hostContainerPanel.Controls.Add(_toastPanel);
        }

        _toastLabel!.Text = message.Trim();
        _toastPanel.Visible = true;
        _toastPanel.BringToFront();
        if (_splashPanel is { Visible: true })
        {
            _splashPanel.BringToFront();
        }

        _toastTimer ??= new System.Windows.Forms.Timer
        {
            Interval = durationMs,
        };

        // Removing the handler before adding it keeps exactly one Tick subscription. Stop, a new
        // Interval and Start restart the countdown, so the newest message gets its full duration.
        _toastTimer.Stop();
        _toastTimer.Tick -= OnToastTimerTick;
        _toastTimer.Tick += OnToastTimerTick;
        _toastTimer.Interval = durationMs;
        _toastTimer.Start();
    }

    /// <summary>
    /// Returns early once the timer is already null, so calling it again does nothing.
    /// </summary>
    private void DisposeToastTimer()
    {
        if (_toastTimer is null)
        {
            return;
        }

        _toastTimer.Stop();
        _toastTimer.Tick -= OnToastTimerTick;
        _toastTimer.Dispose();
        _toastTimer = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components is not null))
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Creates the single docked container that holds every other panel; the form starts maximised
    /// and loads app.ico from the resources folder beside the executable.
    /// </summary>
    private void InitializeComponent()
    {
        _hostContainerPanel = new Panel();
        SuspendLayout();
        _hostContainerPanel.Dock = DockStyle.Fill;
        _hostContainerPanel.Location = new Point(0, 0);
        _hostContainerPanel.Name = "_hostContainerPanel";
        _hostContainerPanel.Size = new Size(1024, 512);
        _hostContainerPanel.TabIndex = 0;
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1024, 512);
        Controls.Add(_hostContainerPanel);
        Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "resources", "app.ico"));
        KeyPreview = true;
        Name = "MainForm";
        Text = "PelteVo";
        WindowState = FormWindowState.Maximized;
        ResumeLayout(false);
    }

    /// <summary>
    /// Ties an app id to its settings entry and its controls; Config is the same object that
    /// SetAppViewLayout changes in place.
    /// </summary>
    private sealed class HostedWebApp
    {
        public required string Id { get; init; }

        public required DashboardAppEntry Config { get; init; }

        public required Panel HostPanel { get; init; }

        public required WebView2 WebView { get; init; }
    }
}
