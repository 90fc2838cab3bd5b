/*
 * Keeps the chosen printer name in a static field guarded by one lock and mirrors it to a JSON
 * file under the user's local application data folder. Load reads that file at startup, the
 * SelectedPrinter setter writes it back on every change, and the getter falls back to the first
 * installed printer when nothing is chosen. Errors while reading or writing the file are
 * swallowed, so the in-memory value keeps working even when the file cannot be used.
 */
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PelteVo;

/// <summary>
/// Estado compartilhado da impressora selecionada (persiste em AppData\Local\PelteVo\printer.json).
/// </summary>
public static class PrinterState
{
    /// <summary>
    /// Guards _selectedPrinter in the property getter and setter, including the file write the
    /// setter triggers.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// Null means no explicit choice; the getter then substitutes a default instead of returning
    /// it.
    /// </summary>
    private static string? _selectedPrinter;

    private static string ConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelteVo", "printer.json");

    public static string? SelectedPrinter
    {
        get
        {
            lock (Lock)
            {
                if (!string.IsNullOrWhiteSpace(_selectedPrinter))
                {
                    return _selectedPrinter;
                }

                // With no stored choice, the first installed printer is returned but not stored,
                // so the result can change as printers are added or removed; it is null only when
                // none is installed.
                var printers = GetInstalledPrinters();
                return printers.Length > 0 ? printers[0] : null;
            }
        }
        set
        {
            lock (Lock)
            {
                // Blank input is normalized to null so the getter's fallback applies, and the save
                // runs inside the lock so the file matches the field.
                _selectedPrinter = string.IsNullOrWhiteSpace(value) ? null : value;
                TrySave();
            }
        }
    }

    public static string[] GetInstalledPrinters()
    {
        // Use Linq so we don't need explicit usings for System.Collections.
        return PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
    }

    private static void TrySave()
    {
        try
        {
            var dir = Path.GetDirectoryName(ConfigPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Written as an object with a single Printer property, the same shape
            // JsonPrinterConfig reads back; a cleared choice is written as null.
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new { Printer = _selectedPrinter }));
        }
        catch
        {
            // Ignora os erros de salvar (ex: disco cheio, sem permissão)
        }
    }

    private class JsonPrinterConfig
    {
        public string? Printer { get; set; }
    }

    internal static void Load()
    {
        try
        {
            if (!File.Exists(ConfigPath))
            {
                return;
            }
            var json = File.ReadAllText(ConfigPath);
            var data = JsonSerializer.Deserialize<JsonPrinterConfig>(json);
            // A missing or blank value leaves the current field untouched rather than clearing it.
            if (data != null && !string.IsNullOrWhiteSpace(data.Printer))
            {
                _selectedPrinter = data.Printer;
            }
        }
        catch
        {
            // Ignora erros de leitura (ex: JSON corrompido, permissão negada)
        }
    }
}
