/*
 * Contract for sending image or raw data to a chosen printer with an overscan value, plus a test
 * entry that prints an image file.
 */
using Print.Events.Printer.Models;

namespace Print.Events.Printer.Services;

public interface IPrintRawDataService
{
    Task<bool> SendRawDataToPrinterAsync(PrinterSettings requestedPrinter, byte[] rawData, decimal overscan);

    Task<int> PrintAndMonitorAsync(byte[] imageData, PrinterSettings requestedPrinter, decimal overscan);

    int InvokePrintImageForTest(string path, PrinterSettings printer, int page, int copies, decimal overscan);
}
