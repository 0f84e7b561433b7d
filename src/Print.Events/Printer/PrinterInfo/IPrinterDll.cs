namespace Print.Events.Printer.PrinterInfo;

/// <summary>
/// A DNP model's status library: media type text and remaining prints on a port.
/// </summary>
public interface IPrinterDll
{
    string? GetMediaTypeExecute(string portName);

    int GetMediaCounterExecute(string portName);
}
