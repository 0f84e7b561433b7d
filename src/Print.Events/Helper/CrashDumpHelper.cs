/*
 * Writes a minidump of the running process through dbghelp's MiniDumpWriteDump, packs it into a
 * zip in a fixed folder, and then deletes the raw dump. All steps run in order inside one try
 * block: folder, dump, removal of the old zip, new zip, removal of the dump. A failure at any step
 * skips the steps after it and is logged.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Serilog;

namespace Print.Events.Helper;

/// <summary>
/// Writes a minidump of this process and zips it to the path LogHelper attaches to fatal reports.
/// </summary>
public static class CrashDumpHelper
{
    private const string DumpFolder = @"C:\PE_Dumps";
    private const string DumpPath = @"C:\PE_Dumps\print.events.crash.dmp";
    private const string ZipPath = @"C:\PE_Dumps\print.events.crash.zip";
    /// <summary>
    /// The dump type passed to MiniDumpWriteDump.
    /// </summary>
    private const int MiniDumpWithDataSegs = 1;

    [DllImport("dbghelp.dll", SetLastError = true)]
    private static extern bool MiniDumpWriteDump(nint hProcess, uint processId, SafeHandle hFile, int dumpType,
        nint exceptionParam, nint userStreamParam, nint callbackParam);

    /// <summary>
    /// Failures are logged, never thrown.
    /// </summary>
    public static void WriteDump()
    {
        try
        {
            Directory.CreateDirectory(DumpFolder);
            using (var process = Process.GetCurrentProcess())
            using (var stream = new FileStream(DumpPath, FileMode.Create, FileAccess.ReadWrite))
            {
                // SetLastError on the import lets GetLastWin32Error read the failure code. The
                // stream's using block closes the dump file before it is zipped.
                if (!MiniDumpWriteDump(process.Handle, (uint)process.Id, stream.SafeFileHandle, MiniDumpWithDataSegs,
                        0, 0, 0))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // ZipArchiveMode.Create will not open over an existing file, so the previous zip is
            // removed first. File.Delete does not throw when the file is absent.
            File.Delete(ZipPath);
            using (var zip = ZipFile.Open(ZipPath, ZipArchiveMode.Create))
                zip.CreateEntryFromFile(DumpPath, "print.events.crash.dmp");
            File.Delete(DumpPath);
        }
        catch (Exception ex)
        {
            Log.Logger.Error(ex, "Failed to write the crash dump");
        }
    }
}
