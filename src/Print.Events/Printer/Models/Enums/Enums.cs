using Print.Events.Helper.Extensions;

namespace Print.Events.Printer.Models.Enums;

/// <summary>
/// The printer status sent to the iOS app; the string values are what it receives.
/// </summary>
public enum StatusType
{
    [StringValue("unknown")] Unknown,
    [StringValue("ready")] Ready,
    [StringValue("printing")] Printing,
    [StringValue("offline")] Offline,
    [StringValue("paperOut")] PaperOut,
    [StringValue("paperJam")] PaperJam,
    [StringValue("doorOpen")] DoorOpen,
    [StringValue("error")] Error,
    [StringValue("checkPrinter")] CheckPrinter
}

/// <summary>
/// Win32_Printer.PrinterStatus.
/// </summary>
public enum PrinterStatusType
{
    Other = 1,
    Unknown = 2,
    Idle = 3,
    Printing = 4,
    WarmUp = 5,
    StoppedPrinting = 6,
    Offline = 7
}

/// <summary>
/// Win32_Printer.ExtendedPrinterStatus.
/// </summary>
public enum ExtendedPrinterStatusEnum
{
    Other = 1,
    Unknown = 2,
    Idle = 3,
    Printing = 4,
    WarmUp = 5,
    StoppedPrinting = 6,
    Offline = 7
}

/// <summary>
/// Win32_Printer.DetectedErrorState and ExtendedDetectedErrorState, which agree up to Jammed.
/// </summary>
public enum ExtendedDetectedErrorStateType
{
    [StringValue("Unknown")] Unknown = 0,
    [StringValue("Other")] Other = 1,
    [StringValue("No Error")] NoError = 2,
    [StringValue("Low Paper")] LowPaper = 3,
    [StringValue("No Paper")] NoPaper = 4,
    [StringValue("Low Toner")] LowToner = 5,
    [StringValue("No Toner")] NoToner = 6,
    [StringValue("Door Open")] DoorOpen = 7,
    [StringValue("Jammed")] Jammed = 8,
    [StringValue("Service Requested")] ServiceRequested = 9
}

/// <summary>
/// Win32_Printer.PrinterState, the spooler's status bits.
/// </summary>
[Flags]
public enum PrinterStateType
{
    Idle = 0,
    Offline = 128,
    Printing = 1024
}

public enum CombinedErrorStateType
{
    [StringValue("Offline")] Offline,
    [StringValue("Printing")] Printing,
    [StringValue("Please check the printer")] PleaseCheckThePrinter
}
