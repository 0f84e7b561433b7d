// Stand-in for WMI: Win32_Processor and Win32_OperatingSystem rows read from /proc.
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management;

internal static class ProcFiles
{
    public static List<Dictionary<string, object?>> Processors()
    {
        var cpuInfo = File.ReadAllText("/proc/cpuinfo");
        var model = Regex.Match(cpuInfo, @"^(?:model name|Model|Hardware)\s*:\s*(.+)$", RegexOptions.Multiline);
        var name = model.Success ? model.Groups[1].Value.Trim() : RuntimeInformation.ProcessArchitecture.ToString();
        // Always returns one row, whereas WMI returns one Win32_Processor row per processor
        // socket.
        return new List<Dictionary<string, object?>> { new() { ["Name"] = name } };
    }

    /// <summary>
    /// Memory sizes in kilobytes, as UInt64 values like WMI's.
    /// </summary>
    public static List<Dictionary<string, object?>> OperatingSystem()
    {
        var memInfo = File.ReadAllText("/proc/meminfo");
        ulong Kilobytes(string key) => ulong.Parse(Regex.Match(memInfo, "^" + key + @":\s*(\d+)", RegexOptions.Multiline).Groups[1].Value);
        return new List<Dictionary<string, object?>>
        {
            new()
            {
                ["Caption"] = RuntimeInformation.OSDescription,
                ["TotalVisibleMemorySize"] = Kilobytes("MemTotal"),
                ["FreePhysicalMemory"] = Kilobytes("MemAvailable")
            }
        };
    }
}
