using System.Windows.Forms;

namespace PelteVo.Tests;

/// <summary>Uma thread de UI com laço de mensagens, como a do programa, para os testes do MainForm.</summary>
internal static class Ui
{
    private static readonly Control Marshal = Start();

    private static Control Start()
    {
        Control? control = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            control = new Control();
            // Reading Handle creates the window on this thread, so Invoke marshals calls here.
            _ = control.Handle;
            ready.Set();
            // A message loop with no form keeps the thread serving calls for the whole test run.
            Application.Run();
        }) { IsBackground = true };
        // WinForms controls require an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return control!;
    }

    /// <summary>
    /// Invoke blocks until the function finishes on the UI thread and rethrows its exception here.
    /// </summary>
    public static T Run<T>(Func<T> function) => (T)Marshal.Invoke(function);

    public static void WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!Run(condition))
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException();
            }

            Thread.Sleep(50);
        }
    }
}
