/*
 * Binds CyStat64.dll for the RX1 behind IPrinterDll, initializing the port again before each
 * counter or media query. PrinterInfoBase takes 50 off this model's positive counter.
 */
using System.Printing;
using System.Runtime.InteropServices;
using System.Text;

namespace Print.Events.Printer.PrinterInfo;

internal class PrinterInfoRX1 : PrinterInfoBase
{
    public PrinterInfoRX1() : base(new PrinterDllRX1()) { }
}

public class PrinterDllRX1 : IPrinterDll
{
    [DllImport("CyStat64.dll", CharSet = CharSet.Unicode)]
    private static extern int PortInitialize(string? pszPortName);

    [DllImport("CyStat64.dll")]
    private static extern int GetMediaCounter(int portno);

    [DllImport("CyStat64.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public static extern int GetMedia(int lPortNum, System.Text.StringBuilder s);

    public int GetMediaCounterExecute(string portName) => GetMediaCounter(PortInitialize(portName));

    public string? GetMediaTypeExecute(string portName)
    {
        try
        {
            int portNum = PortInitialize(portName);

            StringBuilder stMedia = new StringBuilder(256);
            int result = GetMedia(portNum, stMedia);

            // The 256-character buffer is read only for a positive result; zero, negative results
            // and exceptions give null.
            return result > 0 ? stMedia.ToString() : null;
        }
        catch
        {
            return null;
        }
    }
}
