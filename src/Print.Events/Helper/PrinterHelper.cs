using System.Drawing.Printing;
using System.Globalization;
using System.Management;
using System.Text.RegularExpressions;
using Print.Events.Helper.Extensions;
using Print.Events.Helper.IssueReporting;
using Print.Events.Printer.Models.Enums;
using Print.Events.Printer.PrinterInfo;
using Print.Events.Printer.Services;
using Print.Events.UI.ErrorNotifyer;
using Serilog;
using PrinterSettings = Print.Events.Printer.Models.PrinterSettings;

namespace Print.Events.Helper;

/// <summary>
/// WMI queries, printer status mapping, DNP media lookups and the paper-size rules of the printer
/// services. Paper sizes parsed from names are in inches; PaperSize values in hundredths of an inch.
/// </summary>
public static class PrinterHelper
{
    private static readonly Regex s_dimensions = new(@"\((\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)\)", RegexOptions.IgnoreCase);

    private static readonly string[] s_virtualPorts = { "PORTPROMPT", "FILE:", "NUL:", "XPS", "PDF", "SHRFAX", "ONENOTE" };

    private static readonly (double, double)[] s_preferredSizes = { (6, 4), (4, 6) };

    public static ManagementObjectSearcher CreateWmiSearcher(string query, int timeoutSeconds = 10) =>
        new(query) { Options = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(timeoutSeconds) } };

    public static Task<List<ManagementObject>> GetWmiResultsAsync(string query) => Task.Run(() =>
    {
        using var searcher = CreateWmiSearcher(query);
        return searcher.Get().Cast<ManagementObject>().ToList();
    });

    private static int GetNumber(ManagementBaseObject printer, string property) =>
        Convert.ToInt32(printer[property] ?? 0, CultureInfo.InvariantCulture);

    /// <summary>
    /// "Printing" while the printer prints, "No Error" when no error is detected, else the name of
    /// the detected error.
    /// </summary>
    public static string GetError(ManagementBaseObject printer)
    {
        if (GetNumber(printer, "PrinterStatus") == (int)PrinterStatusType.Printing)
            return CombinedErrorStateType.Printing.GetStringValue();

        var detected = GetNumber(printer, "DetectedErrorState");
        if (detected == 9) return CombinedErrorStateType.Offline.GetStringValue();

        var extended = GetNumber(printer, "ExtendedDetectedErrorState");
        var error = extended > (int)ExtendedDetectedErrorStateType.NoError ? extended : detected;
        return error is (int)ExtendedDetectedErrorStateType.Unknown or (int)ExtendedDetectedErrorStateType.NoError
            ? PrinterService.No_Error
            : ((ExtendedDetectedErrorStateType)error).GetStringValue();
    }

    /// <summary>
    /// The status from the properties of one Win32_Printer object, without further queries.
    /// </summary>
    public static StatusType LightweightPrinterStatus(ManagementBaseObject printer)
    {
        var printerStatus = GetNumber(printer, "PrinterStatus");
        var printerState = (PrinterStateType)GetNumber(printer, "PrinterState");
        if (printer["WorkOffline"] is true || printerStatus == (int)PrinterStatusType.Offline ||
            printerState.HasFlag(PrinterStateType.Offline) || GetNumber(printer, "DetectedErrorState") == 9)
            return StatusType.Offline;

        switch (GetError(printer))
        {
            case "No Paper": return StatusType.PaperOut;
            case "Jammed": return StatusType.PaperJam;
            case "Door Open": return StatusType.DoorOpen;
            case "Printing": return StatusType.Printing;
            case PrinterService.No_Error:
            case "Low Paper":
            case "Low Toner":
                break;
            default: return StatusType.Error;
        }

        if (printerState.HasFlag(PrinterStateType.Printing)) return StatusType.Printing;
        return printerStatus is (int)PrinterStatusType.Idle or (int)PrinterStatusType.WarmUp
            ? StatusType.Ready
            : StatusType.Unknown;
    }

    /// <summary>
    /// Queries the printer by name and, where the lightweight status says ready, looks for its jobs
    /// in the queue: a printer with jobs counts as printing. Unknown when no printer has the name.
    /// </summary>
    public static StatusType GetDetailedStatus(string printerName)
    {
        try
        {
            var escapedPrinterName = printerName.Replace("\\", "\\\\").Replace("'", "\\'");
            var printer = GetWmiResultsAsync($"SELECT * FROM Win32_Printer WHERE Name = '{escapedPrinterName}'")
                .GetAwaiter().GetResult().FirstOrDefault();
            if (printer == null) return StatusType.Unknown;

            var status = LightweightPrinterStatus(printer);
            if (status != StatusType.Ready) return status;

            var jobs = GetWmiResultsAsync($"SELECT * FROM Win32_PrintJob WHERE Name LIKE '%{escapedPrinterName}%'")
                .GetAwaiter().GetResult();
            return jobs.Any(job => job["Name"]?.ToString()?.Split(',')[0] == printerName) ? StatusType.Printing : status;
        }
        catch (Exception ex)
        {
            ErrorNotifyer.Log("Error: " + ex.Message, nameof(GetDetailedStatus), LogIssueLevelType.Error, ex);
            return StatusType.Unknown;
        }
    }

    /// <summary>
    /// False for a missing port and for the ports of virtual printers (file, PDF, XPS, fax,
    /// OneNote).
    /// </summary>
    public static bool IsRealPrinter(string? portName) =>
        !string.IsNullOrWhiteSpace(portName) &&
        !s_virtualPorts.Any(port => portName!.IndexOf(port, StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// A photo printer offers at least one paper whose name holds its size, such as "(6x4)".
    /// </summary>
    public static bool IsPhotoPrinter(IEnumerable<string> paperNames, string? printerName) =>
        paperNames.Any(paperName => ParseDimensions(paperName, false, printerName) is not null);

    public static bool IsKnownDnpPrinter(string? printerName) =>
        ResolveDnpPrinterModel(printerName) != DnpPrinterModelType.Unknown;

    /// <summary>
    /// The DNP model named in a driver or printer name, e.g. "DP-DS620" gives DS620; Unknown for
    /// any other name.
    /// </summary>
    public static DnpPrinterModelType ResolveDnpPrinterModel(string? driverName)
    {
        var name = (driverName ?? string.Empty).Replace("-", string.Empty);
        return Enum.GetValues(typeof(DnpPrinterModelType)).Cast<DnpPrinterModelType>()
            .Where(model => model is not (DnpPrinterModelType.Unknown or DnpPrinterModelType.None))
            .FirstOrDefault(model => name.IndexOf(model.ToString(), StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Media type and remaining prints through the model's status library; null for printers that
    /// are not DNP ones and when the library fails.
    /// </summary>
    public static DnpPrinterInfo? GetDnpPrinterMediaInfo(PrinterSettings printerSettings)
    {
        var model = ResolveDnpPrinterModel(printerSettings.DriverName);
        if (model == DnpPrinterModelType.Unknown) return null;

        return PrinterFactory.Create(model).GetPrinterInfo(printerSettings.OriginalName!, printerSettings.PortName);
    }

    public static string ResolveMediaType(string? media) =>
        string.IsNullOrWhiteSpace(media) ? string.Empty : media!.Trim();

    /// <summary>
    /// Width and height in inches from a paper name such as "(6x4)" or "PR (4x6)"; null when the
    /// name holds no size.
    /// </summary>
    public static (double, double)? ParseDimensions(string paperName, bool isNetworkRequest, string? printerName)
    {
        var match = s_dimensions.Match(paperName ?? string.Empty);
        if (!match.Success)
        {
            Log.Debug("Paper name {PaperName} of printer {PrinterName} holds no size (network request: {IsNetworkRequest})",
                paperName, printerName, isNetworkRequest);
            return null;
        }

        return (double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
            double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Puts the longer side first, e.g. "PR (4x6)" gives "PR (6x4)"; PrinterSettings swaps the
    /// parsed inches in its JSON when the name changed.
    /// </summary>
    public static string RearrangeDimensions(string paperName)
    {
        var match = s_dimensions.Match(paperName);
        var size = ParseDimensions(paperName, false, null);
        if (size is null || size.Value.Item1 >= size.Value.Item2) return paperName;

        return paperName.Substring(0, match.Index) + $"({match.Groups[2].Value}x{match.Groups[1].Value})" +
               paperName.Substring(match.Index + match.Length);
    }

    /// <summary>
    /// 6x4 sheets, either way round, come first in a printer's list; strip entries never do.
    /// </summary>
    public static bool IsPreferredSize(PrinterSettings printerSettings) =>
        !printerSettings.Is2inchCut &&
        s_preferredSizes.Contains((printerSettings.ParsedPaperWidth, printerSettings.ParsedPaperHeight));

    /// <summary>
    /// True when a whitelist key stands in the driver name and the parsed size equals one of that
    /// key's sizes; "x 2" papers never are.
    /// </summary>
    public static bool IsWhitelistedFor2inchCut(string driverName, string paperName, (double, double)? parsedPaperSize,
        Dictionary<string, List<PaperSize>> whiteList)
    {
        if (parsedPaperSize is null || string.IsNullOrEmpty(driverName) || paperName.Contains(") x 2")) return false;

        return whiteList.Any(entry => driverName.IndexOf(entry.Key, StringComparison.OrdinalIgnoreCase) >= 0 &&
                                      entry.Value.Any(size => ParseTargetPaperSize(size) == parsedPaperSize));
    }

    /// <summary>
    /// A PaperSize in inches; null for a missing or empty size.
    /// </summary>
    public static (double width, double height)? ParseTargetPaperSize(PaperSize? paperSize)
    {
        if (paperSize is null || paperSize.Width <= 0 || paperSize.Height <= 0) return null;
        return (paperSize.Width / 100.0, paperSize.Height / 100.0);
    }

    /// <summary>
    /// How many 2-inch parts a side of that many inches holds.
    /// </summary>
    public static int AmountOfParts(double inches) => (int)Math.Floor(inches / 2);

    /// <summary>
    /// Sets the parsed inches from the paper name, or else from the document's paper size.
    /// </summary>
    public static void ResolveNotParsedPaperDimensions(PrinterSettings requestedPrinter, PrintDocument printDoc)
    {
        var size = ParseDimensions(requestedPrinter.OriginalCurrentPaperName, false, requestedPrinter.OriginalName) ??
                   ParseTargetPaperSize(printDoc.DefaultPageSettings.PaperSize);
        if (size is null)
        {
            ErrorNotifyer.Log("Paper dimensions could not be resolved: " + requestedPrinter.OriginalCurrentPaperName,
                requestedPrinter.Name, LogIssueLevelType.Warning);
            return;
        }

        requestedPrinter.ParsedPaperWidth = size.Value.Item1;
        requestedPrinter.ParsedPaperHeight = size.Value.Item2;
    }

    /// <summary>
    /// Selects the printer's paper named like the requested entry's original paper name on the
    /// document, and sets isPaperSizeExisting when found.
    /// </summary>
    public static void ResolvePhotoPrinterPaperDimensions(PrinterSettings requestedPrinter, PrintDocument printDoc,
        ref bool isPaperSizeExisting)
    {
        var paperSize = printDoc.PrinterSettings.PaperSizes.Cast<PaperSize>()
            .FirstOrDefault(p => p.PaperName == requestedPrinter.OriginalCurrentPaperName);
        if (paperSize is null)
        {
            ErrorNotifyer.Log("Paper size not found: " + requestedPrinter.OriginalCurrentPaperName,
                requestedPrinter.Name, LogIssueLevelType.Warning, null, true);
            return;
        }

        printDoc.DefaultPageSettings.PaperSize = paperSize;
        isPaperSizeExisting = true;
        if (requestedPrinter.ParsedPaperWidth <= 0)
            ResolveNotParsedPaperDimensions(requestedPrinter, printDoc);
    }

    /// <summary>
    /// The 2-inch cut is a setting in the DNP driver's private data, whose layout is not known
    /// here, so the request can only be logged. Never throws.
    /// </summary>
    public static void SetCut2InchSafe(ref PrintDocument printDoc, string printerName, bool enable)
    {
        try
        {
            ErrorNotifyer.Log($"2-inch cut {(enable ? "on" : "off")} requested for {printerName} " +
                              $"({printDoc.DocumentName}): the driver setting is not reachable, the sheet prints uncut",
                nameof(SetCut2InchSafe), LogIssueLevelType.Warning);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SetCut2InchSafe failed for {PrinterName}", printerName);
        }
    }
}
