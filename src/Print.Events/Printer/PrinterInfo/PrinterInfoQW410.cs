/*
 * Binds QW410Stat64.dll for the QW410 behind IPrinterDll. Each method initializes the port again
 * and hands its number to the native query, and PrinterInfoBase takes 50 off a positive counter.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Print.Events.Printer.PrinterInfo;

internal class PrinterInfoQW410 : PrinterInfoBase
{
    public PrinterInfoQW410() : base(new PrinterDllQW410()) { }
}

public class PrinterDllQW410 : IPrinterDll
{
    [DllImport("QW410Stat64.dll", CharSet = CharSet.Unicode)]
    private static extern int PortInitialize(string pszPortName);

    [DllImport("QW410Stat64.dll")]
    private static extern int GetMediaCounter(int portno);

    [DllImport("QW410Stat64.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public static extern int GetMedia(int lPortNum, StringBuilder s);

    public string? GetMediaTypeExecute(string portName)
    {
        try
        {
            int portNum = PortInitialize(portName);

            var stMedia = new StringBuilder(256);
            int result = GetMedia(portNum, stMedia);

            // Only a positive result returns the text; anything else, or an exception, gives null.
            return result > 0 ? stMedia.ToString() : null;
        }
        catch
        {
            return null;
        }
    }

    public int GetMediaCounterExecute(string portName) => GetMediaCounter(PortInitialize(portName));
}
