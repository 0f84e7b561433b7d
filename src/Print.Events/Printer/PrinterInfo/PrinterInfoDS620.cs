/*
 * Binds Cx2Stat64.dll for the DS620 behind IPrinterDll. PrinterInfoBase checks for this wrapper
 * type to open the printer and substitute a port starting with DNPUSB first, and it leaves this
 * model's counter unreduced.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace Print.Events.Printer.PrinterInfo;

internal class PrinterInfoDS620 : PrinterInfoBase
{
    public PrinterInfoDS620() : base(new PrinterDllDS620()) { }
}

internal class PrinterDllDS620 : IPrinterDll
{
    [DllImport("Cx2Stat64.dll", CharSet = CharSet.Unicode)]
    private static extern int PortInitialize(string pszPortName);

    [DllImport("Cx2Stat64.dll")]
    private static extern int GetMediaCounter(int portno);

    [DllImport("Cx2Stat64.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public static extern int GetMedia(int lPortNum, System.Text.StringBuilder s);

    public int GetMediaCounterExecute(string portName) => GetMediaCounter(PortInitialize(portName));

    public string? GetMediaTypeExecute(string portName)
    {
        try
        {
            int portNum = PortInitialize(portName);

            StringBuilder stMedia = new StringBuilder(256);
            int result = GetMedia(portNum, stMedia);

            // Unlike the other wrappers, a result of 0 counts as success here; only negative
            // results or an exception give null.
            return result < 0? null : stMedia.ToString();
        }
        catch
        {
            return null;
        }
    }
}
