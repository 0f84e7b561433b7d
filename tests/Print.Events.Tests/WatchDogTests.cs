/*
 * Bundles the watchdog pair with a bash script into a temporary folder, runs the watchdog with a
 * fresh HOME and an X display, and checks that it restarts the main program after a kill. It then
 * writes a signal file under that HOME and expects the watchdog to exit within 15 seconds; the
 * finally block kills leftover processes and deletes the bundle folder.
 */
using System.Diagnostics;
using Xunit;

namespace Print.Events.Tests;

/// <summary>
/// The watchdog pair as stubs/bundle.sh bundles it into native executables.
/// </summary>
public class WatchDogTests
{
    private static Process Start(string file, string arguments, Action<ProcessStartInfo>? setUp = null)
    {
        var startInfo = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        setUp?.Invoke(startInfo);
        return Process.Start(startInfo)!;
    }

    private static async Task<Process> WaitForMainProgramAsync(int? otherThan)
    {
        // Polls up to 100 times, 200 ms apart, so about 20 seconds; the delay runs only after a
        // check finds nothing.
        for (var i = 0; i < 100; i++, await Task.Delay(200))
        {
            // Skipping otherThan keeps the killed process from being returned again while it is
            // still listed.
            var process = Process.GetProcessesByName("Print.Events").FirstOrDefault(p => p.Id != otherThan);
            if (process != null) return process;
        }

        throw new TimeoutException("Print.Events was not started");
    }

    [Fact]
    public async Task KilledMainProgramIsStartedAgainAndTheSignalFileEndsTheWatchDog()
    {
        var folder = Path.Combine(Path.GetTempPath(), "bundle-" + Guid.NewGuid());
        var home = Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid());
        var bundleScript = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "stubs", "bundle.sh");
        using (var bundle = Start("bash", $"\"{bundleScript}\" \"{folder}\""))
        {
            bundle.WaitForExit();
            Assert.Equal(0, bundle.ExitCode);
        }

        using var xvfb = Environment.GetEnvironmentVariable("DISPLAY") is null ? Start("Xvfb", "-displayfd 1") : null;
        // With -displayfd 1, Xvfb prints its chosen display number, so "99" becomes ":99".
        var display = xvfb is null ? Environment.GetEnvironmentVariable("DISPLAY") : ":" + xvfb.StandardOutput.ReadLine();
        using var watchDog = Start(Path.Combine(folder, "Print.Events.WatchDog.exe"), "", startInfo =>
        {
            startInfo.WorkingDirectory = folder;
            // HOME without XDG_CONFIG_HOME puts the config folder under home/.config, where the
            // signal file is written later.
            startInfo.EnvironmentVariables["HOME"] = home;
            startInfo.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            startInfo.EnvironmentVariables["DISPLAY"] = display;
        });
        try
        {
            var first = await WaitForMainProgramAsync(null);
            first.Kill();
            var second = await WaitForMainProgramAsync(first.Id);
            // After 4 seconds, only the restarted process may exist, so one kill caused exactly
            // one restart.
            await Task.Delay(4000);
            Assert.Equal(new[] { second.Id }, Process.GetProcessesByName("Print.Events").Select(p => p.Id));

            File.WriteAllText(Path.Combine(home, ".config", "PrintEvents", "Print.Events.watchdog.signal"), "");

            Assert.True(watchDog.WaitForExit(15000));
        }
        finally
        {
            // The pattern skips a null xvfb and any process that has already exited.
            foreach (var process in Process.GetProcessesByName("Print.Events").Append(watchDog).Append(xvfb))
                if (process is { HasExited: false }) process.Kill();
            Directory.Delete(folder, true);
        }
    }
}
