/*
 * Launches a separate watchdog executable from the application's folder after a delay. On a normal
 * exit it writes a signal file and then kills any running instance. The static constructor fixes
 * the signal file path once, under the roaming application data folder, or under the temp folder
 * if that folder can't be created. StartWatchDogAsync stores the started process in a shared
 * static field, which StopWatchDogOnProperExit kills and clears last. Both public methods log and
 * swallow their exceptions.
 */
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Print.Events.Helper;

public static class WatchDogManager
{
    private static Process _watchDogProcess;
    private static readonly string _watchDogExeName;
    private static readonly string _signalFilePath;

    static WatchDogManager()
    {
        _watchDogExeName = "Print.Events.WatchDog";

        string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string basePath = Path.Combine(appDataPath, "PrintEvents");

        try
        {
            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
            }
        }
        catch (Exception ex)
        {
            Log.Logger.Warning(ex, "Failed to create ApplicationData folder, falling back to temp");
            // This fallback means _signalFilePath is always set, so CreateSignalFile has a path
            // even when the application data folder can't be written.
            basePath = Path.GetTempPath();
        }

        _signalFilePath = Path.Combine(basePath, "Print.Events.watchdog.signal");
    }

    public static async Task StartWatchDogAsync()
    {
        try
        {
            // A caller that awaits this method is held for 20 seconds, and the file and process
            // checks below see the state at that later time.
            await Task.Delay(20000); // wait 20 sec

            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            string watchdogPath = Path.Combine(exeDir, $"{_watchDogExeName}.exe");

            if (!File.Exists(watchdogPath))
            {
                Log.Logger.Warning("WatchDog app not found at path: {Path}", watchdogPath);
                return;
            }

            // Matching is by process name, so a running process of that name from any folder
            // counts as already running, and no second copy is started.
            Process[] existingProcesses = Process.GetProcessesByName(_watchDogExeName);
            if (existingProcesses.Length > 0)
            {
                Log.Logger.Information("WatchDog is already running");
                foreach (var proc in existingProcesses)
                    proc.Dispose();
                return;
            }

            // _watchDogProcess is only set here, so it stays null when an instance was already
            // running and shutdown then relies on the name search alone.
            _watchDogProcess = Process.Start(new ProcessStartInfo
            {
                FileName = watchdogPath,
                UseShellExecute = true,
                WorkingDirectory = exeDir,
            });

            Log.Logger.Information("WatchDog started successfully");
        }
        catch (Exception ex)
        {
            Log.Logger.Error(ex, "Error starting WatchDog");
        }
    }

    public static void StopWatchDogOnProperExit()
    {
        try
        {
            Log.Logger.Information("Signaling WatchDog for proper shutdown...");

            // Write failures are logged inside CreateSignalFile and don't prevent the kills below.
            CreateSignalFile();
            Thread.Sleep(2000); // Wait a little for WatchDog to catch the signal

            // Find and stop all WatchDog processes
            var processes = Process.GetProcessesByName(_watchDogExeName);
            if (processes.Length > 0)
            {
                Log.Logger.Information("Force stopping WatchDog processes...");
            }

            foreach (var process in processes)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        // The whole process tree is ended, and the wait is capped at two seconds
                        // per process. Errors are logged per process, so one failure doesn't stop
                        // the others.
                        process.Kill(true); // Kill process tree
                        process.WaitForExit(2000);
                    }
                }
                catch (Exception ex)
                {
                    Log.Logger.Warning(ex, "Error stopping WatchDog process");
                }
                finally
                {
                    process.Dispose();
                }
            }

            // Stop the tracked process if still active
            if (_watchDogProcess != null)
            {
                try
                {
                    // The name search above has usually killed this process already, so errors
                    // here are ignored, and the field is cleared so a later start can set it
                    // again.
                    if (!_watchDogProcess.HasExited)
                    {
                        _watchDogProcess.Kill(true);
                    }
                }
                catch
                {
                    // Ignore final kill error
                }
                finally
                {
                    _watchDogProcess?.Dispose();
                    _watchDogProcess = null;
                }
            }

            Log.Logger.Information("WatchDog stopped successfully");
        }
        catch (Exception ex)
        {
            Log.Logger.Error(ex, "Error stopping WatchDog");
        }
    }

    private static void CreateSignalFile()
    {
        try
        {
            // Overwrites any earlier signal file with the current local time in round-trip "O"
            // format.
            File.WriteAllText(_signalFilePath, DateTime.Now.ToString("O"));
            Log.Logger.Information("Signal file created at: {Path}", _signalFilePath);
        }
        catch (Exception ex)
        {
            Log.Logger.Warning(ex, "Failed to create signal file");
        }
    }
}
