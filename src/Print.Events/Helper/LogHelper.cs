/*
 * Sets up Serilog file logging, records machine details, and sends log files, crash dumps and
 * messages to Sentry. The logger from CreateLoggerWithSentry writes to the ApplicationData logs
 * folder, which is the folder GetLogFilesPaths scans. CreateLogger writes under MyDocuments, so
 * its files are never picked up for sending. SendErrorToSentry initializes the SDK for a single
 * capture and adds a crash zip, the tail of the newest error log, and the error log files once per
 * process. NotifySentry sends an info message with log files and sets the same once-only flag.
 * File reads use shared access because the active logger still holds its file open.
 */
using Macross.Json.Extensions;
using Microsoft.Extensions.Configuration;
using Print.Events.Helper.IssueReporting;
using Print.Events.UI.ErrorNotifyer;
using Print.Events.Printer.Models;
using Sentry;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Print.Events.Helper;

public static class LogHelper
{
  /// <summary>
  /// Set by both SendErrorToSentry and the two-argument NotifySentry. Once it is true, later fatal
  /// reports in the same process carry no log file attachments.
  /// </summary>
  private static bool s_LogFilesSent = false;
  /// <summary>
  /// Computed once, when the class is first used. A null version or an unmatched Windows version
  /// becomes an empty segment, for example "print.events.log.v.name.w..txt". The name starts with
  /// "print.events.log" and ends in ".txt", so it matches the GetLogFilesPaths search pattern.
  /// </summary>
  public static readonly string LogFileName = $"print.events.log.v{ExtractVersion()}.{Environment.UserName}.w{GetWindowsVersion()}..txt";

  public static void CloseAndFlush()
  {
    // Written before the close so that it still reaches the current sinks.
    Log.Information("Logger Close And flush before calling unsafe method.");
    Log.CloseAndFlush();
  }

  public static Serilog.ILogger CreateLogger(IConfiguration config = null)
  {
    string logDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "Print.Events", "logs");
    // CreateDirectory does nothing if the folder already exists, so the logger never fails on a
    // missing folder.
    Directory.CreateDirectory(logDirectory);
    string logFilePath = Path.Combine(logDirectory, LogFileName);

    var logger = new LoggerConfiguration()
        .MinimumLevel.Debug()
        .WriteTo.File(
            path: logFilePath,
            rollingInterval: RollingInterval.Day,
            rollOnFileSizeLimit: true,
            retainedFileCountLimit: 7,
            fileSizeLimitBytes: 1_073_741_824, // 1 GB
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"
        )
        .CreateLogger();

    return logger;
  }

  public static Serilog.ILogger CreateLoggerWithSentry(IConfiguration config = null)
  {
    string logDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Print.Events", "logs");
    Directory.CreateDirectory(logDirectory);
    string logFilePath = Path.Combine(logDirectory, LogFileName);

    // The minimum level is Debug, but the file sink is restricted to Information, so Debug events
    // never reach the file. The one-second flush lets GetLastLogs and Sentry attachments see
    // recent lines.
    var logger = new LoggerConfiguration()
        .MinimumLevel.Debug()
        .Enrich.FromLogContext()
        .WriteTo.File(
            path: logFilePath,
            restrictedToMinimumLevel: LogEventLevel.Information,
            rollingInterval: RollingInterval.Day,
            rollOnFileSizeLimit: true,
            retainedFileCountLimit: 7,
            fileSizeLimitBytes: 1_073_741_824, // 1 GB
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
            flushToDiskInterval: TimeSpan.FromSeconds(1)
        )
        .CreateLogger();

    return logger;
  }

  private static string GetWindowsVersion()
  {
    var osDescription = RuntimeInformation.OSDescription;
    // For an OSDescription such as "Microsoft Windows 10.0.22631", group 1 is "10". Anything
    // without "Windows <digits>." gives an empty string.
    var osVersionFromOs = Regex.Match(osDescription, @"Windows\s+(\d+)\.");
    string osVersion = osVersionFromOs.Success ? osVersionFromOs.Groups[1].Value : string.Empty;
    return osVersion;
  }

  public static string ExtractVersion()
  {
    // Regular expression to match the version pattern
    var appVersion = StartAppSettings.CurrentAppVersion;
    if (string.IsNullOrWhiteSpace(appVersion))
      return null;

    // Keeps two to four dot-separated number groups, for example "1.4.2" from "v1.4.2-beta". A
    // bare "7" does not match and yields null.
    Match match = Regex.Match(appVersion, @"\b\d+(\.\d+){1,3}\b");
    return match.Success ? match.Value : null;
  }

  public static void ReinitializeLogger(IConfiguration config = null)
  {
    try
    {
      // The old logger is closed and flushed first, then there is a 500 ms pause, then a new
      // session replaces Log.Logger. Any failure is reported to ErrorNotifyer and not rethrown.
      CloseAndFlush();
      Thread.Sleep(500);
      Log.Logger = CreateLoggerWithSentry(config); // Start a new logger session
    }
    catch (Exception ex)
    {
      ErrorNotifyer.Log($"[LoggerHelper] Failed to reinitialize logger: {ex}", "LoggerHelper - FlushAndReinitializeLogger", LogIssueLevelType.Warning, ex, true);
    }
  }

  private static string GetCpuName()
  {
    try
    {
      using (var searcher = PrinterHelper.CreateWmiSearcher("select Name from Win32_Processor"))
      {
        // Returns the Name of the first processor row only. It returns null if there are no rows
        // or the query throws; a throw is logged as a warning.
        foreach (var item in searcher.Get())
        {
          return item["Name"]?.ToString();
        }
      }
    }
    catch (Exception ex)
    {
      Log.Logger.Warning(ex, "Could not retrieve CPU name.");
    }
    return null;
  }

  private static (ulong totalMemory, ulong availableMemory) GetMemoryInfo()
  {
    try
    {
      using (var searcher = PrinterHelper.CreateWmiSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
      {
        foreach (var item in searcher.Get())
        {
          // WMI reports these values in kilobytes, so they are multiplied by 1024. For example,
          // 16,777,216 KB becomes 17,179,869,184 bytes, which BytesToGB shows as "16.00". On
          // failure the method returns (0, 0), which shows as "0.00".
          ulong totalMemoryKB = (ulong)item["TotalVisibleMemorySize"];
          ulong freeMemoryKB = (ulong)item["FreePhysicalMemory"];
          ulong totalMemory = totalMemoryKB * 1024;
          ulong availableMemory = freeMemoryKB * 1024;
          return (totalMemory, availableMemory);
        }
      }
    }
    catch (Exception ex)
    {
      Log.Logger.Warning(ex, "Could not retrieve memory information.");
    }
    return (0, 0);
  }

  /// <summary>
  /// Divides by 2^30. For example, 1,610,612,736 bytes gives "1.50".
  /// </summary>
  public static string BytesToGB(ulong bytes) => (bytes / 1073741824.0).ToString("0.00");

  public static void SendErrorToSentry(Exception? ex, string message, SentryLevel level = SentryLevel.Fatal)
  {
    // The SDK is created for this call only, and disposing it at the end of the using block closes
    // it after the capture.
    using (InitSentry())
    {
      // Blocks the calling thread for 1.2 seconds before anything is captured.
      Task.Delay(1200).Wait(); // let it catch crash first, if app crashed.

      if (level == SentryLevel.Fatal)
      {
        CrashDumpHelper.WriteDump();
      }

      // Uses the default filter, so only files containing error markers are candidates. The list
      // is built even for non-fatal levels, although it is attached only for Fatal.
      IEnumerable<string> logFilePaths = GetLogFilesPaths();
      // A null exception is replaced with a placeholder exception, so an event is still created.
      SentrySdk.CaptureException(ex ?? new Exception("no exception occured"), scope =>
      {
        scope.Level = level;
        scope.SetExtra("Exception Details", GetLastLogs(ex, message));

        if (File.Exists(@"C:\PE_Dumps\print.events.crash.zip"))
        {
          var dumpFileInfo = new FileInfo(@"C:\PE_Dumps\print.events.crash.zip");
          // less than 15 MiB
          if (dumpFileInfo.Length < (15 * 1048576))
          {
            scope.AddAttachment(@"C:\PE_Dumps\print.events.crash.zip");
          }
          else
            scope.SetExtra($"Dump File Size > {15} MiB", BytesToGB((ulong)dumpFileInfo.Length));
        }

        // Log files are attached only on the first fatal report per process, and only if
        // NotifySentry has not already set the flag.
        if (!s_LogFilesSent && level == SentryLevel.Fatal)
        {
          foreach (var fileToAttach in logFilePaths)
          {
            scope.AddAttachment(fileToAttach);
          }

          s_LogFilesSent = true; // only once.
        }
      });
    }
  }

  private static void CreateSentryCacheDirectory()
  {
    string baseDir = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "Print.Events",
      "SentryCache");

    // Uses the same path that InitSentry assigns to CacheDirectoryPath. The two must stay in step.
    if (!Directory.Exists(baseDir))
      Directory.CreateDirectory(baseDir);
  }

  public static IDisposable InitSentry()
  {
    CreateSentryCacheDirectory();

    // Returns the IDisposable from SentrySdk.Init. Callers dispose it to shut the SDK down. Up to
    // 150 events are cached on disk, and at startup the SDK waits up to 2 seconds to flush cached
    // events.
    return SentrySdk.Init(o =>
    {
      o.Dsn = StartAppSettings.SentryDsn;
      o.Debug = true;
      // A rate of 1.0 samples every transaction.
      o.TracesSampleRate = 1.0;
      o.Environment = StartAppSettings.SentryEnvironment;
      o.Release = StartAppSettings.CurrentAppVersion;
      o.SendDefaultPii = true;
      o.AttachStacktrace = true;
      o.MaxBreadcrumbs = 50;

      o.CacheDirectoryPath = Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "Print.Events", "SentryCache");
      o.MaxCacheItems = 150;

      o.InitCacheFlushTimeout = TimeSpan.FromSeconds(2);
    });
  }
  public static void LogSystemInfo()
  {
    try
    {
      // Both helpers catch their own failures and return null or zeros. The catch below therefore
      // mainly covers the logging calls.
      string cpu = GetCpuName();
      var (totalMemory, availableMemory) = GetMemoryInfo();

      Log.Logger.Information("=== SYSTEM INFO START ===");
      Log.Logger.Information($"Machine Name: {Environment.MachineName}");
      Log.Logger.Information($".NET Version: {RuntimeInformation.FrameworkDescription}");
      Log.Logger.Information($"OS Version: {RuntimeInformation.OSDescription}");
      Log.Logger.Information($"OS Architecture: {RuntimeInformation.OSArchitecture}");
      Log.Logger.Information($"Process Architecture: {RuntimeInformation.ProcessArchitecture}");
      Log.Logger.Information($"User Name: {Environment.UserName}");
      Log.Logger.Information($"Processor: {cpu}");
      Log.Logger.Information($"Total Memory: {BytesToGB(totalMemory)} GB");
      Log.Logger.Information($"Available Memory: {BytesToGB(availableMemory)} GB");
      Log.Logger.Information("=== SYSTEM INFO END ===");
    }
    catch (Exception ex)
    {
      ErrorNotifyer.Log("Failed to log system information.", "LogSystemInfo Error", LogIssueLevelType.Warning, ex, true);
    }
  }

  /// <summary>
  /// This is for reading log files that are being written to, we need to retry in case of IOException or UnauthorizedAccessException.
  /// By opening the file with FileShare.ReadWrite, we allow others to read and write to the file while we are reading it.
  /// </summary>
  /// <param name="path"></param>
  /// <param name="retries"></param>
  /// <param name="delayMs"></param>
  /// <returns></returns>
  public static string[] TryReadAllLinesWithRetry(string path, int retries = 3, int delayMs = 100)
  {
    int attempt = 0;
    // Makes at most retries attempts, sleeping delayMs after each failure, including the last one.
    // With the defaults, a file that keeps failing costs about 300 ms and returns an empty array.
    // A retries value of zero or less returns empty at once.
    while (attempt < retries)
    {
      try
      {
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(stream))
        {
          string content = reader.ReadToEnd();
          // Splitting on both characters with RemoveEmptyEntries keeps CRLF endings and blank
          // lines from producing empty entries.
          return content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
      }
      catch (IOException)
      {
        Thread.Sleep(delayMs);
      }
      catch (UnauthorizedAccessException)
      {
        Thread.Sleep(delayMs);
      }

      attempt++;
    }

    // Return empty array if all retries fail
    return Array.Empty<string>();
  }

  private static IEnumerable<string> GetLogFilesPaths(StringBuilder? lastLogs = null, bool onlyLogsContainingErrors = true)
  {
    string logDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Print.Events", "logs");

    // A missing folder is created and treated as having no files, for both modes.
    if (!Directory.Exists(logDirectory))
    {
      Directory.CreateDirectory(logDirectory);
      lastLogs?.AppendLine("No logs directory found, created a new one.");
      return Enumerable.Empty<string>();
    }

    // 1. Get all matching log files
    var logFiles = Directory.GetFiles(logDirectory, "print.events.log*.txt", SearchOption.TopDirectoryOnly).Distinct();
    // With filtering off, every matching file is returned, error-free ones included.
    if (!onlyLogsContainingErrors)
      return logFiles;

    // 2. Markers we care about
    string[] markers = new[] { "[ERR]", "[FTL]", "StackTrace:" };

    // 3. Filter files that contain any marker
    var errorLogFiles = new List<string>();

    foreach (var file in logFiles)
    {
      try
      {
        // Write sharing lets the file be read while the logger still holds it open.
        using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        string? line;
        while ((line = reader.ReadLine()) != null)   //do not load the file in the memory...
        {
          // Reads line by line and stops at the first marker, so a file joins the list at most
          // once. A file that cannot be opened is noted in lastLogs and skipped.
          if (markers.Any(marker => line.Contains(marker, StringComparison.OrdinalIgnoreCase)))
          {
            errorLogFiles.Add(file);
            break;
          }
        }
      }
      catch (Exception ex)
      {
        lastLogs?.AppendLine($"Failed to process file {file}: {ex.Message}");
        continue;
      }
    }

    return errorLogFiles;
  }

  private static string GetLastLogs(Exception ex, string message)
  {
    var lastLogs = new StringBuilder();
    lastLogs.AppendLine($"ErrorNotifier Message: {message}");

    if (ex != null)
    {
      lastLogs.AppendLine($"Exception Message: {ex?.Message}");
      lastLogs.AppendLine($"InnerException StackTrace: {ex?.InnerException?.StackTrace}");
      lastLogs.AppendLine($"Exception StackTrace: {ex?.StackTrace}");
    }


    try
    {
      // Goes through the error filter, so the tail is taken from the newest file that contains an
      // error, not simply the newest file.
      var errorLogFiles = GetLogFilesPaths(lastLogs);

      if (errorLogFiles.Count() == 0)
      {
        lastLogs.AppendLine("No log files found.");
        return lastLogs.ToString();
      }

      // Orders files by the date-and-part key. Names without a trailing date get key 0 and sort
      // last.
      var latestLogFile = errorLogFiles.Select(f => new
      {
        Path = f,
        SortKey = ParseLogFileSortKey(f)
      })
      .OrderByDescending(x => x.SortKey)
      .FirstOrDefault()?.Path;

      if (latestLogFile == null)
      {
        lastLogs.AppendLine("Could not determine latest log file.");
        return lastLogs.ToString();
      }

      var lines = TryReadAllLinesWithRetry(latestLogFile);
      int linesToRead = 120;
      // Keeps the last 120 lines. For example, a 500-line file gives startIndex 380; a 50-line
      // file starts at 0.
      int startIndex = Math.Max(0, lines.Length - linesToRead);
      for (int i = startIndex; i < lines.Length; i++)
        lastLogs.AppendLine(lines[i]);
    }
    catch (Exception ex2)
    {
      lastLogs.AppendLine($"Failed to read last logs: {ex2}");
    }

    return lastLogs.ToString();
  }

  /// <summary>
  /// Generates a sortable long value from the log file date and part number.
  /// E.g., "...20250610_001.txt" -> 20250610001
  /// E.g., "...20250610.txt"     -> 20250610000
  /// </summary>
  private static long ParseLogFileSortKey(string filePath)
  {
    string fileName = Path.GetFileNameWithoutExtension(filePath);
    var match = Regex.Match(fileName, @"(\d{8})(?:_(\d+))?$");

    // Returns 0 when the name does not end in eight digits, optionally followed by an underscore
    // and a part number.
    if (!match.Success)
      return 0;

    string datePart = match.Groups[1].Value;
    // Short part numbers are left-padded to three digits. For example, "_7" becomes "007", so
    // "20250610_7" gives 20250610007.
    string filePart = match.Groups[2].Success ? match.Groups[2].Value.PadLeft(3, '0') : "000";

    return long.Parse(datePart + filePart);
  }

  public static string GetAllPrinterNames(ObservableCollection<PrinterSettings> printers)
  {
    // Skips null entries and blank names. For example, "A", null, " " and "B" give "A, B".
    return string.Join(", ", printers
        .Where(p => !string.IsNullOrWhiteSpace(p?.Name))
        .Select(p => p.Name));
  }

  /// <summary>
  /// Returns false on timeout and on any exception, including failure to resolve the host.
  /// </summary>
  public static bool QuickConnectivityCheck()
  {
    try
    {
      using (var tcp = new System.Net.Sockets.TcpClient())
      {
        var result = tcp.BeginConnect(StartAppSettings.ConnectivityCheckHost, StartAppSettings.ConnectivityCheckPort, null, null);
        // A two-second limit on a TCP connect to the configured host; it reports only that a socket opened,
        // not that the tracking service can be reached.
        bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(2));
        // EndConnect throws when the attempt ended in failure, which the catch turns into false.
        if (success) tcp.EndConnect(result);
        return success;
      }
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  /// With checking off, it sends without any dialog. With checking on, it sends and shows a success
  /// box when the TCP check passes, and otherwise logs a warning and shows the error text. A call
  /// with only msg binds to this overload.
  /// </summary>
  public static void NotifySentry(string msg = $"Print.Events App started.", bool onlyLogsContainingErrors = true, bool checkConnectionToSentry = false)
  {
    bool internetConnection = false;
    if(checkConnectionToSentry)
      internetConnection = QuickConnectivityCheck();

    if (internetConnection)
    {
      // Two arguments bind to the two-parameter overload, not back to this one, because C# prefers
      // the candidate that needs no omitted optional parameters.
      NotifySentry(msg, onlyLogsContainingErrors);
      MessageBox.Show("Log files were sent successfully.");
    }
    else
    {
      if (!checkConnectionToSentry)
      {
        NotifySentry(msg, onlyLogsContainingErrors);
      }
      else
      {
        string errorMsg = "Log files were not sent. Please check internet connection and try again.";
        ErrorNotifyer.Log(errorMsg, "Log files were not sent.", LogIssueLevelType.Warning, null, true);
        MessageBox.Show(errorMsg);
      }
    }
  }

  public static void NotifySentry(string msg, bool onlyLogsContainingErrors)
  {
    // Reads the entry assembly's informational version. If there is no attribute, the "App
    // Version" line is empty.
    string version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
    string extra = $@"Machine Name: {Environment.MachineName}
.NET Version: {RuntimeInformation.FrameworkDescription}
OS Version: {RuntimeInformation.OSDescription}
OS Architecture: {RuntimeInformation.OSArchitecture}
Process Architecture: {RuntimeInformation.ProcessArchitecture}
User Name: {Environment.UserName}
App Version: {version}";

    IEnumerable<string> logFilePaths = GetLogFilesPaths(null, onlyLogsContainingErrors);

    // Does not call InitSentry, so the capture goes through whatever SDK state is active when it
    // is called.
    SentrySdk.CaptureMessage(msg, scope =>
    {
      scope.SetExtra("Extra", extra);

      foreach (var fileToAttach in logFilePaths)
      {
        scope.AddAttachment(fileToAttach);
      }

      // Sets the flag even when no files were found. A later fatal report then skips its log
      // attachments.
      s_LogFilesSent = true;
    }, level: SentryLevel.Info);
  }
}
