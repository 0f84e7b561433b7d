using System.Reflection;
using Microsoft.Extensions.Configuration;
using Print.Events.DB.Services;
using Print.Events.Helper;
using Print.Events.Network.Services;
using Print.Events.Printer.Services;
using Sentry;
using Serilog;

namespace Print.Events;

/// <summary>
/// Starts the back end: settings, logging, the printer services, the REST API for the iOS app and
/// the watchdog; stops on Ctrl+C or SIGTERM.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var config = new ConfigurationBuilder().SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true).Build();
        LoadSettings(config);
        Log.Logger = LogHelper.CreateLoggerWithSentry(config);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => ReportCrash(e.ExceptionObject as Exception);
        LogHelper.LogSystemInfo();

        var dbService = new DbService();
        var printerService = new PrinterService(new PrintRawDataService(dbService, config), dbService);
        printerService.InitPrinters();

        var localNetworkScaner = new LocalNetworkScaner();
        var port = localNetworkScaner.FindAvailablePort(config.GetValue("ApiPortFrom", 5000), config.GetValue("ApiPortTo", 5100));
        using var restApi = new RestApiServer(printerService);
        restApi.Start(port);
        foreach (var address in localNetworkScaner.GetApiAddress().Prepend(System.Net.IPAddress.Loopback))
        {
            Log.Information("REST API for the iOS app at http://{Address}:{Port}/api/", address, port);
            Console.WriteLine($"Print.Events listens on http://{address}:{port}/api/");
        }

        _ = WatchDogManager.StartWatchDogAsync();
        var exit = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            exit.Set();
        };
#if MONO
        new Thread(() =>
        {
            Mono.Unix.UnixSignal.WaitAny(new[]
            {
                new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGTERM), new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGINT)
            });
            exit.Set();
        }) { IsBackground = true }.Start();
#endif
        exit.Wait();

        Log.Information("Print.Events is exiting");
        WatchDogManager.StopWatchDogOnProperExit();
        LogHelper.CloseAndFlush();
    }

    /// <summary>
    /// Fills StartAppSettings from the settings' keys of the same names.
    /// </summary>
    public static void LoadSettings(IConfiguration config)
    {
        foreach (var property in typeof(StartAppSettings).GetProperties(BindingFlags.Public | BindingFlags.Static))
        {
            var section = config.GetSection(property.Name);
            if (section.Exists()) property.SetValue(null, section.Get(property.PropertyType));
        }
    }

    /// <summary>
    /// The unhandled-exception handler: logs the crash, flushes the log so the file can be read, and
    /// reports it to Sentry at fatal level with the dump and the error log files.
    /// </summary>
    public static void ReportCrash(Exception? exception)
    {
        Log.Fatal(exception, "Unhandled exception");
        LogHelper.CloseAndFlush();
        LogHelper.SendErrorToSentry(exception, "Unhandled exception: " + exception?.Message, SentryLevel.Fatal);
    }
}
