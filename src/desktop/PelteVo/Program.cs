/*
 * Starts the tray application as a single instance, keyed on a machine-wide mutex name. A second
 * launch does not build its own tray; it sends "show" over the named pipe that the first
 * instance's TrayIconManager listens on, then exits. The first instance runs the message loop on
 * the hidden form and cleans up the tray when that loop ends.
 */
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace PelteVo;

static class Program
{
    public const string ShowWindowPipeName = "PelteVo_Show";
    private const string SingleInstanceMutexName = @"Global\PelteVo_SingleInstance";

    [STAThread]
    static void Main(string[] args)
    {
        // Velopack's startup handling runs first, before the mutex or any window is created.
        Velopack.VelopackApp.Build().SetArgs(args).Run();

        ApplicationConfiguration.Initialize();

        // The mutex stays held until Main returns because of using; createdNew is false when
        // another process already owns the name.
        using var singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);
        if (!createdNew)
        {
            TryNotifyFirstInstanceToShow();
            return;
        }

        var appClosing = new CancellationTokenSource();
        var trayReady = new ManualResetEventSlim(false);
        var trayManager = new TrayIconManager(appClosing, trayReady);

        trayManager.Initialize();

        System.Windows.Forms.Application.Run(trayManager.HiddenForm);

        trayManager.Cleanup();
    }

    private static void TryNotifyFirstInstanceToShow()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", ShowWindowPipeName, PipeDirection.Out);
            // Waits up to 2000 ms for the first instance's pipe server; a timeout lands in the
            // catch below.
            client.Connect(2000);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            writer.Write("show");
        }
        catch
        {
            // Instância antiga não respondeu a tempo; fecha em silêncio.
        }
    }
}
