/*
 * Serves the API over HttpListener. Start registers the port on every host name and runs an accept
 * loop that hands each request to HandleAsync on its own task. HandleAsync routes on the method
 * plus the path without a trailing slash, calls the printer service, and answers through
 * WriteAsync, which serializes the body and closes the response. An exception in a handler becomes
 * a 400 for bad JSON and a 500 otherwise.
 */
using System.Net;
using System.Text.Json;
using Print.Events.Helper.IssueReporting;
using Print.Events.Printer.Models;
using Print.Events.Printer.Services;
using Print.Events.UI.ErrorNotifyer;

namespace Print.Events.Network.Services;

/// <summary>
/// The REST API the iOS app calls, on HttpListener, JSON in camel case:
/// GET /api/printers, POST /api/files (JPEG bytes), POST /api/print (PrintFileRequest),
/// POST /api/settings (SetupPrintersRequest). A failed request ends with an error status.
/// </summary>
public class RestApiServer(IPrinterService printerService) : IDisposable
{
    /// <summary>
    /// Shared by reads and writes. The case-insensitive setting lets request bodies use any
    /// property casing.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
        { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

    private readonly HttpListener _listener = new();

    public void Start(int port)
    {
        // The + wildcard matches any host name in a request, so the API answers on every address
        // of the machine.
        _listener.Prefixes.Add($"http://+:{port}/");
        _listener.Start();
        // The accept loop runs on a pool task, so Start returns as soon as the listener is
        // started.
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // Not awaited, so a slow request does not hold up accepting the next one.
                _ = Task.Run(() => HandleAsync(context));
            }
        });
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        try
        {
            // The route key is method, space, path. For example, "POST /api/print/" becomes "POST
            // /api/print". String cases compare ordinally, so "/API/printers" falls to the 404
            // branch.
            switch ($"{request.HttpMethod} {request.Url!.AbsolutePath.TrimEnd('/')}")
            {
                case "GET /api/printers":
                    await WriteAsync(context, 200, "OK", printerService.GetPrintersForiOS());
                    break;
                case "POST /api/files":
                    // The whole upload is buffered in memory before it is passed on as a byte
                    // array.
                    using (var body = new MemoryStream())
                    {
                        await request.InputStream.CopyToAsync(body);
                        var upload = await printerService.UploadJpgImageAsync(body.ToArray());
                        // The upload result's own status code and reason phrase become the HTTP
                        // status.
                        await WriteAsync(context, upload.StatusCode, upload.ReasonPhrase, upload);
                    }
                    break;
                case "POST /api/print":
                    // ReadAsync throws JsonException for an invalid or null body, which the catch
                    // turns into a 400.
                    if (await printerService.PrintAsync(await ReadAsync<PrintFileRequest>(request)))
                    {
                        await WriteAsync(context, 200, "Print Success", new { statusCode = 200, reasonPhrase = "Print Success" });
                        break;
                    }
                    // On failure, the first recorded print issue supplies the status and reason.
                    // With no issues the answer is 417 "Print Failed", and all issue messages are
                    // listed in the body.
                    var issues = ErrorNotifyer.PrintIssues;
                    var statusCode = issues.FirstOrDefault()?.StatusCode ?? 417;
                    var reasonPhrase = issues.FirstOrDefault()?.ReasonPhrase ?? "Print Failed";
                    await WriteAsync(context, statusCode, reasonPhrase,
                        new { statusCode, reasonPhrase, messages = issues.Select(issue => issue.Message) });
                    break;
                case "POST /api/settings":
                    // The applied settings are echoed back as the response body.
                    var settings = await ReadAsync<SetupPrintersRequest>(request);
                    printerService.SetPrinterSettings(settings);
                    await WriteAsync(context, 200, "OK", settings);
                    break;
                default:
                    await WriteAsync(context, 404, "Not Found", new { error = "No route " + request.Url.AbsolutePath });
                    break;
            }
        }
        catch (Exception ex)
        {
            ErrorNotifyer.Log("Error: " + ex.Message, "REST API " + request.Url?.AbsolutePath, LogIssueLevelType.Error, ex);
            // JsonException maps to 400 and any other exception maps to 500.
            await WriteAsync(context, ex is JsonException ? 400 : 500, "Request Failed", new { error = ex.Message });
        }
    }

    /// <summary>
    /// A body that is the JSON literal null deserializes to null and is rejected here, so callers
    /// never receive null.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpListenerRequest request) =>
        await JsonSerializer.DeserializeAsync<T>(request.InputStream, JsonOptions) ??
        throw new JsonException("The request has no body");

    private static async Task WriteAsync(HttpListenerContext context, int statusCode, string reasonPhrase, object body)
    {
        try
        {
            context.Response.StatusCode = statusCode;
            context.Response.StatusDescription = reasonPhrase;
            context.Response.ContentType = "application/json";
            // Serializing by the runtime type writes every property of the anonymous objects, not
            // just the members of object.
            await JsonSerializer.SerializeAsync(context.Response.OutputStream, body, body.GetType(), JsonOptions);
            context.Response.Close();
        }
        catch (Exception ex)
        {
            // Failures while writing the response are logged and not rethrown, so HandleAsync's
            // catch does not try a second response.
            ErrorNotifyer.Log("Error: " + ex.Message, "REST API response", LogIssueLevelType.Warning, ex);
        }
    }

    /// <summary>
    /// Closes the listener and releases the port.
    /// </summary>
    public void Dispose() => _listener.Close();
}
