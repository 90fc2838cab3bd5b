/*
 * Sends a byte array unchanged to a Windows print queue through the winspool spooler API, marking
 * the job as RAW so the printer receives exactly the given bytes. SendBytesToPrinter opens the
 * printer, starts a document and a page, writes the whole buffer in one call, and then ends the
 * page, the document and the handle in reverse order through nested finally blocks. The outcome is
 * reported only as a bool; no error code is surfaced to the caller.
 */
using System.Runtime.InteropServices;

namespace PelteVo;

/// <summary>
/// Envio de dados RAW para a fila do Windows (ESC/POS).
/// </summary>
public static class RawPrinterHelper
{
    /// <summary>
    /// Sequential layout with Unicode strings matches the wide-character entry points below, which
    /// read this struct as level-1 document info.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOCINFO
    {
        public string pDocName;
        public string? pOutputFile;
        public string pDataType;
    }

    [DllImport("winspool.Drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool StartDocPrinter(IntPtr hPrinter, int level, in DOCINFO pDocInfo);

    [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, [In] byte[] pBuf, int cbBuf, out int pcWritten);

    public static bool SendBytesToPrinter(string printerName, byte[] bytes)
    {
        // An empty name or a null or zero-length buffer returns false without touching the
        // spooler.
        if (string.IsNullOrWhiteSpace(printerName) || bytes == null || bytes.Length == 0)
        {
            return false;
        }

        var hPrinter = IntPtr.Zero;
        try
        {
            // On failure hPrinter stays zero, so the outer finally skips ClosePrinter.
            if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
            {
                return false;
            }

            var docInfo = new DOCINFO
            {
                pDocName = "Cupom ESC/POS",
                pOutputFile = null,
                pDataType = "RAW"
            };

            // Level 1 selects the DOCINFO layout above; if starting the document fails, no page or
            // document is ended and only the handle is closed.
            if (!StartDocPrinter(hPrinter, 1, docInfo))
            {
                return false;
            }

            try
            {
                if (!StartPagePrinter(hPrinter))
                {
                    return false;
                }

                try
                {
                    // Only the call's bool result decides the outcome; the written count is
                    // discarded.
                    if (!WritePrinter(hPrinter, bytes, bytes.Length, out _))
                    {
                        return false;
                    }
                }
                finally
                {
                    // Runs even when WritePrinter fails, so each started page is ended before its
                    // document.
                    EndPagePrinter(hPrinter);
                }
            }
            finally
            {
                EndDocPrinter(hPrinter);
            }

            // Reached only after the page and document have been ended by the finally blocks.
            return true;
        }
        finally
        {
            if (hPrinter != IntPtr.Zero)
            {
                ClosePrinter(hPrinter);
            }
        }
    }
}
