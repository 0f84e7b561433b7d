/*
 * Reads the printers from the WMI Win32_Printer class and turns each one into PrinterSettings
 * entries, and also stores and prints uploaded JPEG files. InitPrinters, GetPrintersForiOS and
 * GetAsync share one pipeline. BuildPrinterSettingsFromManagementObject reads the WMI properties,
 * SetPrinterCombinedErrorState derives CombinedErrorState and Status, and each photo printer is
 * expanded into one clone per paper name by AddPaperSizeVariantsToPrintersList, with optional
 * 2-inch-cut clones, before SortClonnedPrinters orders them. The three entry points differ in
 * threading, in network-printer filtering, and in where isNetworkRequest is passed. Static
 * StartAppSettings flags are read on every enumeration and written by SetPrinterSettings. A print
 * needs an earlier UploadJpgImageAsync, whose token PrintAsync must use within about a minute,
 * before the file is deleted.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using System.Management;
using Print.Events.DB.Services;
using Print.Events.Helper;
using Print.Events.Helper.Extensions;
using Print.Events.Helper.IssueReporting;
using Print.Events.Printer.Models;
using Print.Events.Printer.Models.Enums;
using Print.Events.UI.ErrorNotifyer;
using Serilog;
using PrinterSettings = Print.Events.Printer.Models.PrinterSettings;

namespace Print.Events.Printer.Services;

/// <summary>
/// The raw-data sender is the only instance field. Everything else this class uses is static:
/// settings flags, whitelist sizes, or fresh WMI reads made on each call.
/// </summary>
public class PrinterService : IPrinterService
{
    /// <summary>
    /// Used only by PrintAsync to send the uploaded file bytes to the chosen printer entry.
    /// </summary>
    private readonly IPrintRawDataService _printRawDataService;

    /// <summary>
    /// GetStatus returns Ready, Not_Ready or Unknown as StatusUI. SetPrinterCombinedErrorState
    /// compares StatusUI with Ready and Not_Ready ignoring case, so editing these texts changes how
    /// Status is assigned.
    /// </summary>
    public const string Ready = "Ready";
    public const string Not_Ready = "Not Ready";
    public const string No_Error = "No Error";
    public const string Unknown = "Unknown Status";
    /// <summary>
    /// PaperSize measures in hundredths of an inch, so 600 by 400 is six by four inches.
    /// ParseTargetPaperSize turns these objects into the width and height compared against parsed
    /// paper sizes.
    /// </summary>
    private static readonly PaperSize s_sixByFour = new() { Width = 600, Height = 400 };
    private static readonly PaperSize s_fourBySix = new() { Width = 400, Height = 600 };
    private static readonly PaperSize s_fourByFour = new() { Width = 400, Height = 400 };

    /// <summary>
    /// Keys are matched as case-insensitive substrings of a driver name. The list for a key holds
    /// the only paper sizes that can get 2-inch-cut clones for that driver.
    /// </summary>
    public static readonly Dictionary<string, List<PaperSize>> s_2InchWhiteList = new()
    {
        { "DS620", new List<PaperSize> { s_sixByFour, s_fourBySix } },
        { "RX1", new List<PaperSize> { s_sixByFour, s_fourBySix } },
        { "DS40", new List<PaperSize> { s_sixByFour, s_fourBySix } },
        { "QW410", new List<PaperSize> { s_fourBySix, s_fourByFour } }
    };

    /// <summary>
    /// Both arguments must be non-null or construction throws ArgumentNullException. Only the
    /// raw-data service is kept.
    /// </summary>
    public PrinterService(IPrintRawDataService printRawDataService, IDbService dbService)
    {
        ArgumentNullException.ThrowIfNull(printRawDataService);
        ArgumentNullException.ThrowIfNull(dbService);

        _printRawDataService = printRawDataService;
    }

    /// <summary>
    /// Enumerates printers synchronously. A failure on one printer is logged and that printer is
    /// skipped. A failure in the query itself is logged, and the printers gathered so far are
    /// returned. The elapsed time is logged on every call, even after a failure.
    /// </summary>
    public List<PrinterSettings> InitPrinters()
    {
        Log.Logger.Information("InitPrinters() started");

        var sw = Stopwatch.StartNew();
        var printers = new List<PrinterSettings>();

        try
        {
            // GetAwaiter().GetResult() blocks the calling thread until the WMI query finishes, and
            // rethrows its exception unwrapped into the outer catch.
            var wmiPrinters = PrinterHelper.GetWmiResultsAsync("SELECT * from Win32_Printer").GetAwaiter().GetResult();

            foreach (var printer in wmiPrinters)
            {
                // Null entries from the query are skipped rather than failing the whole
                // enumeration.
                if (printer == null) continue;

                try
                {
                    // printerState is the raw WMI PrinterState number.
                    // SetPrinterCombinedErrorState needs it for its offline test.
                    var printerSettings = BuildPrinterSettingsFromManagementObject(printer ,out var printerState, true);
                    // IsRealPrinter decides from the port name. With HideVirtualPrinters set,
                    // non-real printers are dropped before any state work is done.
                    var isRealPrinter = PrinterHelper.IsRealPrinter(printerSettings.PortName);
                    if (StartAppSettings.HideVirtualPrinters && !isRealPrinter)
                    {
                        continue;
                    }

                    // A photo printer needs a paper-name list and a non-empty name, and then must
                    // pass either helper test. Because && short-circuits, neither helper is
                    // reached with null paper names or an empty name.
                    var isPhotoPrinter = printerSettings.CuttingOptions != null &&
                                         !string.IsNullOrEmpty(printerSettings.OriginalName) &&
                                         (PrinterHelper.IsPhotoPrinter(printerSettings.CuttingOptions,printerSettings.OriginalName)
                                          || PrinterHelper.IsKnownDnpPrinter(printerSettings.OriginalName));

                    // State is computed on the base object before cloning, because each paper
                    // clone copies StatusUI, Status and CombinedErrorState from it.
                    SetPrinterCombinedErrorState(printer, printerSettings, printerState, isRealPrinter, isPhotoPrinter);

                    if (isPhotoPrinter)
                    {
                        printerSettings.IsPhotoPrinter = true;
                        // The count is only a capacity hint. The list can end up shorter (skipped
                        // names) or longer (2-inch variants).
                        var clonnedPrinters = new List<PrinterSettings>(printerSettings.CuttingOptions!.Count());

                        // The base printerSettings object is never added itself. Only its
                        // per-paper clones reach the result.
                        foreach (var paperName in printerSettings.CuttingOptions!)
                        {
                            AddPaperSizeVariantsToPrintersList(printerSettings, paperName, clonnedPrinters);
                        }

                        // Sorting happens per printer, so the entries of one physical printer stay
                        // together in the result, in WMI order between printers.
                        printers.AddRange(SortClonnedPrinters(clonnedPrinters));
                    }
                    else
                    {
                        if (StartAppSettings.IsShowNonPhotoPrinters)
                        {
                            // A non-photo printer is added once with its paper list cleared. When
                            // IsShowNonPhotoPrinters is false, it is left out entirely.
                            printerSettings.CuttingOptions = null;
                            printers.Add(printerSettings);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This catch sits inside the loop, so one bad printer does not stop the others
                    // from being listed.
                    ErrorNotifyer.Log("Error: " + ex.Message,
                        "InitPrinter Error",
                        LogIssueLevelType.Error,
                        ex);
                }
            }
        }
        catch (Exception ex)
        {
            ErrorNotifyer.Log("Error: " + ex.Message, nameof(InitPrinters) + " Error", LogIssueLevelType.Error,
                ex);
        }
        finally
        {
            sw.Stop();
            // Logged at Informational level in finally, so the timing is reported for both
            // successful and failed runs.
            ErrorNotifyer.Log(string.Format("Elapsed {0}: {1} ms", nameof(InitPrinters), sw.ElapsedMilliseconds),
                nameof(InitPrinters) + " performance", LogIssueLevelType.Informational);
        }

        return printers;
    }

    /// <summary>
    /// OrderByDescending ranks true above false, so entries for which IsPreferredSize returns true
    /// come first. Ties are ordered by CurrentPaperName with the default string comparer, which is
    /// culture-sensitive.
    /// </summary>
    private static IEnumerable<PrinterSettings> SortClonnedPrinters(
        IEnumerable<PrinterSettings> clonnedPrinters)
    {
        var sorted = clonnedPrinters
            .OrderByDescending(PrinterHelper.IsPreferredSize)
            .ThenBy(p => p.CurrentPaperName)
            .ToList();
        return sorted;
    }

    /// <summary>
    /// Adds at most one clone for this paper name, plus any 2-inch variants of that clone, to the
    /// caller's list. The base printer object is only read.
    /// </summary>
    private void AddPaperSizeVariantsToPrintersList(PrinterSettings printerSettings, string paperName,
        List<PrinterSettings> printers, bool isNetworkRequest = false)
    {
        // Paper names containing ") x 2" add nothing at all, neither a normal entry nor a 2-inch
        // variant.
        if (paperName.Contains(") x 2")) return;

        // A null parse result leaves ParsedPaperWidth and ParsedPaperHeight at -1 and rules out
        // the 2-inch branch below.
        var parsedPaperSize =
            PrinterHelper.ParseDimensions(paperName, isNetworkRequest, printerSettings.OriginalName);
        // If DeepClone returns null, nothing is added for this paper name and the 2-inch check
        // below is skipped too.
        var printerSettingsClonned = printerSettings.DeepClone();
        if (printerSettingsClonned is not null)
        {
            // CurrentPaperName holds the rearranged text used for display, sorting and the entry
            // name. OriginalCurrentPaperName keeps the driver's exact paper name.
            var rearranged = PrinterHelper.RearrangeDimensions(paperName);
            printerSettingsClonned.CurrentPaperName = rearranged;
            printerSettingsClonned.OriginalCurrentPaperName = paperName;
            printerSettingsClonned.ParsedPaperWidth =
                parsedPaperSize is not null ? parsedPaperSize.Value.Item1 : -1;
            printerSettingsClonned.ParsedPaperHeight =
                parsedPaperSize is not null ? parsedPaperSize.Value.Item2 : -1;
            // These three are set from the base explicitly, so each paper entry shows the state
            // computed by SetPrinterCombinedErrorState.
            printerSettingsClonned.StatusUI = printerSettings.StatusUI;
            printerSettingsClonned.Status = printerSettings.Status;
            printerSettingsClonned.CombinedErrorState = printerSettings.CombinedErrorState;
            // Name becomes the base name, a space, and the rearranged paper text. DeviceID takes
            // the same value, so every paper entry of one printer gets its own identifier.
            printerSettingsClonned.Name = printerSettingsClonned.Name + " " + rearranged;
            printerSettingsClonned.DeviceID = printerSettingsClonned.Name;
            printers.Add(printerSettingsClonned);
        }


        // All four conditions must hold: a clone exists, the global flag is on, the size parsed,
        // and IsWhitelistedFor2inchCut accepts it. The clone just added is the source for the
        // variants.
        if (printerSettingsClonned is not null && StartAppSettings.Is2inchCutEnabled &&
            parsedPaperSize is not null &&
            PrinterHelper.IsWhitelistedFor2inchCut(printerSettingsClonned.DriverName, paperName, parsedPaperSize,
                s_2InchWhiteList))
        {
            Handle2InchCutWhitelistedPrinters(printerSettingsClonned, parsedPaperSize, printers);
        }
    }

    /// <summary>
    /// For the whitelist key found in the driver name, adds one extra clone per listed target size
    /// that equals the parsed size exactly. The clone is named by how many 2-inch parts fit.
    /// </summary>
    private void Handle2InchCutWhitelistedPrinters(PrinterSettings printerSettingsClonned,
        (double width, double height)? parsedPaperSize, List<PrinterSettings> printers)
    {
        // The first key contained in DriverName wins, compared lower-cased with the current
        // culture. With no match the method returns and adds nothing.
        string whiteListKey = s_2InchWhiteList.Keys.FirstOrDefault(p =>
            printerSettingsClonned.DriverName.ToLower().Contains(p.ToLower()));
        if (string.IsNullOrEmpty(whiteListKey)) return;

        var targetPaperSizes = s_2InchWhiteList[whiteListKey];
        foreach (var targetPaperSize in targetPaperSizes)
        {
            var targetSize = PrinterHelper.ParseTargetPaperSize(targetPaperSize);
            // Sizes are compared with exact double equality. A clone whose parsed size differs
            // from every listed size gets no 2-inch variant.
            if (targetSize is not null && printerSettingsClonned.ParsedPaperWidth == targetSize.Value.width &&
                printerSettingsClonned.ParsedPaperHeight == targetSize.Value.height)
            {
                // Entry names containing "PR (" swap the roles of the two sides. With target width
                // W and height H, a plain entry becomes "(n-2xW)" with n = AmountOfParts(H). A PR
                // entry becomes "PR (n-2xH)" with n = AmountOfParts(W).
                var prFormat = printerSettingsClonned.Name.Contains("PR (") ? "PR " : string.Empty;
                var width = prFormat == string.Empty ? targetSize.Value.width : targetSize.Value.height;
                var amountOfGaps = PrinterHelper.AmountOfParts(prFormat == string.Empty
                    ? targetSize.Value.height
                    : targetSize.Value.width);

                // Cloned from the paper entry, so the variant starts with that entry's fields,
                // including OriginalCurrentPaperName.
                var printerSettingsClonned2Inch = printerSettingsClonned.DeepClone();
                if (printerSettingsClonned2Inch is not null)
                {
                    printerSettingsClonned2Inch.CurrentPaperName =
                        $"{prFormat}({amountOfGaps}-2x{width})";
                    printerSettingsClonned2Inch.OriginalCurrentPaperName =
                        printerSettingsClonned.OriginalCurrentPaperName;
                    // The parsed size and PartWidth take the target width and height, and
                    // PartHeight is fixed at 2 to mark the strip height.
                    printerSettingsClonned2Inch.ParsedPaperWidth =
                        targetSize is not null ? targetSize.Value.width : -1;
                    printerSettingsClonned2Inch.ParsedPaperHeight =
                        targetSize is not null ? targetSize.Value.height : -1;
                    printerSettingsClonned2Inch.PartWidth =
                        targetSize is not null ? targetSize.Value.width : -1;
                    printerSettingsClonned2Inch.PartHeight =
                        targetSize is not null ? 2 : -1;
                    printerSettingsClonned2Inch.StatusUI = printerSettingsClonned.StatusUI;
                    printerSettingsClonned2Inch.Status = printerSettingsClonned.Status;
                    printerSettingsClonned2Inch.CombinedErrorState = printerSettingsClonned.CombinedErrorState;
                    // Built from OriginalName, not the clone's Name, so the first clone's paper
                    // suffix is not repeated. Printer P gives "P (n-2xW)", and DeviceID copies it.
                    printerSettingsClonned2Inch.Name = printerSettingsClonned2Inch.OriginalName + " " + printerSettingsClonned2Inch.CurrentPaperName;
                    printerSettingsClonned2Inch.DeviceID = printerSettingsClonned2Inch.Name;
                    // Is2inchCut marks this entry as a cut variant, as distinct from a plain paper
                    // entry.
                    printerSettingsClonned2Inch.Is2inchCut = true;
                    printers.Add(printerSettingsClonned2Inch);
                }
            }
        }
    }

    /// <summary>
    /// WMI values come back as text; invariant culture is tried first, then the current culture.
    /// Empty or unreadable input gives 0, which later code reads as a real state (PrinterState 0
    /// is an idle printer).
    /// </summary>
    private static int ParsePrinterStatus(string value)
    {
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
            return number;

        // Fallback to current culture
        if (int.TryParse(value, out number))
            return number;

        return 0;
    }

    /// <summary>
    /// Numeric WMI properties go through ParsePrinterStatus, so missing or unreadable values become
    /// 0 before the enum casts. Unboxing Default, Network or WorkOffline throws if WMI returns null
    /// for them, and the caller's per-printer catch then skips that printer.
    /// </summary>
    private PrinterSettings BuildPrinterSettingsFromManagementObject(ManagementBaseObject printer, out int printerState, bool isInitCall = false)
    {
        if (printer == null) throw new ArgumentNullException(nameof(printer));

        int printerStatus = ParsePrinterStatus(printer.GetPropertyValue("PrinterStatus")?.ToString() ?? string.Empty);
        int extendedPrinterStattus = ParsePrinterStatus(printer.GetPropertyValue("ExtendedPrinterStatus")?.ToString() ?? string.Empty);
        // Casting an int to an enum does not validate it. An undefined number is kept, and its
        // ToString gives the digits.
        var extendedPrinterStatusEnum = (ExtendedPrinterStatusEnum)extendedPrinterStattus;
        int extendedDetectedErrorState = ParsePrinterStatus(printer.GetPropertyValue("ExtendedDetectedErrorState")?.ToString() ?? string.Empty);
        var extendedDetectedErrorStateStr = ((ExtendedDetectedErrorStateType)extendedDetectedErrorState)
            .GetStringValue();
        var name = GetPrinterProperty(printer, "Name");
        var portName = GetPrinterProperty(printer, "PortName");

        printerState = ParsePrinterStatus(printer.GetPropertyValue("PrinterState")?.ToString() ?? string.Empty);
        // PrinterState is stored as the enum's name text. The raw number is still returned through
        // printerState for the offline comparison.
        var printerStateStr = ((PrinterStateType)printerState).ToString();

        // The "as string[]" cast yields null when PrinterPaperNames is missing or not a string
        // array, and such a printer is then treated as non-photo by all callers.
        var printerSettings = new PrinterSettings
        {
            PrintProcessor = GetPrinterProperty(printer, "PrintProcessor") ?? string.Empty,
            DriverName = GetPrinterProperty(printer, "DriverName") ?? string.Empty,
            DetectedErrorState = PrinterHelper.GetError(printer) ?? string.Empty,
            HorizontalResolution = GetPrinterProperty(printer, "HorizontalResolution") ?? string.Empty,
            VerticalResolution = GetPrinterProperty(printer, "VerticalResolution") ?? string.Empty,
            IsDefault = (bool)printer.GetPropertyValue("Default"),
            StatusUI = GetStatus(printer),
            PrinterStatus = (PrinterStatusType)printerStatus,
            PrinterState = printerStateStr,
            ExtendedPrinterStatus = extendedPrinterStatusEnum.ToString(),
            ExtendedDetectedErrorState = extendedDetectedErrorStateStr,
            Name = name,
            OriginalName = name,
            PortName = portName,
            IsNetwork = (bool)printer.GetPropertyValue("Network"),
            WorkOffline = (bool)printer.GetPropertyValue("WorkOffline"),
            EnableBIDI = GetPrinterProperty(printer, "EnableBIDI") ?? string.Empty,
            EnableDevQueryPrint = GetPrinterProperty(printer, "EnableDevQueryPrint") ?? string.Empty,
            JobCountSinceLastReset = GetPrinterProperty(printer, "JobCountSinceLastReset") ?? string.Empty,
            KeepPrintedJobs = GetPrinterProperty(printer, "KeepPrintedJobs") ?? string.Empty,
            PrintJobDataType = GetPrinterProperty(printer, "PrintJobDataType") ?? string.Empty,
            StatusMessage = GetPrinterProperty(printer, "Status") ?? string.Empty,
            DeviceID = GetPrinterProperty(printer, "DeviceID") ?? string.Empty,
            IsDirect = GetPrinterProperty(printer, "Direct") ?? string.Empty,
            CuttingOptions = printer.GetPropertyValue("PrinterPaperNames") as string[]
        };

        if (printerSettings is not null)
        {
            // Without DNP media info, RemainingMediaAmount and MediaType stay empty and the model
            // type is None. Otherwise the model is resolved from the driver name.
            var dnpMediaInfo = PrinterHelper.GetDnpPrinterMediaInfo(printerSettings);
            printerSettings.RemainingMediaAmount = dnpMediaInfo != null ? dnpMediaInfo.MediaRemainingCounter : string.Empty;
            printerSettings.MediaType = dnpMediaInfo?.MediaTypeFormat ?? string.Empty;
            printerSettings.DnpPrinterModelType = dnpMediaInfo != null ? PrinterHelper.ResolveDnpPrinterModel(printerSettings?.DriverName) : Printer.PrinterInfo.DnpPrinterModelType.None;
        }

        return printerSettings;
    }

    /// <summary>
    /// Runs its checks in a fixed order. The offline tests win over printing, and printing wins
    /// over the measured status. Status is then adjusted for real Not Ready printers, and a Ready
    /// StatusUI overrides everything last.
    /// </summary>
    private void SetPrinterCombinedErrorState(ManagementBaseObject printer, PrinterSettings printerSettings,
    int printerState, bool isRealPrinter, bool isPhotoPrinter, bool isNetworkRequest = false)
    {
        // Unknown is kept when the chosen lookup cannot tell, and it later selects
        // PleaseCheckThePrinter.
        var status = StatusType.Unknown;

        // Ordinary calls read the status from the WMI object. Network requests use the detailed
        // lookup by name, but only for local photo printers.
        if (!isNetworkRequest)
        {
            status = PrinterHelper.LightweightPrinterStatus(printer);
        }
        else
        {
            if (printerSettings.IsNetwork || !isPhotoPrinter)
            {
                status = PrinterHelper.LightweightPrinterStatus(printer);
            }
            else
            {
                // GetDetailedStatus is keyed by OriginalName, not by the WMI object.
                status = PrinterHelper.GetDetailedStatus(printerSettings.OriginalName);
            }
        }

        // PrinterState 128, WorkOffline, an "Offline" extended status or an "unknown" status
        // message all count as offline; state 0 is an idle printer.
        if ((printerSettings.WorkOffline ||
             printerState == (int)PrinterStateType.Offline || "Offline".Equals(printerSettings.ExtendedPrinterStatus)) ||
            "unknown".Equals(printerSettings.StatusMessage?.ToLower()))
        {
            // Set even while the error state says printing, because this branch is tested first.
            printerSettings.CombinedErrorState = CombinedErrorStateType.Offline.GetStringValue();
        }
        else if (printerSettings.DetectedErrorState.ToLower()
                 .Equals(CombinedErrorStateType.Printing.GetStringValue().ToLower()))
        {
            // DetectedErrorState is compared ignoring case and is never null here, because it was
            // built with ?? string.Empty.
            printerSettings.CombinedErrorState = CombinedErrorStateType.Printing.GetStringValue();
        }
        else
        {
            // Virtual printers, and real printers whose status stays Unknown, both get
            // PleaseCheckThePrinter instead of a friendly status text.
            if (isRealPrinter && status != StatusType.Unknown)
                printerSettings.CombinedErrorState = status.GetStringValue().ToFriendlyString();
            else
                printerSettings.CombinedErrorState = CombinedErrorStateType.PleaseCheckThePrinter.GetStringValue();
        }

        // Only real printers with a name and a StatusUI of Not Ready get their Status refined in
        // this block.
        if (printerSettings.StatusUI.ToLower().Equals(Not_Ready.ToLower()) & isRealPrinter &&
            !string.IsNullOrEmpty(printerSettings.OriginalName))
        {
            if (!status.Equals(StatusType.Unknown.GetStringValue())) printerSettings.Status = status;

            // A still-unknown Status is mapped from the combined state: Offline to Offline,
            // Printing to Printing, PleaseCheckThePrinter to CheckPrinter. A friendly-status
            // combined state leaves it Unknown.
            if (printerSettings.Status == StatusType.Unknown)
            {
                if (printerSettings.CombinedErrorState == CombinedErrorStateType.Offline.GetStringValue())
                    printerSettings.Status = StatusType.Offline;

                if (printerSettings.CombinedErrorState == CombinedErrorStateType.Printing.GetStringValue())
                    printerSettings.Status = StatusType.Printing;

                if (printerSettings.CombinedErrorState ==
                    CombinedErrorStateType.PleaseCheckThePrinter.GetStringValue())
                    printerSettings.Status = StatusType.CheckPrinter;
            }
        }

        // Applied last, so it overrides every earlier step. A printer whose GetError text equals
        // the printing value has StatusUI Ready, so it ends with CombinedErrorState Printing and
        // Status Ready.
        if (printerSettings.StatusUI.ToLower().Equals(Ready.ToLower()))
            printerSettings.Status = StatusType.Ready;
    }

    /// <summary>
    /// Runs the same synchronous pipeline as InitPrinters, but computes state with isNetworkRequest
    /// true, so local photo printers get a detailed status by name. Paper parsing still uses the
    /// default. Errors and timing are logged under GetPrinterSettings titles.
    /// </summary>
    public List<PrinterSettings> GetPrintersForiOS()
    {
        var sw = Stopwatch.StartNew();
        var printers = new List<PrinterSettings>();
        try
        {
            var wmiPrinters =
                PrinterHelper.GetWmiResultsAsync("SELECT * from Win32_Printer").GetAwaiter().GetResult();
            foreach (var printer in wmiPrinters)
            {
                if (printer == null) continue;

                try
                {
                    var printerSettings = BuildPrinterSettingsFromManagementObject(printer, out var printerState, false);
                    var isRealPrinter = PrinterHelper.IsRealPrinter(printerSettings.PortName);
                    if (StartAppSettings.HideVirtualPrinters && !isRealPrinter)
                    {
                        continue;
                    }

                    var isPhotoPrinter = printerSettings.CuttingOptions != null &&
                                         !string.IsNullOrEmpty(printerSettings.OriginalName) &&
                                         (PrinterHelper.IsPhotoPrinter(printerSettings.CuttingOptions,
                                              printerSettings.OriginalName)
                                          || PrinterHelper.IsKnownDnpPrinter(printerSettings.OriginalName));

                    SetPrinterCombinedErrorState(printer, printerSettings, printerState, isRealPrinter,
                        isPhotoPrinter, true);

                    if (isPhotoPrinter)
                    {
                        printerSettings.IsPhotoPrinter = true;
                        var clonnedPrinters = new List<PrinterSettings>(printerSettings.CuttingOptions!.Count());
                        foreach (var paperName in printerSettings.CuttingOptions!)
                        {
                            AddPaperSizeVariantsToPrintersList(printerSettings, paperName, clonnedPrinters);
                        }

                        printers.AddRange(SortClonnedPrinters(clonnedPrinters));
                    }
                    else
                    {
                        if (StartAppSettings.IsShowNonPhotoPrinters)
                        {
                            printerSettings.CuttingOptions = null;
                            printers.Add(printerSettings);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorNotifyer.Log("Error: " + ex.Message, "GetPrinterSettings Error",
                        LogIssueLevelType.Error, ex
                    );
                }
            }
        }
        catch (Exception ex)
        {
            ErrorNotifyer.Log("Error: " + ex.Message, "GetPrinterSettings Error",
                LogIssueLevelType.Error, ex
            );
        }
        finally
        {
            sw.Stop();
            ErrorNotifyer.Log(
                string.Format("Elapsed {0}: {1} ms", "GetPrinterSettings", sw.ElapsedMilliseconds),
                "UpdatePrintersAsync performance", LogIssueLevelType.Informational);
        }

        return printers;
    }

    /// <summary>
    /// Runs the whole enumeration on the thread pool. Unlike the other paths, it also drops network
    /// printers when ShowNetworkPrinters is off, and it passes isNetworkRequest only to paper
    /// parsing. Failures inside return the printers gathered so far. An exception escaping the task
    /// returns an empty list.
    /// </summary>
    public async Task<List<PrinterSettings>> GetAsync(bool isNetworkRequest = false)
    {
        try
        {
            return await Task.Run(async () =>
            {
                var sw = Stopwatch.StartNew();
                var printers = new List<PrinterSettings>();
                try
                {
                    // Read once, so every printer in this call is filtered against the same
                    // setting value.
                    var showNetworkPrinters = StartAppSettings.ShowNetworkPrinters;
                    var wmiPrinters =
                        await PrinterHelper.GetWmiResultsAsync(
                            "SELECT * from Win32_Printer");
                    foreach (var printer in wmiPrinters)
                    {
                        if (printer == null) continue;
                        try
                        {
                            var printerSettings = BuildPrinterSettingsFromManagementObject(printer, out var printerState,false);
                            var isRealPrinter = PrinterHelper.IsRealPrinter(printerSettings.PortName);
                            // Either filter skips the printer before any state or paper work is
                            // done.
                            if ((StartAppSettings.HideVirtualPrinters && !isRealPrinter) ||
                                (!showNetworkPrinters && printerSettings.IsNetwork)) continue;

                            var isPhotoPrinter = printerSettings.CuttingOptions != null &&
                                                 !string.IsNullOrEmpty(printerSettings.OriginalName) &&
                                                 (PrinterHelper.IsPhotoPrinter(printerSettings.CuttingOptions,
                                                      printerSettings.OriginalName)
                                                  || PrinterHelper.IsKnownDnpPrinter(printerSettings.OriginalName));

                            SetPrinterCombinedErrorState(printer, printerSettings, printerState, isRealPrinter, isPhotoPrinter,false);

                            if (isPhotoPrinter)
                            {
                                printerSettings.IsPhotoPrinter = true;
                                // Reset on the base before cloning, so the paper entries are built
                                // from a zero paper size.
                                printerSettings.PaperWidth = 0;
                                printerSettings.PaperHeight = 0;
                                var clonnedPrinters = new List<PrinterSettings>(printerSettings.CuttingOptions!.Count());
                                foreach (var paperName in printerSettings.CuttingOptions!)
                                {
                                    AddPaperSizeVariantsToPrintersList(printerSettings, paperName,
                                        clonnedPrinters, isNetworkRequest);
                                }

                                printers.AddRange(SortClonnedPrinters(clonnedPrinters));
                            }
                            else
                            {
                                if (StartAppSettings.IsShowNonPhotoPrinters)
                                {
                                    printerSettings.CuttingOptions = null;
                                    printers.Add(printerSettings);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ErrorNotifyer.Log("Error: " + ex.Message, "GetAsync - Printers. Error",
                                LogIssueLevelType.Error, ex
                            );
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorNotifyer.Log("Error: " + ex.Message, "GetAsync - Printers. Error",
                        LogIssueLevelType.Error, ex
                    );
                }
                finally
                {
                    sw.Stop();
                    ErrorNotifyer.Log(
                        string.Format("Elapsed {0}: {1} ms", nameof(GetAsync), sw.ElapsedMilliseconds),
                        "GetAsync - Printers performance", LogIssueLevelType.Informational);
                }

                return printers;
            });
        }
        catch (Exception ex)
        {
            ErrorNotifyer.Log("Error: " + ex.Message, "GetAsync Error", LogIssueLevelType.Error, ex
            );
            // Callers such as PrintAsync get an empty list rather than an exception, and then find
            // no matching printer.
            return new List<PrinterSettings>();
        }
    }

    /// <summary>
    /// Returns Ready if GetError reports printing. Otherwise it returns Ready when the printer is
    /// not offline, DetectedErrorState is 0 or 2, and PrinterStatus is 0 to 3; anything else gives
    /// Not_Ready. For example, with WorkOffline false, state 2 and status 3 the result is Ready,
    /// while status 4 gives Not_Ready. Any exception logs and returns Unknown.
    /// </summary>
    public string GetStatus(ManagementBaseObject printer)
    {
        // Read before the try block, so the printer name can go into the error message if a later
        // step throws.
        var printerName = Convert.ToString(printer["Name"]);
        try
        {
            var printStatus =
                GetPrinterProperty(printer, "PrinterStatus", true);
            var detectedErrorState =
                GetPrinterProperty(printer, "DetectedErrorState", true);
            // Unboxing throws if WorkOffline is null. The catch below then logs it and returns
            // Unknown.
            var workOffline =
                (bool)printer["WorkOffline"];
            int.TryParse(
                GetPrinterProperty(printer, "ExtendedPrinterStatus", true),
                out var extendedPrinterStatus);

            var printStatusInt =
                Convert.ToInt32(
                    printStatus);
            var extendedPrinterStatusStr =
                ((PrinterStatusType)printStatusInt)
                .GetStringValue();
            if (printStatus == null || detectedErrorState == null) return Not_Ready;

            var printState =
                Convert.ToInt32(
                    printStatus);
            var printStatusDetails =
                Convert.ToInt32(
                    detectedErrorState);
            var err =
                PrinterHelper.GetError(
                    printer);

            // A printer reporting printing counts as Ready even when WorkOffline is set, because
            // this return comes before the offline test.
            if (err.ToLower()
                .Equals(CombinedErrorStateType.Printing.GetStringValue()
                .ToLower()))
                return Ready;

            if (!workOffline && (printStatusDetails == 0 || printStatusDetails == 2)
                             &&
                             (printState == 0
                              || printState == 1
                              || printState == 2
                              || printState == 3))
                return Ready;

            return Not_Ready;
        }
        catch (Exception ex)
        {
            var error =
                "GetStatus Error: " + ex.Message + ", printer " +
                printerName;
            ErrorNotifyer.Log(error,
                "GetStatus Error", LogIssueLevelType.Error, ex);
            return Unknown;
        }
    }

    /// <summary>
    /// A null property gives "0" for numeric callers, so Convert.ToInt32 in GetStatus still
    /// receives a number. Other callers get an empty string.
    /// </summary>
    private string GetPrinterProperty(ManagementBaseObject printer, string property, bool isNumeric = false)
    {
        return printer[property] != null ? printer[property].ToString() : isNumeric ? "0" : string.Empty;
    }

    /// <summary>
    /// Returns true only when the raw send succeeds. A missing printer or missing file records a
    /// print issue with status 400 and returns false. An exception records 417 and returns false. A
    /// false result from the sender records no issue here.
    /// </summary>
    public async Task<bool> PrintAsync(PrintFileRequest request)
    {
        try
        {
            // Cleared first, so the issues reported afterwards come only from this attempt.
            ErrorNotifyer.ResetPrintIssues();

            var isNetworkRequest = false;
            // Printers are enumerated afresh on every print, so the ID must match an entry
            // GetAsync still produces, including its network and virtual filters.
            var printers = await GetAsync(isNetworkRequest);
            var requestedPrinter =
                printers.FirstOrDefault(p => p.Id.ToString() == request.PrinterId);
            if (requestedPrinter is null)
            {
                string bug = "requestedPrinter is not found. Please check the Printer ID";
                ErrorNotifyer.Log(bug, nameof(PrintAsync),
                    LogIssueLevelType.Warning);
                ErrorNotifyer.FillInPrintIssues(bug, null, 400, "Print Failed", nameof(PrintAsync));
                return false;
            }

            requestedPrinter.NumberOfCopies = request.NumberOfCopies;
            // Null covers a missing file, a token resolving outside the images folder, or a read
            // error. A missing or outside file also records its own 417 issue before the 400 issue
            // below.
            var fileToPrint = await ReadFileAsync(request.FileToken);
            if (fileToPrint is not null)
            {
                var printSuccess =
                    await _printRawDataService.SendRawDataToPrinterAsync(requestedPrinter, fileToPrint, request.Overscan);
                if (printSuccess)
                {
                    return true;
                }
            }
            else
            {
                string bug = "FileToken is wrong. FileToken: " + request.FileToken;
                ErrorNotifyer.Log(bug, requestedPrinter.Name,
                    LogIssueLevelType.Warning);
                ErrorNotifyer.FillInPrintIssues(bug, null, 400, "Print Failed", nameof(PrintAsync));
            }

            return false;
        }
        catch (Exception ex)
        {
            ErrorNotifyer.Log(ex.Message, nameof(PrintAsync) + " Error",
                LogIssueLevelType.Error, ex);
            ErrorNotifyer.FillInPrintIssues(ex.Message, ex, 417, "Print Failed", nameof(PrintAsync));
            return false;
        }
    }

    /// <summary>
    /// Saves the bytes as a token-named .jpg under the application-data images folder, creating the
    /// folder if needed. The file is deleted about a minute later whether or not it was printed.
    /// The returned token is the FileToken that PrintAsync expects.
    /// </summary>
    public async Task<UploadFileResponse> UploadJpgImageAsync(byte[] fileToPrint)
    {
        var token = Guid.NewGuid();
        var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var appImagesPath = $"{localAppDataPath}\\Print.Events\\images";
        if (!Directory.Exists(appImagesPath)) Directory.CreateDirectory(appImagesPath);

        var filePath = appImagesPath + $"\\{token}.jpg";
        // FileMode.CreateNew throws if the file exists, so any existing file with that name is
        // removed first.
        if (File.Exists(filePath)) File.Delete(filePath);

        using var stream = new FileStream(filePath, FileMode.CreateNew);

        using var ms = new MemoryStream(fileToPrint);

        await ms.CopyToAsync(stream);
        // Disposed explicitly so the file is flushed and closed before the response is returned.
        // The later using-dispose has nothing left to do.
        await stream.DisposeAsync();

        // The thread ends at the first await, and the delay and deletion continue on the thread
        // pool. An exception in this async lambda is not observed by the upload call.
        var timerThread = new Thread(async () =>
        {
            await Task.Delay(60000);
            if (File.Exists(filePath)) File.Delete(filePath);
        });
        timerThread.Start();

        // ExpirationDateTime is one minute ahead in UTC, matching the 60-second deletion delay.
        return new UploadFileResponse
        {
            ErrorMessage = string.Empty,
            ContentType = "image/jpeg",
            StatusCode = 201,
            ReasonPhrase = "Upload Success",
            ExpirationDateTime = DateTime.UtcNow.AddMinutes(1),
            FileToken = token.ToString()
        };
    }

    /// <summary>
    /// Resolves the token to a full path and accepts it only inside the images folder. For example,
    /// a token such as "..\\x" resolves above the folder, fails the prefix test, records a 417
    /// issue and returns null. Read errors are logged only and also return null.
    /// </summary>
    private async Task<byte[]?> ReadFileAsync(string name)
    {
        try
        {
            var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var appImagesPath = $"{localAppDataPath}\\Print.Events\\images";
            // The trailing separator keeps a sibling folder whose name begins with "images" from
            // passing the prefix test.
            var baseFullPath = Path.GetFullPath(appImagesPath + "\\");
            var filePath = Path.GetFullPath(appImagesPath + $"\\{name}.jpg");
            if (filePath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase) && File.Exists(filePath))
            {
                return await File.ReadAllBytesAsync(filePath);
            }
            else
                ErrorNotifyer.FillInPrintIssues("Image file not exist. Please check/refresh file token.", null, 417,
                    "Print Failed", nameof(ReadFileAsync));
        }
        catch (Exception ex)
        {
            ErrorNotifyer.Log("Error: " + ex.Message, nameof(ReadFileAsync) + " Error",
                LogIssueLevelType.Error, ex
            );
        }

        return null;
    }

    /// <summary>
    /// Configures application settings and initializes printing options based on the provided request.
    /// </summary>
    /// <param name="request">The settings of the printers from UI</param>
    public void SetPrinterSettings(SetupPrintersRequest request)
    {
        // These flags are static and shared by every enumeration path and every later print
        // request.
        StartAppSettings.IsShowNonPhotoPrinters = request.DisplayAllPrinters;
        StartAppSettings.IsPrintingEnabled = request.IsPrintingEnabled;
        StartAppSettings.IsPreviewEnabled = request.IsPreviewEnabled;

        // Re-enumerates so the new display setting is applied at once. The returned list is not
        // kept.
        InitPrinters();
    }
}
