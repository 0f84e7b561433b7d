/*
 * Request and response bodies of the REST API. PrintFileRequest names the listed printer and the
 * uploaded file to print. UploadFileResponse is what POST /api/files returns, and its StatusCode
 * and ReasonPhrase become the HTTP status. SetupPrintersRequest carries the display, printing and
 * preview switches.
 */
namespace Print.Events.Printer.Models;

/// <summary>
/// The iOS app's print request: a listed printer's Id and an uploaded file's token.
/// </summary>
public class PrintFileRequest
{
    public string PrinterId { get; set; } = string.Empty;

    /// <summary>
    /// Stays 1 when the JSON omits the property.
    /// </summary>
    public int NumberOfCopies { get; set; } = 1;

    public string FileToken { get; set; } = string.Empty;

    public decimal Overscan { get; set; }
}

public class UploadFileResponse
{
    public string FileToken { get; set; } = string.Empty;

    public DateTime ExpirationDateTime { get; set; }

    public string ContentType { get; set; } = string.Empty;

    public int StatusCode { get; set; }

    public string ReasonPhrase { get; set; } = string.Empty;

    public string ErrorMessage { get; set; } = string.Empty;
}

public class SetupPrintersRequest
{
    public bool DisplayAllPrinters { get; set; }

    public bool IsPrintingEnabled { get; set; } = true;

    public bool IsPreviewEnabled { get; set; }
}
