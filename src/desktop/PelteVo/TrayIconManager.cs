/*
 * Owns the notification-area icon, its context menu, a hidden form that anchors the message loop,
 * and the main window. Program calls Initialize on the UI thread, runs the message loop on
 * HiddenForm and calls Cleanup after it ends. Initialize builds the menu, signals the ready event,
 * starts a background named-pipe listener that brings the main window forward when another launch
 * sends "show", and starts the delayed Velopack update check. Work coming from other threads is
 * marshaled to the UI thread through BeginInvoke on the hidden form. Closing the main window only
 * hides it; leaving goes through the exit item, which cancels the shared token.
 */
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace PelteVo;

public class TrayIconManager
{
    private const string TooltipPrefix = "PelteVo";

    /// <summary>
    /// Shared with Program; cancelling it ends the pipe listener loop and is passed to the update
    /// runner.
    /// </summary>
    private readonly CancellationTokenSource _appClosing;
    /// <summary>
    /// Set once the icon and menu exist; this class only sets it and never waits on it.
    /// </summary>
    private readonly ManualResetEventSlim _trayReady;

    private System.Windows.Forms.NotifyIcon? _notifyIcon;
    private System.Windows.Forms.ContextMenuStrip? _contextMenu;
    private System.Windows.Forms.ToolStripMenuItem? _openWindowItem;
    private System.Windows.Forms.ToolStripMenuItem? _printerSubmenuItem;
    private System.Windows.Forms.ToolStripMenuItem? _autoStartItem;
    private System.Windows.Forms.ToolStripMenuItem? _checkUpdatesItem;
    private System.Windows.Forms.ToolStripMenuItem? _exitItem;

    /// <summary>
    /// Created lazily by HiddenForm; it owns the message boxes and is the control other threads
    /// invoke onto.
    /// </summary>
    private System.Windows.Forms.Form? _hiddenForm;
    private MainForm? _mainForm;
    private Task? _pipeServerTask;

    public TrayIconManager(CancellationTokenSource appClosing, ManualResetEventSlim trayReady)
    {
        _appClosing = appClosing ?? throw new ArgumentNullException(nameof(appClosing));
        _trayReady = trayReady ?? throw new ArgumentNullException(nameof(trayReady));
    }

    public System.Windows.Forms.Form HiddenForm
    {
        get
        {
            // Recreated when disposed, so callers never receive a disposed form; zero size, zero
            // opacity, no border, no taskbar entry and a far negative location keep it from being
            // seen.
            if (_hiddenForm is null || _hiddenForm.IsDisposed)
            {
                _hiddenForm = new System.Windows.Forms.Form()
                {
                    ShowInTaskbar = false,
                    WindowState = System.Windows.Forms.FormWindowState.Minimized,
                    FormBorderStyle = System.Windows.Forms.FormBorderStyle.None,
                    Size = new System.Drawing.Size(0, 0),
                    Opacity = 0d,
                    StartPosition = System.Windows.Forms.FormStartPosition.Manual,
                    Location = new System.Drawing.Point(-32000, -32000)
                };
            }

            return _hiddenForm;
        }
    }

    public void Initialize()
    {
        // Load runs before BuildTooltip and UpdatePrinterMenu so both show the saved choice rather
        // than the first-printer fallback.
        PrinterState.Load();
        var icon = LoadIcon();
        _notifyIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = icon,
            Visible = true,
            Text = BuildTooltip()
        };

        _contextMenu = new System.Windows.Forms.ContextMenuStrip();
        // Rebuilt on every open so newly installed printers and auto-start changes made elsewhere
        // show up.
        _contextMenu.Opening += (_, _) =>
        {
            UpdatePrinterMenu();
            UpdateAutoStartMenu();
        };

        _openWindowItem = new System.Windows.Forms.ToolStripMenuItem("Abrir PelteVo", null, (_, _) => ShowMainForm());
        _contextMenu.Items.Add(_openWindowItem);
        _contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        // Impressora
        _printerSubmenuItem = new System.Windows.Forms.ToolStripMenuItem("Selecionar Impressora");
        _contextMenu.Items.Add(_printerSubmenuItem);
        _contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        // Auto start
        _autoStartItem = new System.Windows.Forms.ToolStripMenuItem("Iniciar com o Windows", null, (_, _) => ToggleAutoStart());
        _contextMenu.Items.Add(_autoStartItem);

        // Atualizações (Velopack: releases.win.json no feed configurado)
        _checkUpdatesItem = new System.Windows.Forms.ToolStripMenuItem("Verificar atualizações", null, (_, _) => OnCheckForUpdatesClicked());
        _contextMenu.Items.Add(_checkUpdatesItem);

        _contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        // Sair
        _exitItem = new System.Windows.Forms.ToolStripMenuItem("Sair", null, (_, _) => ExitApplication());
        _contextMenu.Items.Add(_exitItem);

        _notifyIcon.ContextMenuStrip = _contextMenu;
        _notifyIcon.DoubleClick += (_, _) => ShowMainForm();

        // Filled once at startup too, so the submenu and check mark are correct before the first
        // Opening event.
        UpdatePrinterMenu();
        UpdateAutoStartMenu();

        try
        {
            _notifyIcon.ShowBalloonTip(3000, "PrivaTo", "Dashboard iniciado.", System.Windows.Forms.ToolTipIcon.Info);
        }
        catch
        {
            // Diagnóstico opcional; no Windows 11 às vezes é suprimido pelo sistema.
        }

        // Set after the icon and menu are wired and before background work starts.
        _trayReady.Set();

        // The listener runs on a thread-pool thread; the task is only kept as a reference and is
        // never awaited.
        _pipeServerTask = Task.Run(RunShowWindowPipeServer);
        VelopackUpdateRunner.StartDelayedBackgroundCheck(_appClosing.Token, ShowUpdateDownloadedBalloon);
        // The main window is shown right at startup, not only on demand.
        ShowMainForm();
    }

    private void OnCheckForUpdatesClicked()
    {
        // The returned task is discarded, so the click handler returns at once while the check
        // continues.
        _ = CheckForUpdatesFromMenuAsync();
    }

    private async Task CheckForUpdatesFromMenuAsync()
    {
        var feed = VelopackReleaseConfig.GetUpdateFeedUrl();
        if (string.IsNullOrEmpty(feed))
        {
            ShowTrayMessageBox(
                "Configure a URL do feed em VelopackReleaseConfig.DefaultUpdateFeedUrl ou na variável de ambiente PRIVATO_UPDATE_URL.",
                System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }

        // Disabling the item during the check keeps a second click from starting a parallel one;
        // finally re-enables it even if the await throws.
        if (_checkUpdatesItem != null)
        {
            _checkUpdatesItem.Enabled = false;
        }

        try
        {
            // ConfigureAwait(true) resumes on the captured UI context, so the menu item and
            // message box are touched on the UI thread afterwards.
            var outcome = await VelopackUpdateRunner.TryCheckAndDownloadAsync(feed, _appClosing.Token).ConfigureAwait(true);
            var (icon, message) = outcome.Result switch
            {
                VelopackUpdateResult.NotInstalled =>
                    (System.Windows.Forms.MessageBoxIcon.Information,
                        "Atualizações automáticas ficam disponíveis após instalar o app com o instalador Velopack (não vale para dotnet run / pasta solta)."),
                VelopackUpdateResult.UpToDate =>
                    (System.Windows.Forms.MessageBoxIcon.Information, "Você já está na última versão."),
                VelopackUpdateResult.Downloaded =>
                    (System.Windows.Forms.MessageBoxIcon.Information,
                        "Nova versão baixada. Feche e abra o aplicativo para concluir a atualização."),
                VelopackUpdateResult.Failed =>
                    (System.Windows.Forms.MessageBoxIcon.Warning, BuildUpdateFailedMessage(feed, outcome.ErrorDetail)),
                _ => (System.Windows.Forms.MessageBoxIcon.None, "")
            };

            // The default arm yields an empty message, so an unrecognized result shows no box.
            if (message.Length > 0)
            {
                ShowTrayMessageBox(message, icon);
            }
        }
        finally
        {
            if (_checkUpdatesItem != null)
            {
                _checkUpdatesItem.Enabled = true;
            }
        }
    }

    private static string BuildUpdateFailedMessage(string feedBaseUrl, string? detail)
    {
        const string intro =
            "Não foi possível verificar ou baixar atualizações. A URL base deve ser a pasta onde o Velopack publicou releases.win.json " +
            "(em geral o mesmo prefixo do upload no R2, ex. .../app-dashboard/releases).";
        // Example: a base ending in "releases/" becomes ".../releases/releases.win.json", with the
        // trailing slash trimmed so no double slash appears.
        var manifestHint = feedBaseUrl.TrimEnd('/') + "/releases.win.json";
        var text =
            intro + Environment.NewLine + Environment.NewLine +
            "URL configurada:" + Environment.NewLine + feedBaseUrl + Environment.NewLine + Environment.NewLine +
            "Abra no navegador (deve existir o JSON):" + Environment.NewLine + manifestHint;
        // The technical detail section is appended only when the runner supplied non-blank detail.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            text += Environment.NewLine + Environment.NewLine + "Detalhe técnico:" + Environment.NewLine + detail;
        }

        return text;
    }

    private void ShowTrayMessageBox(
        string text,
        System.Windows.Forms.MessageBoxIcon icon = System.Windows.Forms.MessageBoxIcon.Information)
    {
        var hiddenForm = HiddenForm;
        void Show()
        {
            System.Windows.Forms.MessageBox.Show(
                hiddenForm,
                text,
                TooltipPrefix,
                System.Windows.Forms.MessageBoxButtons.OK,
                icon);
        }

        // Off the UI thread the dialog is posted with BeginInvoke and this method returns before
        // the user dismisses it; on the UI thread it blocks until OK.
        if (hiddenForm.InvokeRequired)
        {
            hiddenForm.BeginInvoke(Show);
        }
        else
        {
            Show();
        }
    }

    /// <summary>
    /// Callback handed to the update runner; the InvokeRequired check lets it be called from any
    /// thread, and a cleared _notifyIcon makes it do nothing.
    /// </summary>
    private void ShowUpdateDownloadedBalloon(string title, string body)
    {
        void Show()
        {
            try
            {
                _notifyIcon?.ShowBalloonTip(8000, title, body, System.Windows.Forms.ToolTipIcon.Info);
            }
            catch
            {
                // diagnóstico
            }
        }

        if (HiddenForm.InvokeRequired)
        {
            HiddenForm.BeginInvoke(Show);
        }
        else
        {
            Show();
        }
    }

    private async Task RunShowWindowPipeServer()
    {
        // Each pass serves one client: a new one-instance server pipe is created, one connection
        // is read to end of stream, and the pipe is disposed before the next pass.
        while (!_appClosing.Token.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(
                    Program.ShowWindowPipeName,
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte);
                // Cancelling _appClosing ends this wait with OperationCanceledException, which
                // breaks the loop.
                await pipe.WaitForConnectionAsync(_appClosing.Token);
                using var reader = new StreamReader(pipe);
                // ReadToEnd returns once the client closes its end, so the command is the whole
                // message; trimming and case-insensitive comparison also accept "SHOW" with
                // trailing whitespace.
                var cmd = reader.ReadToEnd();
                if (cmd.Trim().Equals("show", StringComparison.OrdinalIgnoreCase))
                {
                    // Uses the field, not the HiddenForm property, so this background thread never
                    // creates a form; if none exists or it is disposed, the request is dropped.
                    var form = _hiddenForm;
                    if (form is not null && !form.IsDisposed)
                    {
                        // ShowMainForm is posted to the hidden form's message loop and runs on the
                        // UI thread.
                        form.BeginInvoke(new Action(ShowMainForm));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                // A disposed pipe or form also ends the listener; any other error just starts the
                // next pass.
                break;
            }
            catch
            {
                // Continua o loop para próxima conexão.
            }
        }
    }


    public void UpdatePrinterMenu()
    {
        if (_printerSubmenuItem is null)
        {
            return;
        }

        // The submenu is rebuilt from scratch each time: one item per installed printer, then a
        // separator and a refresh item.
        _printerSubmenuItem.DropDownItems.Clear();
        var installed = PrinterState.GetInstalledPrinters();
        // SelectedPrinter may be the first-printer fallback, so that printer shows as checked even
        // when nothing was saved.
        var selected = PrinterState.SelectedPrinter ?? "";
        foreach (var name in installed)
        {
            var item = new System.Windows.Forms.ToolStripMenuItem(
                name,
                null,
                (_, _) =>
                {
                    // The lambda captures this iteration's name; choosing it saves the selection,
                    // refreshes the tooltip and rebuilds the submenu so the check mark moves.
                    PrinterState.SelectedPrinter = name;
                    UpdateTooltip();
                    UpdatePrinterMenu();
                })
            {
                // Case-insensitive, so a saved name differing only in letter case still shows as
                // checked.
                Checked = string.Equals(name, selected, StringComparison.OrdinalIgnoreCase)
            };
            _printerSubmenuItem.DropDownItems.Add(item);
        }

        _printerSubmenuItem.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        var refreshItem = new System.Windows.Forms.ToolStripMenuItem(
            "Atualizar Lista de Impressoras",
            null,
            (_, _) => UpdatePrinterMenu());
        _printerSubmenuItem.DropDownItems.Add(refreshItem);
    }

    public void UpdateAutoStartMenu()
    {
        if (_autoStartItem is null)
        {
            return;
        }

        var enabled = AutoStartManager.IsEnabled();
        // Both a text prefix and the Checked state reflect the current setting.
        _autoStartItem.Text = (enabled ? "✓ " : "") + "Iniciar com o Windows";
        _autoStartItem.Checked = enabled;
    }

    private void UpdateTooltip()
    {
        if (_notifyIcon is not null)
        {
            _notifyIcon.Text = BuildTooltip();
        }
    }

    /// <summary>
    /// Example: with a printer named P selected or used as fallback the text is "PelteVo -
    /// Impressora: P"; with no printer at all it is "PelteVo - Rodando!".
    /// </summary>
    private static string BuildTooltip()
    {
        var selected = PrinterState.SelectedPrinter;
        if (!string.IsNullOrWhiteSpace(selected))
        {
            return $"{TooltipPrefix} - Impressora: {selected}";
        }
        return $"{TooltipPrefix} - Rodando!";
    }

    private void ShowMainForm()
    {
        // One main window is reused; a new one is built only if none exists or the last was
        // disposed, and FormClosing is hooked once per instance.
        if (_mainForm is null || _mainForm.IsDisposed)
        {
            _mainForm = new MainForm(UpdatePrinterMenu, UpdateAutoStartMenu);
            _mainForm.FormClosing += MainForm_FormClosing;
        }

        _mainForm.Show();
        // Run on every call, so a hidden or minimized window comes back maximized and focused.
        _mainForm.WindowState = System.Windows.Forms.FormWindowState.Maximized;
        _mainForm.BringToFront();
        _mainForm.Activate();
    }

    private void MainForm_FormClosing(object? sender, System.Windows.Forms.FormClosingEventArgs e)
    {
        // Form.Close also reports UserClosing, which is why Cleanup unhooks this handler before
        // closing; other reasons, such as a Windows shutdown, let the form close.
        if (e.CloseReason == System.Windows.Forms.CloseReason.UserClosing)
        {
            e.Cancel = true;
            _mainForm?.Hide();
        }
    }

    private void ToggleAutoStart()
    {
        var enabled = AutoStartManager.IsEnabled();
        // The current state decides the direction, and the message reports which way it went.
        var success = enabled ? AutoStartManager.Disable() : AutoStartManager.Enable();
        if (success)
        {
            System.Windows.Forms.MessageBox.Show(
                enabled ? "Início com o Windows desativado." : "Início com o Windows ativado.",
                "PrivaTo",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
        }
        else
        {
            System.Windows.Forms.MessageBox.Show(
                "Não foi possível alterar a configuração de início com o Windows.",
                "PrivaTo",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
        }

        // The menu is refreshed from AutoStartManager again rather than from the toggle result.
        UpdateAutoStartMenu();
    }

    private void ExitApplication()
    {
        // Tears down the tray first; ExitThread then ends the message loop started by
        // Application.Run, after which Main calls Cleanup a second time, where the null and
        // disposed checks skip work already done.
        Cleanup();
        _appClosing.Cancel();
        try
        {
            System.Windows.Forms.Application.ExitThread();
        }
        catch
        {
            // Ignora falhas ao encerrar o loop da Application.
        }
    }

    public void Cleanup()
    {
        // Cancelling first stops the pipe listener before UI objects are torn down; a repeated
        // Cancel has no further effect.
        _appClosing.Cancel();
        _pipeServerTask = null;

        var icon = _notifyIcon;
        // The field is cleared before disposal so later callers, such as the update balloon, see
        // null and do nothing.
        _notifyIcon = null;
        if (icon is not null)
        {
            icon.Visible = false;
            // The icon is detached before the NotifyIcon is disposed and then disposed on its own.
            var handle = icon.Icon;
            icon.Icon = null;
            icon.Dispose();
            handle?.Dispose();
        }

        _contextMenu?.Dispose();
        _contextMenu = null;

        _openWindowItem = null;
        _printerSubmenuItem = null;
        _autoStartItem = null;
        _exitItem = null;

        if (_mainForm is not null && !_mainForm.IsDisposed)
        {
            // Removing the handler first lets Close really close the form instead of turning into
            // a hide.
            _mainForm.FormClosing -= MainForm_FormClosing;
            _mainForm.Close();
            _mainForm = null;
        }

        if (_hiddenForm is not null && !_hiddenForm.IsDisposed)
        {
            // Closing the hidden form also ends an Application.Run loop still running on it.
            _hiddenForm.Close();
            _hiddenForm.Dispose();
            _hiddenForm = null;
        }
    }

    private static System.Drawing.Icon LoadIcon()
    {
        var baseDir = AppContext.BaseDirectory;
        // Candidates are tried in order; a file that fails to load falls through to the next path.
        string[] icoCandidates =
        {
            Path.Combine(baseDir, "resources", "app.ico"),
            Path.Combine(baseDir, "Resources", "app.ico"),
            Path.Combine(baseDir, "app.ico")
        };

        foreach (var icoPath in icoCandidates)
        {
            if (File.Exists(icoPath))
            {
                try
                {
                    return new System.Drawing.Icon(icoPath);
                }
                catch
                {
                    // Continua tentando outros locais de ícone e depois o executável da aplicação.
                }
            }
        }

        try
        {
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
            {
                // Second fallback is the icon embedded in the running executable; the stock
                // application icon is the last resort, so the method never returns null.
                var extracted = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                if (extracted is not null)
                {
                    return extracted;
                }
            }
        }
        catch
        {
            // Sem ícone de executável ou falha na extração.
        }

        return System.Drawing.SystemIcons.Application;
    }
}
