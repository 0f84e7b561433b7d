/*
 * Binds DS820Stat64.dll for the DS820 behind IPrinterDll, initializing the port again on each
 * call. PrinterInfoBase leaves this model's media counter without the 50-print reduction.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Print.Events.Printer.PrinterInfo;

internal class PrinterInfoDS820 : PrinterInfoBase
{
    public PrinterInfoDS820() : base(new PrinterDllDS820()) { }
}

internal class PrinterDllDS820 : IPrinterDll
{
    [DllImport("DS820Stat64.dll", CharSet = CharSet.Unicode)]
    private static extern int PortInitialize(string pszPortName);

    [DllImport("DS820Stat64.dll")]
    private static extern int GetMediaCounter(int portno);

    [DllImport("DS820Stat64.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public static extern int GetMedia(int lPortNum, System.Text.StringBuilder s);

    public int GetMediaCounterExecute(string portName) => GetMediaCounter(PortInitialize(portName));

    public string? GetMediaTypeExecute(string portName)
    {
        try
        {
            int portNum = PortInitialize(portName);

            StringBuilder stMedia = new StringBuilder(256);
            int result = GetMedia(portNum, stMedia);

            // Any result above zero returns the buffer text; zero, a negative result or a thrown
            // exception gives null.
            return result > 0? stMedia.ToString() : null;
        }
        catch
        {
            return null;
        }
    }
}
