/*
 * Turns start-with-Windows on or off for the current user through a value holding the quoted
 * executable path under the per-user Run key; Enable and Disable report failures as false.
 */
using Microsoft.Win32;

namespace PelteVo;

/// <summary>
/// Início com o Windows: valor "PelteVo" com o caminho do executável em HKCU\Software\Microsoft\Windows\CurrentVersion\Run.
/// </summary>
public static class AutoStartManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "PelteVo";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // Enabled only if the value exists as a string; a missing key yields null, hence false.
        return key?.GetValue(ValueName) is string;
    }

    public static bool Enable()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            // Quotes keep a path containing spaces as one command.
            key.SetValue(ValueName, $"\"{System.Windows.Forms.Application.ExecutablePath}\"");
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool Disable()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
