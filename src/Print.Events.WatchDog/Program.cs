using System;
using System.IO;
using System.Windows.Forms;

namespace Print.Events.WatchDog
{
    /// <summary>
    /// Windowless host for the watchdog; it exits early if the monitored executable is absent,
    /// otherwise it stays alive inside the message loop of WatchDogContext.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the WatchDog application.
        /// </summary>
        [STAThread] // STAThread is required for WinForms message pump
        static void Main()
        {
            Application.SetCompatibleTextRenderingDefault(false);

            // The main app is expected next to the WatchDog executable.
            string mainAppPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Print.Events.exe");

            // Checked only once here; the context checks again on every restart attempt, because
            // the file can vanish later.
            if (!File.Exists(mainAppPath))
            {
                Console.WriteLine($"{DateTime.Now}: Print.Events.exe not found at {mainAppPath}. WatchDog exiting.");
                return;
            }

            // Create an instance of our WatchDogContext.
            var context = new WatchDogContext(mainAppPath);

            // Run the application using ApplicationContext.
            // The message loop will run as long as the context wants it (i.e., until we call ExitThread()).
            Application.Run(context);
        }
    }
}
