using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace PelteVo;

/// <summary>
/// Objeto host exposto a cada página (chrome.webview.hostObjects.sync.DotNetCommunication), chamado pelo BootstrapScript.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public class DotNetCommunication
{
    private readonly MainForm _form;

    internal DotNetCommunication(MainForm form)
    {
        _form = form;
    }

    public void SendMessage(string appId, string eventName, string payload)
    {
        var webView = _form.FindWebView(appId);
        // An unknown appId, or a WebView whose CoreWebView2 is not ready, drops the message with
        // no error.
        if (webView?.CoreWebView2 is null)
        {
            return;
        }

        string data;
        try
        {
            // A payload that parses as JSON goes into the script as it is. Any other text is
            // serialized into a quoted JSON string, so 'texto' arrives as "texto".
            JsonDocument.Parse(payload).Dispose();
            data = payload;
        }
        catch
        {
            data = JsonSerializer.Serialize(payload);
        }

        // The event name is serialized so that it lands as a quoted JS string. The script result
        // is not awaited, so failures inside the page never reach the caller.
        _ = webView.CoreWebView2.ExecuteScriptAsync(
            $"window.dispatchEvent(new CustomEvent({JsonSerializer.Serialize(eventName)}, {{ detail: {data} }}));");
    }

    public void BringTheAppToFront(string appId) => _form.BringTheAppToFront(appId);

    public void HideApp(string appId) => _form.HideApp(appId);

    public void ShowApp(string appId) => _form.ShowApp(appId);

    public void SetAppViewLayout(string appId, string layoutJson) => _form.SetAppViewLayout(appId, layoutJson);

    public string GetPrintersJson() => JsonSerializer.Serialize(PrinterState.GetInstalledPrinters());

    public string? GetSelectedPrinter() => PrinterState.SelectedPrinter;

    public void SetPrinter(string name)
    {
        // The tray menu is refreshed so that it shows the printer the page chose.
        PrinterState.SelectedPrinter = name;
        _form.NotifyTrayUpdatePrinterMenu();
    }

    /// <summary>Texto em code page 850 (ESC/POS) para a impressora selecionada.</summary>
    public bool SendToPrinter(string text) => SendBytes(Encoding.GetEncoding(850).GetBytes(text ?? ""));

    public bool SendRawToPrinter(string base64)
    {
        byte[] bytes;
        try
        {
            // Invalid base64 returns false instead of throwing into the page.
            bytes = Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            return false;
        }

        return SendBytes(bytes);
    }

    private static bool SendBytes(byte[] bytes)
    {
        var printer = PrinterState.SelectedPrinter;
        // With no printer selected this returns false without trying to send.
        return printer is not null && RawPrinterHelper.SendBytesToPrinter(printer, bytes);
    }

    public bool GetStartWithWindows() => AutoStartManager.IsEnabled();

    public bool SetStartWithWindows(bool enabled)
    {
        var success = enabled ? AutoStartManager.Enable() : AutoStartManager.Disable();
        // The tray menu is refreshed even when Enable or Disable failed.
        _form.NotifyTrayUpdateAutoStartMenu();
        return success;
    }

    public string GetMachineIdentityJson() => JsonSerializer.Serialize(new
    {
        machineName = Environment.MachineName,
        userName = Environment.UserName,
        osVersion = Environment.OSVersion.VersionString,
    });

    public void SetEnv(string envOrUrl) => _form.SetEnv(envOrUrl);

    public void ShowAppMessage(string message, int durationMs) => _form.ShowAppMessage(message, durationMs);
}
