/*
 * Binds the CxStat64.dll status functions for the DS40 and DS80 models, which the factory maps to
 * this class, and exposes them through IPrinterDll. Each call initializes the port again and
 * passes the returned port number on to the counter or media query.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Print.Events.Printer.PrinterInfo;

internal class PrinterInfoDS4080 : PrinterInfoBase
{
    public PrinterInfoDS4080() : base(new PrinterDllDS4080()) { }
}
public class PrinterDllDS4080 : IPrinterDll
{
    [DllImport("CxStat64.dll", CharSet = CharSet.Unicode)]
    private static extern int PortInitialize(string pszPortName);

    [DllImport("CxStat64.dll")]
    private static extern int GetMediaCounter(int portno);

    [DllImport("CxStat64.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public static extern int GetMedia(int lPortNum, System.Text.StringBuilder s);

    [DllImport("CxStat64.dll", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    public static extern int GetMediaIdSetInfo(int lPortNum);

    public int GetMediaCounterExecute(string portName)
    {
        // The port number is not checked here, unlike in GetMediaType; whatever GetMediaCounter
        // returns, -1 included, reaches the caller.
        return GetMediaCounter(PortInitialize(portName));
    }

    public string? GetMediaTypeExecute(string portName)
    {
        try
        {
            int portNum = PortInitialize(portName);

            var stMedia = new StringBuilder(256);
            int result = GetMedia(portNum, stMedia);

            // A zero or negative result yields null; the buffer holds 256 characters.
            return result > 0? stMedia.ToString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Stricter variant: it rejects blank ports and non-positive port numbers and accepts a result
    /// of 0. It trims the text and maps five fixed codes to size labels, so "00301" gives "4x6",
    /// while any other code is returned unchanged.
    /// </summary>
    public string? GetMediaType(string portName)
    {
        if (string.IsNullOrWhiteSpace(portName))
            return null;

        try
        {
            int portNum = PortInitialize(portName);
            if (portNum <= 0)
            {
                return null;
            }

            StringBuilder stMedia = new StringBuilder(256);
            int ret = GetMedia(portNum, stMedia);

            if (ret >= 0)
            {
                string media = stMedia.ToString().Trim();

                var parsedMedia = media switch
                {
                    "00301" => "4x6",
                    "00401" => "4x4",
                    "00402" => "4x2",
                    "00200" => "L (89x127mm)",
                    "00500" => "8x10",
                    _ => media
                };

                return parsedMedia;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
