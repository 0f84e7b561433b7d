// This file contains the WatchDogContext class, which is an ApplicationContext
// used to provide a proper WinForms message pump for the WatchDog process
// while still being completely console-driven (no visible windows).

using System;
using System.Diagnostics; // For Process class
using System.IO;          // For File and Path classes
using System.Threading;   // For Thread.Sleep
using System.Windows.Forms; // Required for Timer and ApplicationContext

namespace Print.Events.WatchDog
{
    /// <summary>
    /// ApplicationContext that provides a message loop for the WatchDog process.
    /// This ensures proper Windows Forms message handling and keeps the process alive.
    /// </summary>
    public class WatchDogContext : ApplicationContext
    {
        // Configuration constants
        private const int CHECK_INTERVAL_MS = 3000; // 3 seconds between checks
        /// <summary>
        /// With 3 s ticks plus the 1 s sleep, a failed start at t=0 gives a check near t=4 s that
        /// gets throttled (4000 &lt; 5000) and a retry near t=8 s.
        /// </summary>
        private const int MIN_RESTART_INTERVAL_MS = 5000; // Minimum time between restart attempts

        // Private fields to store application state and configuration.
        private readonly string _mainAppPath;      // Full path to Print.Events.exe
        private readonly string _mainAppName;      // Just the process name (Print.Events)
        private readonly string _signalFilePath;   // Path to the exit signal file
        private readonly System.Windows.Forms.Timer _timer; // Timer to periodically check the main app's status
        /// <summary>
        /// Starts at MinValue so the first restart is never throttled.
        /// </summary>
        private DateTime _lastRestartTime = DateTime.MinValue; // Last time we attempted a restart
        private bool _isDisposing = false;          // Flag to prevent multiple disposal

        // Constructor: Sets up the context
        public WatchDogContext(string mainAppPath)
        {
            // The process name comes from the path, so renaming the executable changes both the
            // process lookup and the signal file name.
            _mainAppPath = mainAppPath;
            _mainAppName = Path.GetFileNameWithoutExtension(mainAppPath);
            
            // Setup signal file path in AppData (same location as app settings)
            string appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
                "PrintEvents");
            
            // Created up front so the main app can drop its signal file here, and so the lookup
            // below never targets a missing folder.
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }
            
            // The name follows the executable, so for Print.Events.exe the file is
            // Print.Events.watchdog.signal.
            _signalFilePath = Path.Combine(appDataPath, $"{_mainAppName}.watchdog.signal");
            
            // Clean up any old signal file on startup
            CleanupSignalFile();

            // Initialize and configure the timer
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = CHECK_INTERVAL_MS; // Set the check interval
            _timer.Tick += Timer_Tick;             // Assign the event handler for the timer
            // The first tick comes only after one full interval; the constructor's own start call
            // covers the gap until then.
            _timer.Start();                        // Start the timer immediately

            Console.WriteLine($"{DateTime.Now}: WatchDog started. Monitoring {_mainAppName}");

            // Immediately try to start the main app if it's not already running.
            StartMainAppIfNotRunning();
        }

        // Main worker method: Called every time the _timer fires
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Every failure is logged and swallowed so that one bad tick never stops the timer or
            // ends the message loop.
            try
            {
                // First check for signal file (proper exit)
                if (File.Exists(_signalFilePath))
                {
                    // The signal is deleted before exiting, so the next watchdog run does not shut
                    // down at once.
                    Console.WriteLine($"{DateTime.Now}: Proper exit signal detected. WatchDog shutting down.");
                    CleanupSignalFile();
                    _timer.Stop();
                    ExitThread(); // Exit the message loop and shut down
                    return;
                }

                // Use Process.GetProcessesByName to find running instances by name (without .exe)
                Process[] mainAppProcesses = Process.GetProcessesByName(_mainAppName);
                // The process lookup matches by name alone, so any process called Print.Events
                // counts as running, whatever its path or session.
                bool isMainAppRunning = mainAppProcesses.Length > 0;

                // Dispose all found Process objects to clean up the OS handles immediately.
                foreach (Process p in mainAppProcesses)
                {
                    p.Dispose();
                }

                // The sleep runs on the UI thread, so the message loop is blocked for that second;
                // ticks cannot overlap because the WinForms timer fires on the same thread.
                if (!isMainAppRunning)
                {
                    // Wait a bit to ensure the app has really closed
                    Thread.Sleep(1000);
                    
                    // Double-check for signal file after delay
                    if (File.Exists(_signalFilePath))
                    {
                        Console.WriteLine($"{DateTime.Now}: Proper exit signal detected after app closure. WatchDog shutting down.");
                        CleanupSignalFile();
                        _timer.Stop();
                        ExitThread();
                        return;
                    }

                    // Check if the main app file still exists
                    if (!File.Exists(_mainAppPath))
                    {
                        // No signal file is left here, and the restart step would only fail from
                        // now on, so the watchdog stops.
                        Console.WriteLine($"{DateTime.Now}: Main app executable not found. WatchDog exiting.");
                        _timer.Stop();
                        ExitThread();
                        return;
                    }

                    // Throttle restart attempts to prevent rapid loops
                    if ((DateTime.Now - _lastRestartTime).TotalMilliseconds < MIN_RESTART_INTERVAL_MS)
                    {
                        Console.WriteLine($"{DateTime.Now}: Restart throttled. Waiting...");
                        return;
                    }

                    // _lastRestartTime is set even if the start fails, so failures are throttled
                    // as well.
                    Console.WriteLine($"{DateTime.Now}: Main app not running. Attempting restart...");
                    StartMainAppIfNotRunning();

                    // Update last restart time
                    _lastRestartTime = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{DateTime.Now}: Error in WatchDog timer: {ex.Message}");
            }
        }

        // Method to ensure the main application is running
        private void StartMainAppIfNotRunning()
        {
            // The duplicate check runs again here because this is also called from the constructor
            // before any tick.
            try
            {
                // First check if the main app is already running to avoid duplicates
                Process[] existingProcesses = Process.GetProcessesByName(_mainAppName);
                if (existingProcesses.Length > 0)
                {
                    Console.WriteLine($"{DateTime.Now}: {_mainAppName} is already running. Skip startup.");
                    foreach (Process p in existingProcesses)
                    {
                        p.Dispose();
                    }
                    return;
                }

                // Check if the executable exists before trying to start it
                if (!File.Exists(_mainAppPath))
                {
                    Console.WriteLine($"{DateTime.Now}: Main app not found at {_mainAppPath}");
                    return;
                }

                // Start the process with proper working directory
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = _mainAppPath,
                    UseShellExecute = true, // Use shell for proper Windows integration
                    WorkingDirectory = Path.GetDirectoryName(_mainAppPath)
                };

                // The process object returned is not kept, and it is only disposed through garbage
                // collection.
                Process.Start(startInfo);
                
                Console.WriteLine($"{DateTime.Now}: Successfully started {_mainAppName}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{DateTime.Now}: Failed to start main app: {ex.Message}");
            }
        }

        // Helper method to clean up the signal file
        private void CleanupSignalFile()
        {
            try
            {
                if (File.Exists(_signalFilePath))
                {
                    File.Delete(_signalFilePath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{DateTime.Now}: Failed to delete signal file: {ex.Message}");
            }
        }

        // Cleanup method when the application context is disposed
        protected override void Dispose(bool disposing)
        {
            // Guards against a second Dispose call doing the cleanup twice; the base class
            // disposal still runs every time.
            if (!_isDisposing && disposing)
            {
                _isDisposing = true;

                // Stop and dispose the timer
                _timer?.Stop();
                _timer?.Dispose();

                // Clean up signal file if it exists
                CleanupSignalFile();

                Console.WriteLine($"{DateTime.Now}: WatchDog disposed");
            }

            base.Dispose(disposing);
        }
    }
}
