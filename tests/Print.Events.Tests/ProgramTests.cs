/*
 * Starts the REST server for each test on a free port between 5200 and 5300, over a real
 * PrinterService, and drives its routes with HttpClient. The tests cover listing printers,
 * uploading and printing a JPEG, the settings switch, error statuses, and a crash report sent to a
 * local Sentry server run from a Python script. Each test disposes the server through IDisposable.
 * Every response body is parsed as JSON, so each route, including error answers, must reply with
 * JSON. The display switches are static and can be changed through the settings route, so the
 * constructor resets them each time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Print.Events.DB.Services;
using Print.Events.Helper;
using Print.Events.Network.Services;
using Print.Events.Printer.Services;
using Serilog;
using Xunit;

namespace Print.Events.Tests;

/// <summary>
/// The REST API routes as Program wires them, and a crash report reaching the Sentry stand-in.
/// </summary>
public class ProgramTests : IDisposable
{
    /// <summary>
    /// One HttpClient with a 60 s timeout is shared by every test.
    /// </summary>
    private static readonly HttpClient s_client = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly RestApiServer _server;
    private readonly string _api;

    public ProgramTests()
    {
        StartAppSettings.IsShowNonPhotoPrinters = false;
        StartAppSettings.HideVirtualPrinters = false;
        StartAppSettings.IsPreviewEnabled = false;
        var dbService = new DbService();
        _server = new RestApiServer(new PrinterService(new PrintRawDataService(dbService, new ConfigurationBuilder().Build()), dbService));
        var port = new LocalNetworkScaner().FindAvailablePort(5200, 5300);
        _server.Start(port);
        // Each test passes its route relative to this base address.
        _api = $"http://127.0.0.1:{port}/api/";
    }

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Parses the body whatever the status, so an empty or non-JSON body makes the test throw.
    /// </summary>
    private async Task<(HttpStatusCode status, JsonElement body)> SendAsync(HttpMethod method, string route, HttpContent? content = null)
    {
        using var response = await s_client.SendAsync(new HttpRequestMessage(method, _api + route) { Content = content });
        return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
    }

    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// Reads the camelCase "name" of each printer the printers route currently returns.
    /// </summary>
    private async Task<List<string>> PrinterNamesAsync() =>
        (await SendAsync(HttpMethod.Get, "printers")).body.EnumerateArray().Select(p => p.GetProperty("name").GetString()!).ToList();

    [Fact]
    public async Task PrintersRouteListsThePrintersInCamelCase()
    {
        var (status, body) = await SendAsync(HttpMethod.Get, "printers");

        Assert.Equal(HttpStatusCode.OK, status);
        var first = body.EnumerateArray().First();
        // The first entry is the DS620's 6x4 paper, with its status written in camelCase as
        // "ready" and its width given in inches.
        Assert.Equal(("DS620 (6x4)", "ready", 6d), (first.GetProperty("name").GetString(), first.GetProperty("status").GetString(),
            first.GetProperty("paperWidthInches").GetDouble()));
    }

    [Fact]
    public async Task UploadedImageIsPrintedAndFailedPrintsReturnTheirIssues()
    {
        // The raw JPEG bytes are the body, and the route answers 201 Created with a camelCase
        // fileToken.
        var (uploadStatus, upload) = await SendAsync(HttpMethod.Post, "files", new ByteArrayContent(PrinterJobsTests.Jpeg()));
        Assert.Equal(HttpStatusCode.Created, uploadStatus);
        var token = upload.GetProperty("fileToken").GetString();
        var printerId = (await SendAsync(HttpMethod.Get, "printers")).body[0].GetProperty("id").GetString();

        // The same token is used twice: first with a real printer id, then with Guid.Empty, which
        // names no printer.
        var (printed, _) = await SendAsync(HttpMethod.Post, "print", Json($"{{\"printerId\":\"{printerId}\",\"fileToken\":\"{token}\",\"numberOfCopies\":1}}"));
        var (failed, issues) = await SendAsync(HttpMethod.Post, "print", Json($"{{\"printerId\":\"{Guid.Empty}\",\"fileToken\":\"{token}\"}}"));

        Assert.Equal(HttpStatusCode.OK, printed);
        Assert.Equal(HttpStatusCode.BadRequest, failed);
        // A failed print returns 400 with a body holding reasonPhrase and a messages array, whose
        // first message mentions the printer ID.
        Assert.Equal("Print Failed", issues.GetProperty("reasonPhrase").GetString());
        Assert.Contains("Printer ID", issues.GetProperty("messages")[0].GetString());
    }

    [Fact]
    public async Task SettingsRouteTurnsNonPhotoPrintersOnAndOff()
    {
        // displayAllPrinters controls whether non-photo printers are listed: true shows Office and
        // false hides it. The second POST also leaves the switch off for later tests.
        var (status, _) = await SendAsync(HttpMethod.Post, "settings", Json("{\"displayAllPrinters\":true,\"isPrintingEnabled\":true}"));
        var withOffice = await PrinterNamesAsync();
        await SendAsync(HttpMethod.Post, "settings", Json("{\"displayAllPrinters\":false,\"isPrintingEnabled\":true}"));

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("Office", withOffice);
        Assert.DoesNotContain("Office", await PrinterNamesAsync());
    }

    [Fact]
    public async Task FailedRequestsEndWithAnErrorStatus()
    {
        // A body that is not JSON gives 400 and an unknown route gives 404. The server still
        // answers 200 afterwards.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, "print", Json("not json"))).status);
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, "nothing")).status);
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Get, "printers")).status);
    }

    [Fact]
    public async Task CrashReportReachesSentryWithDumpAndErrorLogs()
    {
        // The Python server writes each envelope it receives as a subfolder of this folder.
        var folder = Path.Combine(Path.GetTempPath(), "sentry-" + Guid.NewGuid());
        var port = new LocalNetworkScaner().FindAvailablePort(5400, 5500);
        var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "stubs", "sentry", "sentry_standin.py");
        using var standIn = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --port {port} --dir \"{folder}\"") { UseShellExecute = false })!;
        try
        {
            // Points the DSN and the reachability URL at the local server, and the loop below
            // waits until it is listening.
            StartAppSettings.SentryDsn = $"http://key@127.0.0.1:{port}/1";
            StartAppSettings.SentryReachabilityUrl = $"http://127.0.0.1:{port}/api/0/";
            while (!await NetworkHelper.IsSentryReachableAsync()) await Task.Delay(200);
            StartAppSettings.ConnectivityCheckHost = "127.0.0.1";
            StartAppSettings.ConnectivityCheckPort = port;
            // QuickConnectivityCheck must succeed against the open port and fail against a port
            // found free between 5500 and 5600, where nothing listens.
            Assert.True(LogHelper.QuickConnectivityCheck());
            StartAppSettings.ConnectivityCheckPort = new LocalNetworkScaner().FindAvailablePort(5500, 5600);
            Assert.False(LogHelper.QuickConnectivityCheck());
            // The logger is built only after the DSN points at the local server.
            Log.Logger = LogHelper.CreateLoggerWithSentry();

            // The envelope is read right after this call with no wait, so ReportCrash must have
            // sent the report before it returns.
            Program.ReportCrash(new InvalidOperationException("crash for the test"));

            // Exactly one envelope must arrive, holding the crash zip, a log file and the event as
            // 1-event.json.
            var envelope = Directory.GetDirectories(folder).Single();
            var files = Directory.GetFiles(envelope).Select(Path.GetFileName).ToList();
            Assert.Contains("print.events.crash.zip", files);
            Assert.Contains(files, file => file.StartsWith("print.events.log"));
            var sentEvent = JsonDocument.Parse(File.ReadAllText(Path.Combine(envelope, "1-event.json"))).RootElement;
            // The event's level is fatal, and its "Exception Details" extra holds the log line
            // with the [FTL] level tag.
            Assert.Equal("fatal", sentEvent.GetProperty("level").GetString());
            Assert.Contains("[FTL] Unhandled exception", sentEvent.GetProperty("extra").GetProperty("Exception Details").GetString());
        }
        finally
        {
            // Clears the static DSN for the other tests, and kills the Python server even when an
            // assertion fails.
            StartAppSettings.SentryDsn = string.Empty;
            standIn.Kill();
        }
    }
}
