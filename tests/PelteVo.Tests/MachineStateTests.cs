using System.IO;
using Microsoft.Win32;
using Xunit;

namespace PelteVo.Tests;

public class MachineStateTests
{
    [Fact]
    public void AutoStartManager_EnableWritesQuotedProgramPathAndDisableRemovesIt()
    {
        Assert.True(AutoStartManager.Enable());
        Assert.True(AutoStartManager.IsEnabled());
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        {
            // The Run value is the executable path in quotes, so a path with spaces starts intact.
            Assert.Equal($"\"{System.Windows.Forms.Application.ExecutablePath}\"", key!.GetValue("PelteVo"));
        }

        Assert.True(AutoStartManager.Disable());
        Assert.False(AutoStartManager.IsEnabled());
        // Disabling when already off still reports success.
        Assert.True(AutoStartManager.Disable());
    }

    [Fact]
    public void PrinterState_PersistsSelectionToPrinterJsonAndLoadsIt()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelteVo", "printer.json");
        PrinterState.SelectedPrinter = "Balcao";
        Assert.Equal("{\"Printer\":\"Balcao\"}", File.ReadAllText(path));

        File.WriteAllText(path, "{\"Printer\":\"Cupom\"}");
        PrinterState.Load();
        Assert.Equal("Cupom", PrinterState.SelectedPrinter);

        File.WriteAllText(path, "{ corrompido");
        PrinterState.Load();
        // A corrupt file keeps the previous selection instead of clearing it.
        Assert.Equal("Cupom", PrinterState.SelectedPrinter);
    }
}
