/*
 * Reads a printer's loaded media type and remaining print count through a model-specific
 * IPrinterDll, using WMI to find the printer's port when none is given. GetPrinterInfo resolves
 * the port. For the DS620 wrapper it also opens and closes a spooler handle and swaps in a port
 * starting with DNPUSB. It then asks the wrapper for the media type and the counter and packs both
 * into a DnpPrinterInfo. It returns null for the Unknown model name or on any exception, and an
 * empty DnpPrinterInfo when no port can be found; both WMI helpers log failures and return null
 * instead of throwing.
 */
using Macross.Json.Extensions;
using Print.Events.Helper;
using Print.Events.Helper.Extensions;
using Print.Events.Helper.IssueReporting;
using Print.Events.UI.ErrorNotifyer;
using System.Management;
using System.Runtime.InteropServices;
using static System.Net.Mime.MediaTypeNames;

namespace Print.Events.Printer.PrinterInfo
{
    internal abstract class PrinterInfoBase
    {
        /// <summary>
        /// The model's native wrapper; its runtime type also decides the DS620 port handling and
        /// whether the counter is reduced.
        /// </summary>
        protected readonly IPrinterDll _dnpDll;

        /// <summary>
        /// The Unicode charset binds the wide-character spooler entry point; only
        /// EnsurePrinterInitialized calls it.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(
            string pPrinterName,
            out nint phPrinter,
            nint pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(
            nint hPrinter
        );


        protected PrinterInfoBase(IPrinterDll dll)
        {
            _dnpDll = dll;
        }

        public virtual DnpPrinterInfo? GetPrinterInfo(string printerName, string? portName = null)
        {
            // Compares against the enum member's name, so a printer literally named Unknown
            // returns null before any port or DLL work.
            if (printerName == DnpPrinterModelType.Unknown.ToString()) return null;

            try
            {
                if (string.IsNullOrWhiteSpace(portName))
                {
                    portName = GetPortNameByPrinterName(printerName);

                    if (string.IsNullOrWhiteSpace(portName))
                    {
                        ErrorNotifyer.Log($"Port name for printer '{printerName}' could not be determined.", nameof(GetPrinterInfo), LogIssueLevelType.Warning, null, true);
                        // Returns an empty object rather than null, so a printer without a port
                        // can be told apart from a failed call.
                        return new DnpPrinterInfo();
                    }
                }

                // For DS620 the spooler handle is opened and closed first. The port, even one
                // passed in by the caller, is then replaced by the WMI-derived port; if no printer
                // matches, an empty info is returned.
                if (_dnpDll is PrinterDllDS620)
                {
                    EnsurePrinterInitialized(printerName);
                    portName = GetRealDnpPort(printerName);

                    if (string.IsNullOrWhiteSpace(portName))
                    {
                        return new DnpPrinterInfo();
                    }
                }

                // The media type is read before the counter; the raw string from the DLL, possibly
                // null, goes through PrinterHelper.ResolveMediaType.
                var mediaType = _dnpDll.GetMediaTypeExecute(portName);
                var printerMediaType = PrinterHelper.ResolveMediaType(mediaType);

                var remainingPrints = _dnpDll.GetMediaCounterExecute(portName);

                // Models other than DS620 and DS820 have 50 taken off a positive counter: 120
                // becomes 70 and 30 becomes -20, while 0 and negative values pass unchanged.
                if (!(_dnpDll is PrinterDllDS620 || _dnpDll is PrinterDllDS820) && remainingPrints > 0)
                {
                    remainingPrints -= 50;
                }

                // A counter of -1 becomes an empty string; on a reduced model a raw count of 49
                // also ends at -1 and shows as empty.
                var printerInfo = new DnpPrinterInfo()
                {
                    MediaRemainingCounter = remainingPrints != -1 ? remainingPrints.ToString() : string.Empty,
                    MediaTypeFormat = printerMediaType
                };

                return printerInfo;
            }
            catch (DllNotFoundException e)
            {
                // Raised when the model's native DLL cannot be loaded; like the other handlers, it
                // logs and returns null.
                ErrorNotifyer.Log($"DLL not found: {e.Message}, PrinterName: {printerName}, PortName: {portName}", nameof(GetPrinterInfo), LogIssueLevelType.Error, e);
                return null;
            }
            catch (EntryPointNotFoundException e)
            {
                // The DLL loaded but lacks the called export.
                ErrorNotifyer.Log($"Function not found in DLL: {e.Message}, PrinterName: {printerName}, PortName: {portName}", nameof(GetPrinterInfo), LogIssueLevelType.Error, e);
                return null;
            }
            catch (Exception e)
            {
                // Catches every other failure from the port lookup or either DLL call, not only
                // from reading the media type.
                ErrorNotifyer.Log($"Error invoking GetMediaType: {e.Message}, PrinterName: {printerName}, PortName: {portName}", nameof(GetPrinterInfo), LogIssueLevelType.Error, e);
                return null;
            }
        }

        private static string? GetPortNameByPrinterName(string? printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
                return null;

            try
            {
                // Blocks on the async WMI query. The name filter is applied in code, comparing
                // case-insensitively, and the first match wins.
                var query = PrinterHelper.GetWmiResultsAsync("SELECT Name, PortName FROM Win32_Printer").GetAwaiter().GetResult();

                foreach (ManagementObject mo in query)
                {
                    // Each enumerated object is disposed, including the matching one after its
                    // PortName is read.
                    using (mo)
                    {
                        string? name = mo["Name"]?.ToString();

                        if (string.IsNullOrEmpty(name))
                        {
                            continue;
                        }

                        if (string.Equals(name, printerName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Can still be null if the matched printer has no PortName value.
                            return mo["PortName"]?.ToString();
                        }
                    }
                }
            }
            catch (ManagementException ex)
            {
                ErrorNotifyer.Log($"WMI query failed for printer '{printerName}'", nameof(GetPortNameByPrinterName), LogIssueLevelType.Error, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                ErrorNotifyer.Log($"Access denied while querying printer '{printerName}'", nameof(GetPortNameByPrinterName), LogIssueLevelType.Error, ex);
            }
            catch (COMException ex)
            {
                ErrorNotifyer.Log($"WMI COM exception for printer '{printerName}'", nameof(GetPortNameByPrinterName), LogIssueLevelType.Error, ex);
            }
            catch (Exception ex)
            {
                ErrorNotifyer.Log($"Unexpected error while getting port name for printer '{printerName}'", nameof(GetPortNameByPrinterName), LogIssueLevelType.Error, ex);
            }
            // Reached when nothing matched or when a handler has logged an exception.
            return null;
        }

        /// <summary>
        /// For a matching printer, a port that does not start with DNPUSB is replaced by DNPUSB1.
        /// Null means no printer matched or the query failed.
        /// </summary>
        private static string? GetRealDnpPort(string printerName)
        {
            try
            {
                var queryResults = PrinterHelper.GetWmiResultsAsync("SELECT Name, PortName FROM Win32_Printer").GetAwaiter().GetResult();

                foreach (ManagementObject printer in queryResults)
                {
                    // Objects with no Name are skipped by the null-conditional check.
                    if (printer["Name"]?.ToString()?.Equals(printerName, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        var port = printer["PortName"]?.ToString();
                        // Example: DNPUSB2 is kept as is, while USB001 or a missing port becomes
                        // DNPUSB1.
                        if (port != null && port.StartsWith("DNPUSB", StringComparison.OrdinalIgnoreCase))
                            return port;
                        return "DNPUSB1";
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorNotifyer.Log($"Unexpected error while getting the DNP port for printer '{printerName}'", nameof(GetRealDnpPort), LogIssueLevelType.Error, ex);
            }
            return null;
        }

        public static void EnsurePrinterInitialized(string printerName)
        {
            // Only a successful open is closed; a failed open is ignored, and the handle is used
            // for nothing else.
            if (OpenPrinter(printerName, out var hPrinter, IntPtr.Zero))
                ClosePrinter(hPrinter);
        }
    }
}
