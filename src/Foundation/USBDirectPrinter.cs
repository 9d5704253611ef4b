/*
 * Sends a byte buffer unchanged to a Windows print queue as one RAW spooler document, through
 * direct calls into winspool.Drv. SendBytesToPrinter opens the printer, starts a document and a
 * page, and writes. It then ends the document and closes the printer in nested finally blocks, so
 * both are released even when a later step throws. Any failing call becomes a Win32Exception
 * carrying the last Win32 error.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DorvoZo.Foundation
{
    /// <summary>
    /// Sends RAW bytes to a printer queue through the Windows spooler (winspool.Drv)
    /// </summary>
    public class USBDirectPrinter
    {
        /// <summary>
        /// Sequential ANSI layout matching DOC_INFO_1A, the level-1 structure StartDocPrinter
        /// takes. A null pOutputFile sends the job to the printer rather than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        /// <summary>
        /// The A entry points take ANSI strings, matching the LPStr marshalling of DOCINFOA.
        /// SetLastError lets Marshal.GetLastWin32Error report why a call returned false.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        public static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        public static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        public static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true)]
        public static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// Sends count bytes to the named printer as one RAW document; a failure is thrown
        /// </summary>
        public static void SendBytesToPrinter(string printerName, byte[] bytes, int count)
        {
            if (!OpenPrinter(printerName, out IntPtr hPrinter, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not open printer '{printerName}'");

            try
            {
                // The RAW data type makes the spooler pass the bytes to the printer without driver
                // processing, so command data such as ZPL arrives as written.
                var di = new DOCINFOA { pDocName = "DorvoZo ZPL", pDataType = "RAW" };
                if (!StartDocPrinter(hPrinter, 1, di))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not start a document on '{printerName}'");
                try
                {
                    // Short-circuiting stops at the first call that returns false. A write that
                    // accepts fewer than count bytes also fails, and count may be below
                    // bytes.Length to send only a prefix.
                    if (!StartPagePrinter(hPrinter) || !WritePrinter(hPrinter, bytes, count, out int written) || written != count || !EndPagePrinter(hPrinter))
                        throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not write to printer '{printerName}'");
                }
                finally
                {
                    // Runs even when the page steps fail, so the spooler document is ended before
                    // the handle is closed; its result is ignored.
                    EndDocPrinter(hPrinter);
                }
            }
            finally
            {
                ClosePrinter(hPrinter);
            }
        }
    }
}
