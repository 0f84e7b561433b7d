// Stand-in for WMI: Win32_Printer and Win32_PrintJob rows read from CUPS through libcups.
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management;

internal static class Cups
{
    private const string Lib = "libcups.so.2";

    [DllImport(Lib)] private static extern int cupsGetDests(out IntPtr dests);
    [DllImport(Lib)] private static extern void cupsFreeDests(int count, IntPtr dests);
    [DllImport(Lib)] private static extern int cupsGetJobs(out IntPtr jobs, string? name, int myJobs, int whichJobs);
    [DllImport(Lib)] private static extern void cupsFreeJobs(int count, IntPtr jobs);
    [DllImport(Lib)] private static extern IntPtr cupsGetPPD(string name);

    [StructLayout(LayoutKind.Sequential)]
    private struct Dest
    {
        public IntPtr Name, Instance;
        public int IsDefault, NumOptions;
        public IntPtr Options;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Option
    {
        public IntPtr Name, Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Job
    {
        public int Id;
        public IntPtr Dest, Title, User, Format;
        public int State, Size, Priority;
        public long CompletedTime, CreationTime, ProcessingTime;
    }

    private static string Text(IntPtr p) => Marshal.PtrToStringAnsi(p) ?? string.Empty;

    /// <summary>
    /// One row per queue: its device URI as PortName, driver and paper names from its PPD, and the
    /// WMI status codes that the queue's state and state reasons stand for.
    /// </summary>
    public static List<Dictionary<string, object?>> Printers()
    {
        var rows = new List<Dictionary<string, object?>>();
        var count = cupsGetDests(out var dests);
        try
        {
            for (var i = 0; i < count; i++)
            {
                var dest = Marshal.PtrToStructure<Dest>(dests + i * Marshal.SizeOf<Dest>());
                if (dest.Instance != IntPtr.Zero) continue;
                var options = new Dictionary<string, string>();
                for (var j = 0; j < dest.NumOptions; j++)
                {
                    var option = Marshal.PtrToStructure<Option>(dest.Options + j * Marshal.SizeOf<Option>());
                    options[Text(option.Name)] = Text(option.Value);
                }

                rows.Add(PrinterRow(Text(dest.Name), dest.IsDefault != 0, options));
            }
        }
        finally
        {
            cupsFreeDests(count, dests);
        }

        return rows;
    }

    private static Dictionary<string, object?> PrinterRow(string name, bool isDefault, Dictionary<string, string> options)
    {
        string Get(string key) => options.TryGetValue(key, out var value) ? value : string.Empty;
        var uri = Get("device-uri");
        var reasons = Get("printer-state-reasons");
        var stopped = Get("printer-state") == "5" || Get("printer-is-accepting-jobs") == "false";
        var processing = Get("printer-state") == "4";
        int error = reasons.Contains("media-empty") || reasons.Contains("media-needed") ? 4
            : reasons.Contains("media-jam") ? 8
            : reasons.Contains("door-open") || reasons.Contains("cover-open") ? 7
            : reasons.Contains("marker-supply-empty") ? 6
            : 2;
        var (paperNames, resolution) = ReadPpd(name);
        var type = int.TryParse(Get("printer-type"), out var t) ? t : 0;

        // JobCountSinceLastReset here is the number of this queue's unfinished jobs, whereas WMI
        // counts jobs since the last reset. PrintProcessor, PrintJobDataType and the four flags
        // are fixed values here, while WMI reports each printer's own.
        return new Dictionary<string, object?>
        {
            ["Name"] = name,
            ["DeviceID"] = name,
            ["PortName"] = uri,
            ["DriverName"] = Get("printer-make-and-model"),
            ["Default"] = isDefault,
            ["Network"] = (type & 0x2) != 0 || Regex.IsMatch(uri, "^(ipps?|https?|socket|lpd|dnssd)://"),
            ["Location"] = Get("printer-location"),
            ["PrinterPaperNames"] = paperNames,
            ["HorizontalResolution"] = resolution,
            ["VerticalResolution"] = resolution,
            ["PrinterStatus"] = (ushort)(stopped ? 7 : processing ? 4 : 3),
            ["ExtendedPrinterStatus"] = (ushort)(stopped ? 7 : processing ? 4 : 3),
            ["PrinterState"] = (uint)(stopped ? 128 : processing ? 1024 : 0),
            ["DetectedErrorState"] = (ushort)(stopped ? 9 : error),
            ["ExtendedDetectedErrorState"] = (ushort)(stopped ? 0 : error),
            ["WorkOffline"] = stopped,
            ["Status"] = stopped ? "Error" : error != 2 ? "Degraded" : "OK",
            ["JobCountSinceLastReset"] = (uint)Jobs().Count(job => job["Name"]!.ToString()!.StartsWith(name + ",")),
            ["PrintProcessor"] = "cups",
            ["PrintJobDataType"] = "application/postscript",
            ["EnableBIDI"] = false,
            ["EnableDevQueryPrint"] = false,
            ["KeepPrintedJobs"] = false,
            ["Direct"] = false
        };
    }

    /// <summary>
    /// The PageSize texts ("*PageSize w432h288/(6x4): ...") and the default resolution in dpi.
    /// </summary>
    private static (string[] paperNames, uint? resolution) ReadPpd(string printerName)
    {
        var path = Text(cupsGetPPD(printerName));
        if (path.Length == 0) return (Array.Empty<string>(), null);
        try
        {
            var ppd = File.ReadAllText(path);
            var names = Regex.Matches(ppd, @"^\*PageSize\s+([^/:\s]+)(?:/([^:]*))?:", RegexOptions.Multiline)
                .Cast<Match>().Select(m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value).ToArray();
            var dpi = Regex.Match(ppd, @"^\*DefaultResolution:\s*(\d+)", RegexOptions.Multiline);
            return (names, dpi.Success ? uint.Parse(dpi.Groups[1].Value) : null);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// The jobs not yet done, named "printer, id" as Windows names them.
    /// </summary>
    public static List<Dictionary<string, object?>> Jobs()
    {
        var rows = new List<Dictionary<string, object?>>();
        var count = cupsGetJobs(out var jobs, null, 0, 0);
        try
        {
            for (var i = 0; i < count; i++)
            {
                var job = Marshal.PtrToStructure<Job>(jobs + i * Marshal.SizeOf<Job>());
                // Each job row carries only these five properties. Any other Win32_PrintJob
                // property, such as JobStatus or TotalPages, throws "Not found" here, although WMI
                // has them.
                rows.Add(new Dictionary<string, object?>
                {
                    ["Name"] = $"{Text(job.Dest)}, {job.Id}",
                    ["JobId"] = (uint)job.Id,
                    ["Document"] = Text(job.Title),
                    ["Owner"] = Text(job.User),
                    ["Size"] = (uint)job.Size
                });
            }
        }
        finally
        {
            cupsFreeJobs(count, jobs);
        }

        return rows;
    }
}
