/*
 * Contract used by startup and the REST API: listing printers, reading a WMI printer's status,
 * uploading JPEG bytes, printing an uploaded file and applying setup switches.
 */
using System.Management;
using Print.Events.Printer.Models;

namespace Print.Events.Printer.Services;

public interface IPrinterService
{
    List<PrinterSettings> InitPrinters();

    List<PrinterSettings> GetPrintersForiOS();

    Task<List<PrinterSettings>> GetAsync(bool isNetworkRequest = false);

    string GetStatus(ManagementBaseObject printer);

    Task<bool> PrintAsync(PrintFileRequest request);

    Task<UploadFileResponse> UploadJpgImageAsync(byte[] fileToPrint);

    void SetPrinterSettings(SetupPrintersRequest request);
}
